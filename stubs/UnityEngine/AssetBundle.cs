// Stand-in for Unity's AssetBundle. A stand-in bundle file is plain text listing one asset name per line (lines starting with # are comments); each listed
// name loads as a blank placeholder (an inactive GameObject, a blank Texture2D, a Sprite over one), others as null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly string[] _names;
        private readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();

        private AssetBundle(string[] names) => _names = names;

        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromStream(new MemoryStream(binary));

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                string[] names = reader.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToArray();
                return new AssetBundle(names);
            }
        }

        /// <summary>
        /// Names come back as listed in the file, with their case kept; Unity gives lower-case
        /// asset paths.
        /// </summary>
        public string[] GetAllAssetNames() => (string[])_names.Clone();

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            // A name matches a listed path in full, or its file name with or without the extension.
            string listed = _names.FirstOrDefault(path =>
                string.Equals(path, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase));
            if (listed == null) return null;
            if (_loaded.TryGetValue((listed, type), out Object cached) && cached) return cached;

            Object asset = CreatePlaceholder(Path.GetFileNameWithoutExtension(listed), type, Path.GetExtension(listed).ToLowerInvariant());
            if (asset != null)
            {
                asset.hideFlags = HideFlags.HideAndDontSave;
                _loaded[(listed, type)] = asset;
            }

            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _loaded.Values) DestroyImmediate(asset);
            }

            // The bundle stays usable after Unload here, and later loads make new placeholders;
            // Unity unloads the bundle itself, so it loads nothing more.
            _loaded.Clear();
        }

        private static Object CreatePlaceholder(string name, Type type, string extension)
        {
            bool image = extension == ".png" || extension == ".jpg" || extension == ".tga" || extension == ".psd";
            if (type == typeof(Sprite))
            {
                Sprite sprite = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                return sprite;
            }

            if (type == typeof(Texture2D) || (image && type.IsAssignableFrom(typeof(Texture2D))))
            {
                return new Texture2D(4, 4) { name = name };
            }

            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                var prefab = new GameObject(name);
                prefab.SetActive(false);
                return prefab;
            }

            return null;
        }
    }
}
