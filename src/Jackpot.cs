/*
 * Coroutine for a jackpot celebration. It plays the big-win clip at the given point, then for the
 * given number of seconds flashes every reel view between gold and white while varying its pulse.
 * Meanwhile sixteen gold sparkle sprites fly out of the machine's front and fall under gravity.
 * When the time is up it destroys the sparkles and the sprite and texture it made for them. It
 * then gives each reel view back the tint it had before, with pulse 1.
 */
using System.Collections;
using UnityEngine;

namespace VelraRa
{
    internal static class Jackpot
    {
        private const int SparkleCount = 16;
        private const float Gravity = 9.81f;
        private static readonly Color Gold = new Color(1f, 0.8f, 0.2f, 1f);

        public static IEnumerator Celebrate(SlotMachine owner, Vector3 at, Vector3 front, Vector3 up,
            Material spriteMaterial, ReelView[] views, float seconds)
        {
            // With no clip shipped, or the volume at 0, the celebration just runs silently.
            var clip = ModAssets.BigWinClip();
            float volume = Plugin.BigWinVolume.Value;
            if (clip != null && volume > 0f)
                AudioSource.PlayClipAtPoint(clip, at, volume);

            // Spin shows the result with whatever tint the reels had, so it is put back after.
            var tints = new Color[views.Length];
            for (int i = 0; i < views.Length; i++)
                tints[i] = views[i].Tint;

            // The fixed seed makes every celebration draw the same speckled gold pattern.
            var texture = LowPoly.PixelTexture(new Color32(255, 214, 70, 255), new Color32(214, 140, 30, 255),
                new Color32(255, 255, 240, 255), 5);
            // Pixels per unit equal to the width make the sprite one unit across, so the 0.06
            // scale below makes each sparkle 0.06 units wide.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), texture.width);
            // side is up × front, the axis for the sideways spread; with up (0,1,0) and front
            // (0,0,1) it is (1,0,0).
            var side = Vector3.Cross(up, front);
            // The sparkles live beside the machine, not under it, so its scale and motion don't
            // carry over; they are moved in world space.
            var parent = owner.transform.parent;
            var sparkles = new GameObject[SparkleCount];
            var velocities = new Vector3[SparkleCount];
            for (int i = 0; i < SparkleCount; i++)
            {
                var go = new GameObject("VelraRa_Sparkle");
                go.transform.SetParent(parent, false);
                go.transform.position = at;
                // Turned so the sprite's drawn side faces out of the machine's front.
                go.transform.rotation = Quaternion.LookRotation(-front, up);
                go.transform.localScale = Vector3.one * 0.06f;
                var renderer = go.AddComponent<SpriteRenderer>();
                renderer.sharedMaterial = spriteMaterial;
                renderer.sprite = sprite;
                sparkles[i] = go;
                // The starting speed is 1 to 2.5 out of the front, 1.5 to 3.5 upward and up to 1.5
                // either side, in lengths of the front, up and side vectors.
                velocities[i] = front * UnityEngine.Random.Range(1f, 2.5f)
                    + up * UnityEngine.Random.Range(1.5f, 3.5f)
                    + side * UnityEngine.Random.Range(-1.5f, 1.5f);
            }

            float t = 0f;
            // With seconds at 0 or below the loop is skipped, so cleanup and the tint restore
            // happen at once.
            while (t < seconds)
            {
                float dt = Time.deltaTime;
                t += dt;
                // Flips every 0.1 s: t in [0, 0.1) shows gold, [0.1, 0.2) white, and so on.
                bool gold = (int)(t / 0.1f) % 2 == 0;
                // |sin(πt/0.3)| repeats every 0.3 s, so the pulse rises from 1 to 1.25 at t = 0.15
                // and is back at 1 at t = 0.3.
                float pulse = 1f + 0.25f * Mathf.Abs(Mathf.Sin(Mathf.PI * t / 0.3f));
                foreach (var view in views)
                {
                    view.Tint = gold ? Gold : Color.white;
                    view.Pulse = pulse;
                    view.Apply();
                }
                for (int i = 0; i < SparkleCount; i++)
                {
                    // Velocity is updated before position, each scaled by this frame's dt, so the
                    // fall follows elapsed time rather than the frame count.
                    velocities[i] += Vector3.down * (Gravity * dt);
                    sparkles[i].transform.position += velocities[i] * dt;
                }
                yield return null;
            }

            foreach (var go in sparkles)
                Object.Destroy(go);
            // Built per celebration, so dropped with it rather than left to pile up.
            Object.Destroy(sprite);
            Object.Destroy(texture);
            for (int i = 0; i < views.Length; i++)
            {
                views[i].Tint = tints[i];
                views[i].Pulse = 1f;
                views[i].Apply();
            }
        }
    }
}
