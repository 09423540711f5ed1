/*
 * Loads a SurfaceDef by Addressables key synchronously by blocking on WaitForCompletion; any
 * exception during the load or wait yields null, so callers must check the result.
 */
using BepInEx;
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace DeadGodLocations
{
    internal static class AssetUtil
    {
        public static SurfaceDef LoadSurface(string key)
        {
            try
            {
                var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<SurfaceDef>(key);
                return handle.WaitForCompletion();
            }
            catch { return null; }
        }
    }
}
