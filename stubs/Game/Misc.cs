// Stand-ins for HG (searchable attributes), KinematicCharacterController, the Wwise sound engine (silent: no banks,
// nothing plays) and UNet (the host is the server; spawning and prefab registration keep nothing) (none of them the real thing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HG.Reflection
{
    public class SearchableAttribute : Attribute
    {
        public object target;
        static List<SearchableAttribute> all;

        // Every such attribute on a method of this assembly or of one that references it, with its method as target.
        public static List<SearchableAttribute> GetInstances<T>() where T : SearchableAttribute
        {
            if (all == null)
            {
                Assembly own = typeof(SearchableAttribute).Assembly;
                all = new List<SearchableAttribute>();
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().Where(a => a == own || a.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name)))
                    foreach (Type t in a.GetTypes())
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            foreach (SearchableAttribute s in m.GetCustomAttributes<SearchableAttribute>()) { s.target = m; all.Add(s); }
            }
            return all.Where(s => s is T).ToList();
        }
    }
}

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport { public bool IsStableOnGround; }
    public class KinematicCharacterMotor
    {
        public CharacterGroundingReport GroundingStatus;
        public void ForceUnground(float time = 0.1f) => GroundingStatus.IsStableOnGround = false;
    }
}

public enum AKRESULT { AK_Success = 1, AK_Fail = 2 }

public static class AkSoundEngine
{
    public static AKRESULT LoadBank(string name, out uint bankId) { bankId = 0; return AKRESULT.AK_Fail; }
    public static void StopAll(GameObject go) { }
}

namespace UnityEngine.Networking
{
    public struct NetworkHash128
    {
        public string hex;
        public static NetworkHash128 Parse(string text) => new NetworkHash128 { hex = text };
    }
    public class NetworkIdentity : MonoBehaviour { public NetworkHash128 m_AssetId; }
    public static class NetworkServer
    {
        public static bool active;
        public static void Spawn(GameObject go) { }
    }
    public static class ClientScene { public static void RegisterPrefab(GameObject prefab) { } }
    public class NetworkManager
    {
        public interface IChangeSceneAsyncOperation { bool isDone { get; } bool allowSceneActivation { get; set; } }
    }
}
