// Stand-in for Unity's keyboard input (not Unity): a key pressed by Input.Press is down for the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { N = 110 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        /// <summary>Presses a key: GetKeyDown sees it during the next EngineLoop.Tick.</summary>
        public static void Press(KeyCode key) => down.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }
}
