// Stand-in for Unity Addressables (not Unity): a key gives a plain asset of the asked type named after the key,
// cached per key; prefabs sit under an inactive holder and hold the components the mod takes from them.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference(string guid) { RuntimeKey = guid; }
        public object RuntimeKey { get; }
    }

    public static class Addressables
    {
        static readonly Dictionary<object, Object> loaded = new Dictionary<object, Object>();
        static readonly Locator locator = new Locator();
        static GameObject holder;
        public static IEnumerable<IResourceLocator> ResourceLocators => new[] { locator };

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // Any key gets an asset here, made on the spot, already complete and cached. Real
            // Addressables loads asynchronously and fails with an invalid-key error for keys
            // missing from its catalogs, and its locators list every catalog key, not only the
            // keys loaded so far.
            if (!loaded.TryGetValue(key, out Object asset) || !asset) loaded[key] = asset = Make(typeof(T), key.ToString());
            return new AsyncOperationHandle<T>(asset as T);
        }

        // The stem of the key: "RoR2/Base/Chest1/iscChest1.asset" gives "iscChest1".
        static Object Make(Type type, string key)
        {
            string stem = System.IO.Path.GetFileNameWithoutExtension(key);
            if (type == typeof(GameObject)) return Prefab(stem);
            Object asset = type == typeof(Material) ? new Material((Shader)null) : (Object)Activator.CreateInstance(type, true);
            asset.name = stem;
            if (asset is SpawnCard card) card.prefab = Prefab(stem.StartsWith("isc") ? stem.Substring(3) : stem);
            return asset;
        }

        static GameObject Prefab(string name)
        {
            if (!holder) { holder = new GameObject("Addressables"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            if (name == "ClassicRun") { go.AddComponent<NetworkIdentity>(); go.AddComponent<Run>().startingSceneGroup = LoadAssetAsync<SceneCollection>("RoR2/Base/SceneGroups/sgStage1.asset").WaitForCompletion(); }
            else if (name == "MeteorStorm") go.AddComponent<MeteorStormController>();
            else if (name == "Teleporter") go.AddComponent<TeleporterInteraction>();
            else if (name.StartsWith("Chest") || name.StartsWith("Shrine")) go.AddComponent<PurchaseInteraction>();
            return go;
        }

        class Locator : IResourceLocator { public IEnumerable<object> Keys => loaded.Keys; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { IEnumerable<object> Keys { get; } }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }
}
