/*
 * On first use, loads the assets embedded in the plug-in assembly. Each manifest resource named
 * icons/<name>.png becomes a point-filtered sprite keyed by <name>, and bigwin.wav becomes an
 * AudioClip. Icon and BigWinClip both run the one-time Load, then only read what it built. An icon
 * or sound that was not shipped, or that failed to load, comes back as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace VelraRa
{
    internal static class ModAssets
    {
        private const string IconPrefix = "icons/";
        private const string IconSuffix = ".png";

        private static bool loaded;
        private static Dictionary<string, Sprite> icons;
        private static AudioClip bigWin;

        public static Sprite Icon(string name)
        {
            Load();
            // A null or empty name and a name with no shipped icon both give null.
            return !string.IsNullOrEmpty(name) && icons.TryGetValue(name, out var sprite) ? sprite : null;
        }

        public static AudioClip BigWinClip()
        {
            Load();
            return bigWin;
        }

        private static void Load()
        {
            if (loaded) return;
            // Set first so a broken resource is not retried on every call.
            loaded = true;
            icons = new Dictionary<string, Sprite>();
            var assembly = typeof(ModAssets).Assembly;
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(IconPrefix) || !resource.EndsWith(IconSuffix)) continue;
                // Strips the prefix and suffix, so icons/lamp.png is stored under lamp.
                string name = resource.Substring(IconPrefix.Length,
                    resource.Length - IconPrefix.Length - IconSuffix.Length);
                // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                // image's own dimensions.
                var texture = new Texture2D(2, 2);
                if (!texture.LoadImage(Read(assembly, resource)))
                {
                    Plugin.Log.LogWarning("Bad icon: " + resource);
                    continue;
                }
                texture.filterMode = FilterMode.Point;
                // Pixels per unit = width, so every icon is one unit across whatever its resolution.
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), texture.width);
                // The self-check recognises the mod's icons by this prefix.
                sprite.name = "VelraRa_" + name;
                icons[name] = sprite;
            }
            var wav = Read(assembly, "bigwin.wav");
            // The sound is found by this exact resource name; without it, BigWinClip returns null.
            if (wav != null) bigWin = FromWav(wav);
        }

        private static byte[] Read(Assembly assembly, string resource)
        {
            using (var stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        // 16-bit PCM RIFF only, which is all the mod ships.
        private static AudioClip FromWav(byte[] bytes)
        {
            int channels = 0, rate = 0, dataStart = -1, dataLength = 0;
            // The RIFF header ("RIFF", size, "WAVE") takes 12 bytes, so chunks start there; each
            // chunk is a 4-byte id followed by a 4-byte length.
            for (int pos = 12; pos + 8 <= bytes.Length;)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                int length = BitConverter.ToInt32(bytes, pos + 4);
                if (length < 0) break;
                if (id == "fmt ")
                {
                    // The fmt body starts at pos+8 with a 2-byte format code, so the channel count
                    // is at pos+10 and the sample rate at pos+12.
                    channels = BitConverter.ToInt16(bytes, pos + 10);
                    rate = BitConverter.ToInt32(bytes, pos + 12);
                }
                else if (id == "data")
                {
                    dataStart = pos + 8;
                    // Clamped so that a data chunk claiming more bytes than the file holds reads
                    // only the bytes present.
                    dataLength = Math.Min(length, bytes.Length - dataStart);
                }
                // Chunks are padded to an even length.
                pos += 8 + length + (length & 1);
            }
            if (channels <= 0 || rate <= 0 || dataStart < 0) return null;

            // Only whole frames are kept: 10 bytes of stereo data give 10/2/2 = 2 frames, which is
            // 4 samples, and the odd half frame is dropped.
            int frames = dataLength / 2 / channels;
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(bytes, dataStart + i * 2) / 32768f;
            // false means the clip holds all its samples now instead of streaming them.
            var clip = AudioClip.Create("VelraRa_BigWin", frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
