/*
 * Turns the comma-separated extra-prize setting into vending-machine purchase entries and caches
 * the list per setting value. The setting holds pairs of item prefab name and price, such as "A=5,
 * B=12". A pair is logged and left out if it has no '=', if its price is not a whole number above
 * 0, or if it names no prefab with an Item_Object. An empty setting gives an empty list.
 */
using System.Collections.Generic;
using System.Globalization;

namespace VelraRa
{
    internal static class ExtraPrizes
    {
        // Every machine asks for the list, so it is resolved once per setting value to keep
        // the warnings from repeating.
        private static string cachedSetting;
        private static List<ENV_VendingMachine.Purchase> cached;

        public static List<ENV_VendingMachine.Purchase> Get()
        {
            // Prefabs can't be looked up yet; nothing is cached so the next call tries again.
            if (CL_AssetManager.baseDatabase == null) return new List<ENV_VendingMachine.Purchase>();
            string setting = Plugin.ExtraPrizeList.Value ?? "";
            // Callers get the same list object while the setting is unchanged, so every machine
            // shares it.
            if (cached != null && setting == cachedSetting) return cached;

            var list = new List<ENV_VendingMachine.Purchase>();
            foreach (var raw in setting.Split(','))
            {
                string pair = raw.Trim();
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                if (eq < 0)
                {
                    Plugin.Log.LogWarning($"Extra prize '{pair}' skipped: no '=value'.");
                    continue;
                }
                string name = pair.Substring(0, eq).Trim();
                // NumberStyles.None accepts bare digits only, so "+5", "-2" and "1,000" fail to
                // parse; "0" parses but is refused by the check after it.
                if (!int.TryParse(pair.Substring(eq + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                        out int price) || price < 1)
                {
                    Plugin.Log.LogWarning($"Extra prize '{pair}' skipped: value must be a whole number above 0.");
                    continue;
                }
                var prefab = CL_AssetManager.GetAssetGameObject(name);
                var item = prefab != null ? prefab.GetComponent<Item_Object>() : null;
                if (item == null)
                {
                    Plugin.Log.LogWarning($"Extra prize '{name}' skipped: no such item.");
                    continue;
                }
                // The icon is the embedded one with the same name, or null when the mod ships none
                // for it.
                list.Add(new ENV_VendingMachine.Purchase
                {
                    name = name,
                    itemObject = item,
                    price = price,
                    chance = 1f,
                    requiredItemTag = "",
                    purchaseSprite = ModAssets.Icon(name),
                });
            }
            cachedSetting = setting;
            cached = list;
            return list;
        }
    }
}
