/*
 * Writes text dumps for inspecting a running game: the active scene's hierarchy with render
 * settings and chosen components' serialized fields, shader property lists and material values
 * loaded by Addressables key, and filtered Addressables keys. DumpScene hands each root to Walk,
 * which recurses through children and calls DumpFields for components whose type name is in
 * Detailed. DumpFields recurses into nested objects and collections, formatting every value
 * through Describe. Each public method collects text in a StringBuilder and overwrites its target
 * file in one write at the end.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace DeadGodLocations {

    public static class Inspect {
        // Transforms whose components are worth reflecting into.
        private static readonly HashSet<string> Detailed = new HashSet<string> {
            "SceneInfo", "ClassicStageInfo", "SceneDirector", "CombatDirector", "DirectorCore",
            "PostProcessVolume", "Light", "MapZone", "SurfaceDefProvider", "GlobalEventManager",
            "MusicTrackOverride", "SceneObjectToggleGroup", "ReflectionProbe", "WaterController",
            "TeleporterInteraction", "SceneExitController", "SetSceneObjectsActive",
            "MeshRenderer", "BuffWard", "HurtBox", "HealthComponent"
        };

        /// <summary>
        /// Only the active scene is read; a missing skybox or sun prints as an empty name through
        /// the null-conditional chain.
        /// </summary>
        public static void DumpScene(string file) {
            StringBuilder sb = new StringBuilder();
            Scene scene = SceneManager.GetActiveScene();
            sb.AppendLine("SCENE " + scene.name + " roots=" + scene.rootCount);
            sb.AppendLine("RenderSettings: skybox=" + RenderSettings.skybox?.name + " shader=" + RenderSettings.skybox?.shader?.name
                + " ambientMode=" + RenderSettings.ambientMode + " ambientLight=" + RenderSettings.ambientLight
                + " sky=" + RenderSettings.ambientSkyColor + " eq=" + RenderSettings.ambientEquatorColor
                + " ground=" + RenderSettings.ambientGroundColor + " intensity=" + RenderSettings.ambientIntensity
                + " fog=" + RenderSettings.fog + " fogColor=" + RenderSettings.fogColor + " fogMode=" + RenderSettings.fogMode
                + " sun=" + RenderSettings.sun?.name + " reflInt=" + RenderSettings.reflectionIntensity
                + " defaultReflMode=" + RenderSettings.defaultReflectionMode);
            foreach (GameObject r in scene.GetRootGameObjects()) Walk(r.transform, 0, sb);
            File.WriteAllText(file, sb.ToString());
        }

        /// <summary>
        /// Prints one line per transform, indented two spaces per depth level, with world-space
        /// position, rotation and scale. OFF reflects activeSelf, so a child of a disabled parent
        /// is not marked.
        /// </summary>
        private static void Walk(Transform t, int depth, StringBuilder sb) {
            string pad = new string(' ', depth * 2);
            Component[] comps = t.GetComponents<Component>();
            sb.AppendLine(pad + "- " + t.name + " [" + (t.gameObject.activeSelf ? "" : "OFF ") + "layer="
                + LayerMask.LayerToName(t.gameObject.layer) + " pos=" + t.position + " rot=" + t.eulerAngles
                + " scale=" + t.lossyScale + "] " + string.Join(", ", comps.Where(c => c).Select(c => c.GetType().Name)));
            // Matching is by short type name, so a same-named type from any namespace also
            // matches; the bool test skips missing-script slots.
            foreach (Component c in comps) if (c && Detailed.Contains(c.GetType().Name)) DumpFields(c, pad + "    ", sb, 0);
            // A transform at depth 7 still prints its own line, but its children are only counted,
            // not walked.
            if (depth > 6) { if (t.childCount > 0) sb.AppendLine(pad + "  ... " + t.childCount + " children"); return; }
            int n = 0;
            // The check runs before the increment, so children 0 to 40 are walked (41 in total)
            // and the 42nd prints the overflow line.
            foreach (Transform ch in t) { if (n++ > 40) { sb.AppendLine(pad + "  ... more children (" + t.childCount + ")"); break; } Walk(ch, depth + 1, sb); }
        }

        /// <summary>
        /// Depth 0 to 2 are printed, so nesting goes at most three levels. GetFields with NonPublic
        /// does not return private fields declared on base types, so inherited [SerializeField]
        /// privates are not shown.
        /// </summary>
        public static void DumpFields(object o, string pad, StringBuilder sb, int depth) {
            if (o == null || depth > 2) return;
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                if (f.IsNotSerialized) continue;
                if (!(f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)) continue;
                // A field whose read throws is skipped instead of aborting the dump.
                object v; try { v = f.GetValue(o); } catch { continue; }
                sb.AppendLine(pad + f.Name + " = " + Describe(v));
                // Collections are left to the enumeration block below, so a list is not both
                // recursed into and enumerated.
                if (!(v == null || v is UnityEngine.Object || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum)) {
                    if (v.GetType().IsClass || v.GetType().GetCustomAttribute<System.SerializableAttribute>() != null) {
                        if (!(v is System.Collections.IEnumerable)) // handled below
                            DumpFields(v, pad + "  ", sb, depth + 1);
                    }
                }
                // Up to 13 elements, [0] to [12], are listed. Unity objects are not excluded here,
                // so a Transform-typed field, which is enumerable, lists its child transforms.
                // Struct elements are described but not recursed into.
                if (v is System.Collections.IEnumerable en && !(v is string)) {
                    int n = 0;
                    foreach (object e in en) {
                        if (n++ > 12) { sb.AppendLine(pad + "  ..."); break; }
                        sb.AppendLine(pad + "  [" + (n - 1) + "] " + Describe(e));
                        if (e != null && !(e is UnityEngine.Object) && e.GetType().IsClass) DumpFields(e, pad + "    ", sb, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// The implicit bool on UnityEngine.Object is false for destroyed objects, which print as
        /// (destroyed) instead of throwing when name is read. A List&lt;int&gt; of three items
        /// prints as List`1[3].
        /// </summary>
        private static string Describe(object v) {
            if (v == null) return "null";
            if (v is UnityEngine.Object uo) return uo ? v.GetType().Name + ":" + uo.name : "(destroyed)";
            if (v is UnityEngine.AddressableAssets.AssetReference ar) return "AssetRef(" + ar.RuntimeKey + ")";
            if (v is System.Collections.ICollection c) return v.GetType().Name + "[" + c.Count + "]";
            return v.ToString();
        }

        public static void DumpShaders(string file, string[] materialKeys) {
            StringBuilder sb = new StringBuilder();
            // FindObjectsOfTypeAll also returns loaded shaders that no scene object uses;
            // duplicate names collapse and are sorted.
            foreach (string s in UnityEngine.Resources.FindObjectsOfTypeAll<Shader>().Select(x => x.name).Distinct().OrderBy(x => x))
                sb.AppendLine("SHADER " + s);
            foreach (string ref_ in new[] { "Hopoo Games/Deferred/Standard", "Hopoo Games/Deferred/Triplanar Terrain Blend",
                "Hopoo Games/Deferred/Snow Topped" }) {
                Shader sh = Shader.Find(ref_);
                sb.AppendLine("== " + ref_ + ": " + (sh ? "found" : "MISSING"));
                if (sh) for (int i = 0; i < sh.GetPropertyCount(); i++)
                    sb.AppendLine("   " + sh.GetPropertyName(i) + " : " + sh.GetPropertyType(i) + " " + sh.GetPropertyDescription(i));
            }
            foreach (string key in materialKeys) {
                // WaitForCompletion blocks until the load finishes; any exception leaves m null,
                // so the key prints as MISSING.
                Material m = null; try { m = Addressables.LoadAssetAsync<Material>(key).WaitForCompletion(); } catch { }
                sb.AppendLine("== MAT " + key + ": " + (m ? m.shader.name : "MISSING"));
                if (m) {
                    sb.AppendLine("   keywords: " + string.Join(" ", m.shaderKeywords));
                    Shader s = m.shader;
                    for (int i = 0; i < s.GetPropertyCount(); i++) {
                        string n = s.GetPropertyName(i); string val;
                        // Float and Range properties fall to the default branch and are formatted
                        // with the invariant culture, so the decimal separator is always a point.
                        switch (s.GetPropertyType(i)) {
                            case UnityEngine.Rendering.ShaderPropertyType.Color: Color cc = m.GetColor(n); val = cc.ToString(); break;
                            case UnityEngine.Rendering.ShaderPropertyType.Vector: Vector4 v = m.GetVector(n); val = v.ToString(); break;
                            case UnityEngine.Rendering.ShaderPropertyType.Texture: Texture t = m.GetTexture(n); val = t ? t.name : "null"; break;
                            default: val = m.GetFloat(n).ToString(CultureInfo.InvariantCulture); break;
                        }
                        sb.AppendLine("   " + n + " = " + val);
                    }
                }
            }
            File.WriteAllText(file, sb.ToString());
        }

        /// <summary>
        /// Keys come from every registered locator. Keys that are null, shorter than 6 characters
        /// or contain no '/' are dropped. The filter is a case-insensitive substring test, so "mat"
        /// keeps "a/b.MAT", and a null or empty filter keeps all. The SortedSet removes keys that
        /// several locators share.
        /// </summary>
        public static void DumpKeys(string filter, string file) {
            SortedSet<string> keys = new SortedSet<string>();
            foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator loc in Addressables.ResourceLocators) {
                foreach (object k in loc.Keys) {
                    string s = k?.ToString();
                    if (s == null || s.Length < 6 || !s.Contains("/")) continue;
                    if (string.IsNullOrEmpty(filter) || s.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0) keys.Add(s);
                }
            }
            // Writes one key per line in sorted order, replacing any existing file.
            File.WriteAllLines(file, keys);
        }
    }
}
