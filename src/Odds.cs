using System.Collections.Generic;

namespace VelraRa
{
    internal static class Odds
    {
        public static float[] WithJackpot(List<int> prices, List<bool> isBig, int spinCost,
            float returnToPlayer, float maxWinChance, float jackpotChance)
        {
            int n = prices.Count;
            var chances = new float[n];

            // Big prizes split the jackpot by 1/price, so the pricier ones come up less often.
            float bigWeight = 0f;
            for (int i = 0; i < n; i++)
                if (isBig[i]) bigWeight += 1f / Price(prices[i]);
            // The jackpot comes first; regular prizes only get what is left under the cap.
            float jackpot = bigWeight > 0f ? System.Math.Min(jackpotChance, maxWinChance) : 0f;

            float regular = 0f;
            for (int i = 0; i < n; i++)
            {
                if (isBig[i])
                {
                    chances[i] = jackpot * (1f / Price(prices[i])) / bigWeight;
                }
                else
                {
                    chances[i] = returnToPlayer * spinCost / (n * Price(prices[i]));
                    regular += chances[i];
                }
            }

            float room = maxWinChance - jackpot;
            if (regular > room)
            {
                // Scaled together so the regular prizes keep their odds relative to each other.
                float scale = room / regular;
                for (int i = 0; i < n; i++)
                    if (!isBig[i]) chances[i] *= scale;
            }
            return chances;
        }

        public static int Roll(float[] chances, float value)
        {
            float edge = 0f;
            for (int i = 0; i < chances.Length; i++)
            {
                edge += chances[i];
                if (value < edge) return i;
            }
            return -1;
        }

        // A free prize would otherwise divide by zero.
        private static float Price(int price)
        {
            return price < 1 ? 1f : price;
        }
    }
}
