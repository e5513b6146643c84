/*
 * Resolves a skill icon name to a sprite, trying a process-wide cache first, then the plugin's
 * asset bundle, then a PNG embedded in this assembly. Found sprites are cached under their name.
 * Lookups that find nothing are not cached, so they are retried, and the missing-resource warning
 * repeats, on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CharacterProgressionMod.Core;
using UnityEngine;

namespace CharacterProgressionMod.UI
{
    internal static class SkillIconProvider
    {
        private const string BundleIconPath = "Assets/_Leveling System/Sprites/Skill Icons/";
        private static readonly Dictionary<string, Sprite> Cache =
            new Dictionary<string, Sprite>();

        public static Sprite Load(string iconName)
        {
            if (Cache.TryGetValue(iconName, out Sprite cached))
                return cached;
            Sprite bundleSprite = PluginRuntime.Resources?.AssetBundle
                .LoadAsset<Sprite>(BundleIconPath + iconName + ".png");
            if (bundleSprite != null)
            {
                Cache[iconName] = bundleSprite;
                return bundleSprite;
            }
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Matching is by case-insensitive suffix, so any namespace prefix on the resource name
            // works, and the first match wins.
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(
                name => name.EndsWith("Resources.skill_icons." + iconName + ".png",
                    StringComparison.OrdinalIgnoreCase));
            if (resource == null)
            {
                Jotunn.Logger.LogWarning("Skill icon '" + iconName + "' was not found.");
                return null;
            }
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                Texture2D texture = new Texture2D(2, 2, TextureFormat.ARGB32, false)
                {
                    name = iconName,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                // LoadImage(Texture2D, byte[], bool) is found by reflection; it resizes the 2 by 2
                // placeholder to the decoded image, and false keeps the texture readable. If the
                // method is missing or decoding fails, the texture is destroyed and null is
                // returned.
                MethodInfo loadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { texture, memory.ToArray(), false }))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                // The sprite uses 100 pixels per unit and a centred pivot.
                Sprite sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                Cache[iconName] = sprite;
                return sprite;
            }
        }
    }
}
