// Stand-in for Unity's post-processing stack (not Unity): profiles hold settings whose parameters keep their overrides; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }

    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public ParameterOverride<bool> enabled = new ParameterOverride<bool>();
    }

    public class RampFog : PostProcessEffectSettings
    {
        public ParameterOverride<float> fogIntensity = new ParameterOverride<float>(), fogPower = new ParameterOverride<float>(),
            fogZero = new ParameterOverride<float>(), fogOne = new ParameterOverride<float>(),
            fogHeightStart = new ParameterOverride<float>(), fogHeightEnd = new ParameterOverride<float>(),
            fogHeightIntensity = new ParameterOverride<float>(), skyboxStrength = new ParameterOverride<float>();
        public ParameterOverride<Color> fogColorStart = new ParameterOverride<Color>(), fogColorMid = new ParameterOverride<Color>(),
            fogColorEnd = new ParameterOverride<Color>();
    }

    public class ColorGrading : PostProcessEffectSettings
    {
        public ParameterOverride<GradingMode> gradingMode = new ParameterOverride<GradingMode>();
        public ParameterOverride<float> saturation = new ParameterOverride<float>(), contrast = new ParameterOverride<float>(),
            postExposure = new ParameterOverride<float>(), tint = new ParameterOverride<float>(), temperature = new ParameterOverride<float>();
    }

    public class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool TryGetSettings<T>(out T s) where T : PostProcessEffectSettings => (s = settings.OfType<T>().FirstOrDefault()) != null;
        /// <summary>
        /// Unlike the post-processing stack, which throws when the profile already holds settings
        /// of that type, adding twice here gives two entries, and TryGetSettings returns the first.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            T s = CreateInstance<T>();
            settings.Add(s);
            return s;
        }
    }

    public class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        public PostProcessProfile sharedProfile;
    }
}
