/*
 * Builds the look of one location: it picks a preset by location index, bakes a procedural cubemap
 * sky into a copy of a skybox material, and sets trilight ambient light, a directional sun and sky
 * reflections. It then assembles a global post-process volume with ramp fog and color grading.
 * Apply sets the three static sky flags before calling GradientCube, which reads them, so that
 * order must hold. Each Apply call creates a new sun and a new volume object. AuroraMotion is
 * separate: Build fills a ribbon mesh once, then Update reshapes it every frame from accumulated
 * time.
 */
using System;
using UnityEngine;
using RoR2;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace DeadGodLocations
{
    /// <summary>Небо, свет и дымка для каждой из семи локаций. У каждой своё небо с солнцем (с облаками или звёздами), свой окружающий свет, своя дымка и своя цветокоррекция.</summary>
    public static class Atmosphere
    {
        /// <summary>Описание атмосферы локации: цвет и энергия солнца, его угол, два цвета неба (вершина и горизонт), цвет дымки, доля окружающего света, множитель густоты дымки, цвет подложки, цвета земли и колей, насыщенность, контраст и цвет окружающего света.</summary>
        public class LocationLook { public string sun; public float energy; public float pitch, yaw; public string top, horizon, fog;
            /// <summary>
            /// Apply scales it into light strength, for example 0.75 gives a sky factor of 0.55 +
            /// 0.75 * 0.6 = 1.0.
            /// </summary>
            public float ambient;                 // множитель окружающего света
            /// <summary>
            /// Apply turns it into fog density 0.0009 * fogMul and also uses it to weaken how much
            /// fog covers the sky.
            /// </summary>
            public float fogMul;                  // множитель густоты дымки
            public string backdrop;
            public string dirt, rut;              // цвет земли и колей
            /// <summary>
            /// Color grading receives (saturation - 1) * 100, so 1.16 becomes +16 and 0.76 becomes
            /// -24.
            /// </summary>
            public float saturation;              // множитель насыщенности
            public float contrast;
            /// <summary>
            /// When null, Apply uses a 60% blend from top toward horizon.
            /// </summary>
            public string ambientColor; }         // окружающий свет; без него берётся смесь вершины и горизонта

        /// <summary>
        /// These three flags are written by Apply just before the cubemap is baked and are read
        /// only inside GradientCube; AnimeSky is set for index 0, NebulaSky for index 6, and
        /// SkyWorld holds the raw index that picks the cloud style.
        /// </summary>
        private static bool AnimeSky;
        private static int SkyWorld;
        private static bool NebulaSky;

        /// <summary>
        /// Entry order is significant: Apply and GradientCube branch on fixed indices 0 to 6, so
        /// each preset must stay at its position.
        /// </summary>
        private static readonly LocationLook[] Looks = {
            // старт: ясный холодный день, сизоватая холодная дымка
            new LocationLook { sun="fff3d6", energy=2.0f, pitch=-50, yaw=40,  top="#3378e6", horizon="#bddefa", fog="cfe2f0",
                        ambient=0.75f, fogMul=0.7f, backdrop="7f9cba", dirt="b08e62", rut="8c6e4c",
                        saturation=1.16f, contrast=1.06f },
            // пустыня под облачностью: голубовато-дымчатый воздух, мутное солнце даёт ровный рассеянный свет
            new LocationLook { sun="e4f4f0", energy=0.45f, pitch=-64, yaw=25, top="#0d1b20", horizon="#4f717a", fog="6a8a92",
                        ambient=0.9f, fogMul=2.2f, backdrop="16282c", ambientColor="#80a1a2", dirt="2e4a4e", rut="24393d",
                        saturation=0.76f, contrast=1.05f },
            // Андерруса: сине-фиолетовая высь, оранжевый горизонт, низкое тёплое солнце
            new LocationLook { sun="ffa868", energy=2.1f, pitch=-14, yaw=72, top="#4a5aa8", horizon="#ffa878", fog="eaa47e",
                        ambient=0.55f, fogMul=0.7f, backdrop="a8704e", ambientColor="#9499b8", dirt="c99c68", rut="a67c50",
                        saturation=1.04f, contrast=1.1f },
            // пещера мхов: зеленоватый сумрак, густая серо-зелёная дымка
            new LocationLook { sun="c2d09a", energy=0.85f, pitch=-34, yaw=-30, top="#4d5e54", horizon="#85997a", fog="8a9486",
                        ambient=0.62f, fogMul=2.6f, backdrop="4a5a4c", dirt="605a44", rut="4a4636",
                        saturation=0.95f, contrast=1.1f },
            // мёртвое плато: тёмная синяя высь, бледная сиреневатая дымка, холодный свет
            new LocationLook { sun="ffd8cc", energy=1.5f, pitch=-21, yaw=130, top="#0d1745", horizon="#8f99db", fog="a4b2d8",
                        ambient=0.95f, fogMul=1.3f, backdrop="6f7fa8", ambientColor="#94a8eb", dirt="cdd5dc", rut="a9b4c0",
                        contrast=1.08f, saturation=1.05f },
            // пыльная долина: тёмная бурая высь и рыжая полоса у горизонта, пыльная мгла
            new LocationLook { sun="ffc497", energy=1.7f, pitch=-34, yaw=10, top="#1a0f0c", horizon="#8a3a1c", fog="3e2e28",
                        ambient=1.0f,  fogMul=1.1f, backdrop="2c2422", ambientColor="#7a6c6a", dirt="4a403a", rut="302824",
                        saturation=1.06f, contrast=1.2f },
            // тёмная фиолетовая высь, жёсткий холодный солнечный свет
            new LocationLook { sun="f2ecff", energy=1.35f, pitch=-30, yaw=200, top="#0f0930", horizon="#9966b3", fog="8a72a8",
                        ambient=0.6f, fogMul=0.8f, backdrop="5a4a6a", ambientColor="#8080a8", dirt="9a8fa6", rut="7a7086",
                        saturation=1.08f, contrast=1.1f },
        };
        /// <summary>
        /// Out-of-range indices fall back to the nearest preset instead of throwing, for example -3
        /// gives entry 0 and 9 gives entry 6.
        /// </summary>
        public static LocationLook For(int location) => Looks[Mathf.Clamp(location, 0, Looks.Length - 1)];

        /// <summary>Сила дымки на небе: отрицательное значение — она считается по густоте дымки локации.</summary>
        public static float SkyFog = -1f;

        /// <summary>
        /// vanillaProfile is an addressable key for a post-process profile; if it fails to load, an
        /// empty profile is used instead.
        /// </summary>
        public static void Apply(Biome b, WorldData d, string vanillaProfile)
        {
            var a = For(b.index);
            Color top = Look.Html(a.top), hor = Look.Html(a.horizon), fog = Look.Html(a.fog);
            // The fog color leans 70% toward the horizon color, so distant haze blends into the
            // sky behind it.
            Color skyGlow = Color.Lerp(fog, hor, 0.7f);
            // небо (Cubemap-ом, свои цвета)
            try
            {
                // The loaded material is copied so the shared game asset is not changed; any
                // failure in this block is logged and leaves the previous skybox in place.
                var skyMat = new Material(Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/Skyboxes/matSkybox1.mat").WaitForCompletion()) { name = "matDGLSky" };
                // The same Euler rotation is given to the sun light later, and negating its
                // forward axis gives a vector pointing from the scene toward the sun; pitch -50
                // yields an upward y of about 0.77.
                Vector3 toSun = -(Quaternion.Euler(-a.pitch, 180f - a.yaw, 0f) * Vector3.forward);
                // Dark zenith colors enable stars: with #0d1745 the grayscale is about 0.10,
                // giving (0.25 - 0.10) / 0.15 = 1, while a bright blue such as #3378e6 (about
                // 0.44) gives 0.
                float clear = Mathf.Clamp01((0.25f - top.grayscale) / 0.15f);
                // These must be assigned before GradientCube runs, because the bake reads them.
                AnimeSky = b.index == 0; NebulaSky = b.index == 6; SkyWorld = b.index;
                // The sky below the horizon is the horizon color moved 60% toward fog.
                skyMat.SetTexture("_Tex", GradientCube(top, hor, Color.Lerp(hor, fog, 0.6f), toSun, Look.Html(a.sun), clear)); // смешивает с цветом низа земли, иначе виден разрыв неба и тумана внизу кадра
                // The HasProperty checks skip parameters the material's shader does not expose.
                if (skyMat.HasProperty("_Exposure")) skyMat.SetFloat("_Exposure", 1.0f);
                if (skyMat.HasProperty("_Tint")) skyMat.SetColor("_Tint", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                if (skyMat.HasProperty("_Rotation")) skyMat.SetFloat("_Rotation", 0f);
                RenderSettings.skybox = skyMat;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[DGL] небо: " + e.Message); }

            // окружающий свет его воздуха, а не цвет неба позади
            Color ambient = a.ambientColor != null ? Look.Html(a.ambientColor) : Color.Lerp(top, hor, 0.6f);
            // Boosts apply per index (5 gets 2.2, 3 gets 1.6, 1 gets 1.45, 2 gets 1.35, 6 gets
            // 1.3); indices 0 and 4 keep 1.
            float ambientBoost = b.index == 5 ? 2.2f : b.index == 6 ? 1.3f : b.index == 3 ? 1.6f : b.index == 1 ? 1.45f : b.index == 2 ? 1.35f : 1f;
            ambient *= ambientBoost;
            // Location 4 is pulled 60% toward a pale blue and then dimmed to 80%.
            if (b.index == 4)
                ambient = Color.Lerp(ambient, new Color(0.85f, 0.88f, 0.95f), 0.6f) * 0.8f;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            // The sky term grows with the preset's ambient value: 1.0 gives 1.15 and 0.55 gives
            // 0.88.
            RenderSettings.ambientSkyColor = ambient * (0.55f + a.ambient * 0.6f);
            // The equator color sits halfway between the ambient color and the horizon, scaled by
            // 0.45 + 0.5 * ambient.
            RenderSettings.ambientEquatorColor = Color.Lerp(ambient, hor, 0.5f) * (0.45f + a.ambient * 0.5f);
            RenderSettings.ambientGroundColor = Look.Darkened(d.groundColor, 0.5f) * 0.6f;
            // Location 1 replaces the ground-derived color with a teal-tinted one.
            if (b.index == 1)
                RenderSettings.ambientGroundColor = Color.Lerp(ambient, new Color(0.35f, 0.6f, 0.62f), 0.5f) * 0.75f;
            RenderSettings.ambientIntensity = 1f;

            // Unity's built-in fog is turned off so it does not stack with RampFog.
            RenderSettings.fog = false;                                          // дымку задаёт профиль постобработки
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox; // небо отражается в воде и стали

            // настоящее солнце с мягкой тенью
            var sun = new GameObject("Sun"); var l = sun.AddComponent<Light>();
            l.type = LightType.Directional; l.color = Look.Html(a.sun);
            // Only location 3 uses full energy; the others get 75%, so the start preset's 2.0
            // becomes 1.5.
            l.intensity = a.energy * (b.index == 3 ? 1f : 0.75f); l.shadows = LightShadows.Soft; l.shadowStrength = 0.85f;
            // The light uses the same rotation that produced toSun, so the painted sun disk
            // matches the shadow direction.
            sun.transform.rotation = Quaternion.Euler(-a.pitch, 180f - a.yaw, 0f);
            RenderSettings.sun = l;

            // объём постобработки собирается скрытым и включается в конце
            var pp = new GameObject("PP + Amb"); pp.SetActive(false);
            pp.layer = LayerIndex.postProcess.intVal;
            var ppv = pp.AddComponent<PostProcessVolume>();
            // Priority 0 is the default; location 1 raises it to 60 further down.
            ppv.isGlobal = true; ppv.priority = 0f; ppv.weight = 1f;
            PostProcessProfile p = null;
            // WaitForCompletion blocks until the load finishes; a failure is logged and leaves p
            // null.
            try { p = Addressables.LoadAssetAsync<PostProcessProfile>(vanillaProfile).WaitForCompletion(); }
            catch (Exception e) { Plugin.Log.LogInfo("[DGL] профиль картинки не загрузился: " + e.GetType().Name); }
            // An instance copy is edited so the game's shared profile stays untouched; Unity's
            // object truthiness also catches a destroyed asset.
            p = p ? UnityEngine.Object.Instantiate(p) : ScriptableObject.CreateInstance<PostProcessProfile>();
            p.name = "ppDGL_" + b.scene;

            // RampFog: берётся из профиля или добавляется
            if (!p.TryGetSettings<RampFog>(out var rf))
                rf = p.AddSettings<RampFog>();
            else
                Plugin.Log.LogInfo($"[DGL] дымка обычного этапа: sky={rf.skyboxStrength.value} one={rf.fogOne.value} zero={rf.fogZero.value} end={rf.fogColorEnd.value} hI={rf.fogHeightIntensity.value} hS={rf.fogHeightStart.value} hE={rf.fogHeightEnd.value}");
            rf.enabled.Override(true);
            // Zero alpha at the start stop means no haze right at the camera.
            rf.fogColorStart.Override(new Color(skyGlow.r, skyGlow.g, skyGlow.b, 0f));
            // Density μ is 0.0009 * fogMul, so fogMul 0.7 gives 0.00063.
            float density = 0.0009f * a.fogMul;                                  // дымка: 1-exp(-μd)
            // Coverage uses 1 - exp(-μd) at d = 1000 and d = 2000: for fogMul 0.7, mid is 0.8 * (1
            // - e^-0.63) ≈ 0.37 and end is 0.8 * (1 - e^-1.26) ≈ 0.57; for fogMul 2.6, mid reaches
            // about 0.72 and is clamped to 0.7.
            float fmid = Mathf.Clamp(0.8f * (1f - Mathf.Exp(-density * 1000f)), 0.05f, 0.7f);
            float fend = Mathf.Clamp(0.8f * (1f - Mathf.Exp(-density * 2000f)), 0.3f, 0.8f);
            rf.fogColorMid.Override(new Color(skyGlow.r, skyGlow.g, skyGlow.b, fmid));
            rf.fogColorEnd.Override(new Color(skyGlow.r, skyGlow.g, skyGlow.b, fend));
            rf.fogZero.Override(-0.02f);
            rf.fogOne.Override(0.5f);
            rf.fogIntensity.Override(1f);
            rf.fogPower.Override(1.0f);
            // A non-negative SkyFog overrides the derived value; otherwise fogMul 0.7 gives 0.76
            // and 2.6 gives 0.38, within a clamp of 0.3 to 0.85.
            rf.skyboxStrength.Override(SkyFog >= 0f ? SkyFog : Mathf.Clamp(0.9f - 0.2f * a.fogMul, 0.3f, 0.85f));

            // без высотной дымки
            rf.fogHeightIntensity.Override(0f);

            // For location 1, the fog colors and ramp values set above are overwritten with a
            // fixed cold tone, alphas 0.42 and 0.78, and a much shorter ramp.
            if (b.index == 1)
            {
                // холодная синеватая дымка
                Color cold = Look.Html("65818d");
                rf.fogColorStart.Override(new Color(cold.r, cold.g, cold.b, 0f));
                rf.fogColorMid.Override(new Color(cold.r, cold.g, cold.b, 0.42f));
                rf.fogColorEnd.Override(new Color(cold.r, cold.g, cold.b, 0.78f));
                rf.fogZero.Override(-0.004f);
                rf.fogOne.Override(0.09f);
            }

            // An existing ColorGrading block is reused, so its other settings such as lookup
            // textures stay as the profile had them.
            var cg = p.TryGetSettings(out ColorGrading cgOld) ? cgOld : p.AddSettings<ColorGrading>();
            cg.enabled.Override(true);
            // The log records the grading mode before any change.
            Plugin.Log.LogInfo($"[DGL] цвет: режим правки был {cg.gradingMode.value}, насыщенность ставлю {(a.saturation - 1f) * 100f:0}");
            // Only location 1 switches to the high-definition grading mode.
            if (b.index == 1)
                cg.gradingMode.Override(UnityEngine.Rendering.PostProcessing.GradingMode.HighDefinitionRange);
            cg.saturation.Override((a.saturation - 1f) * 100f);
            // Contrast follows the same offset rule, so 1.2 becomes +20.
            cg.contrast.Override((a.contrast - 1f) * 100f);
            if (b.index == 2) cg.postExposure.Override(0.45f);   // Андерруса чуть светлее
            if (b.index == 1) { cg.tint.Override(-5f); cg.temperature.Override(0f); }
            // у этой локации свой профиль важнее прочих
            if (b.index == 1) ppv.priority = 60f;
            // The copied profile is assigned before activation, so the volume never runs without
            // it.
            ppv.sharedProfile = p;
            pp.SetActive(true);
        }

        /// <summary>Старый способ: градиент без солнца и звёзд.</summary>
        private static Cubemap GradientCube(Color top, Color horizon, Color bottom)
            => GradientCube(top, horizon, bottom, Vector3.zero, Color.black, 0f);

        /// <summary>Мелкий шум 3D: три шума Перлина на разных осях.</summary>
        private static float Noise3(Vector3 p)
        {
            // Fixed offsets keep the three 2D samples from lining up on the same slice.
            float a = Mathf.PerlinNoise(p.x + 17.1f, p.y + 3.7f);
            float b = Mathf.PerlinNoise(p.y + 41.3f, p.z + 9.2f);
            float c = Mathf.PerlinNoise(p.z + 23.9f, p.x + 61.4f);
            // Averaging the samples and scaling by 1.35 minus 0.17 stretches the result to roughly
            // -0.17 to 1.18, which widens contrast around the middle.
            return (a + b + c) / 3f * 1.35f - 0.17f;
        }

        /// <summary>Процедурное небо: градиент, облака или туманность со звёздами и настоящее солнце на нём.</summary>
        private static Cubemap GradientCube(Color top, Color horizon, Color bottom, Vector3 toSun, Color sunColor, float stars)
        {
            // Each face is 384×384 in 8-bit sRGB, so one bake computes 884,736 pixels on the CPU.
            var cube = new Cubemap(384, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB,
                UnityEngine.Experimental.Rendering.TextureCreationFlags.None) { name = "dglSkyCube" };
            var faces = new[] { CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveY,
                                CubemapFace.NegativeY, CubemapFace.PositiveZ, CubemapFace.NegativeZ };
            // One buffer is reused for all faces; every pixel is written on each face, so it needs
            // no clearing.
            var px = new Color[384 * 384];
            foreach (var face in faces)
            {
                for (int y = 0; y < 384; y++) for (int x = 0; x < 384; x++)
                {
                    // Pixel centers map to -1..1, so x = 0 gives u ≈ -0.997.
                    float u = ((x + 0.5f) / 384f) * 2f - 1f, v = ((y + 0.5f) / 384f) * 2f - 1f;
                    // направление взгляда для каждой грани
                    Vector3 d = face switch
                    {
                        CubemapFace.PositiveX => new Vector3(1f, -v, -u),
                        CubemapFace.NegativeX => new Vector3(-1f, -v, u),
                        CubemapFace.PositiveY => new Vector3(u, 1f, v),
                        CubemapFace.NegativeY => new Vector3(u, -1f, -v),
                        CubemapFace.PositiveZ => new Vector3(u, -v, 1f),
                        _ => new Vector3(-u, -v, -1f),
                    };
                    // w is the sine of elevation: 1 at the zenith, 0 at the horizon and -1
                    // straight down. Above the horizon, the exponent 6.67 makes the top color
                    // arrive fast (w = 0.1 gives 0.51); below it, the exponent 50 gives almost
                    // pure bottom color by w = -0.05 (0.92).
                    float w = d.normalized.y;
                    // ровный переход сверху вниз
                    Color c = w >= 0 ? Color.Lerp(horizon, top, Mathf.Clamp01(1f - Mathf.Pow(1f - w, 6.6666666f)))
                                     : Color.Lerp(horizon, bottom, Mathf.Clamp01(1f - Mathf.Pow(1f + w, 50f)));
                    Vector3 nd = d.normalized;
                    // Outside the anime sky, the upper half is repainted with three stops:
                    // horizon, then a brighter zenith color reached at w = 0.16, then top.
                    if (!AnimeSky && w >= 0f)
                    {
                        // зенит живой голубой, у горизонта светлый почти белый
                        Color.RGBToHSV(top, out float h0, out float s0, out float v0);
                        // The zenith stop is the top hue with 72% of its saturation and value ×
                        // 1.45 + 0.08, capped at 1.
                        var zenith = Color.HSVToRGB(h0, s0 * 0.72f, Mathf.Min(1f, v0 * 1.45f + 0.08f));
                        float tt = Mathf.SmoothStep(0, 1, w / 0.16f);
                        c = w < 0.16f ? Color.Lerp(horizon, zenith, tt)
                                      : Color.Lerp(zenith, top, Mathf.SmoothStep(0, 1, (w - 0.16f) / 0.84f));
                        // у горизонта со стороны солнца тёплый засвет
                        if (toSun != Vector3.zero)
                        {
                            // Comparing only the horizontal parts of the view and sun directions
                            // makes the glow depend on azimuth, not on sun height.
                            var fd = new Vector2(nd.x, nd.z).normalized;
                            var ts = new Vector2(toSun.x, toSun.z).normalized;
                            // The glow is strongest facing the sun (cosine cubed) and close to the
                            // horizon: (1 - w)^7 is 1 at w = 0 and 0.21 at w = 0.2. At most 55% of
                            // the sun and horizon mix is blended in.
                            float sunward = Mathf.Pow(Mathf.Max(0f, Vector2.Dot(fd, ts)), 3.0f);
                            float horik2 = Mathf.Pow(1f - w, 7f);
                            c = Color.Lerp(c, Color.Lerp(sunColor, horizon, 0.35f), horik2 * 0.55f * sunward);
                        }
                    }
                    // облака на плоскости над взглядом (у горизонта растягиваются)
                    if (w > 0.02f && SkyWorld != 1)
                    {
                        // Cloud weight depends on the world; world 1 never reaches this block, and
                        // any index not listed gets 0.18.
                        float skyW = SkyWorld == 0 ? 0.45f : SkyWorld == 2 ? 0.75f : SkyWorld == 3 ? 0.95f : SkyWorld == 4 ? 0.25f : SkyWorld == 5 ? 0.7f : 0.18f;
                        // Dividing by elevation projects the view onto a flat cloud layer; the
                        // 0.25 floor limits stretching near the horizon.
                        float sd = Mathf.Max(w, 0.25f);
                        float cx = nd.x / sd, cz = nd.z / sd;
                        // Three octaves weighted 0.6, 0.3 and 0.1, scaled more along z than x,
                        // give elongated cloud shapes.
                        float cmap = Mathf.PerlinNoise(cx * 0.9f + 13.7f, cz * 1.5f + 4.1f) * 0.6f
                                   + Mathf.PerlinNoise(cx * 2.6f + 2.3f, cz * 4.0f + 9.9f) * 0.3f
                                   + Mathf.PerlinNoise(cx * 6.0f + 7.7f, cz * 9.0f + 1.3f) * 0.1f;
                        // A lower threshold means more sky is covered: world 0 gets 0.56 - 0.12 *
                        // 0.45 = 0.506, while world 3 drops to 0.36.
                        float cover = SkyWorld == 3 ? 0.36f : 0.56f - 0.12f * skyW; // порог покрытия
                        // Clouds ramp in over 0.16 above the threshold: with cmap 0.6 and cover
                        // 0.506, (0.094 / 0.16) * 0.45 ≈ 0.26.
                        float cloud = Mathf.Clamp01((cmap - cover) / 0.16f) * skyW;
                        // Clouds fade in between w 0.08 and 0.28 and fade out between w 0.6 and
                        // 0.95, which leaves the zenith clear.
                        cloud *= Mathf.SmoothStep(0f, 1f, (w - 0.08f) / 0.20f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.95f, w)));
                        if (cloud > 0f)
                        {
                            // Here the full 3D angle to the sun is used, so cloud brightening also
                            // follows sun height.
                            float sunward2 = toSun != Vector3.zero ? Mathf.Max(0f, Vector3.Dot(nd, toSun)) : 0f;
                            var cloudLit = SkyWorld == 5 ? new Color(0.32f, 0.16f, 0.12f) // плотный красный дым
                                : (SkyWorld == 3 ? new Color(0.62f, 0.68f, 0.6f) // свинцовое серое облако
                                                 : Color.Lerp(Color.Lerp(Color.white, horizon, 0.35f), sunColor, 0.35f + 0.5f * Mathf.Pow(sunward2, 4f))); // светлые облака, ярче к солнцу
                            // Thin cloud edges take a darker base color and denser parts move
                            // toward the lit color over a 0.25 range above the threshold.
                            var cloudShade = Color.Lerp(SkyWorld == 5 ? new Color(0.12f, 0.06f, 0.05f) : Color.Lerp(top, horizon, 0.5f) * 0.92f, cloudLit, Mathf.Clamp01((cmap - cover) / 0.25f));
                            if (SkyWorld == 2) cloudShade = Color.Lerp(cloudShade, new Color(1f, 0.62f, 0.55f), 0.35f * (1f - w)); // розоватые облака, сильнее у горизонта
                            // World 3 lets clouds cover up to 75% of the sky color; the others up
                            // to 60%.
                            c = Color.Lerp(c, cloudShade, cloud * (SkyWorld == 3 ? 0.75f : 0.6f));
                        }
                    }
                    // «аниме»: светлый почти белый голубой у горизонта, насыщенная синева к зениту
                    if (AnimeSky && w >= 0f)
                    {
                        var horizonBlue = new Color(0.86f, 0.93f, 1f);   // почти белый у горизонта
                        var upBlue = new Color(0.47f, 0.71f, 0.96f);     // голубой
                        var deepBlue = new Color(0.16f, 0.38f, 0.85f);   // насыщенная синева у вершины неба
                        // Above the horizon, the anime sky replaces the color with fixed blues,
                        // changing stops at w = 0.30.
                        c = w < 0.30f ? Color.Lerp(horizonBlue, upBlue, Mathf.SmoothStep(0f, 1f, w / 0.30f))
                                      : Color.Lerp(upBlue, deepBlue, Mathf.SmoothStep(0f, 1f, (w - 0.30f) / 0.70f));
                        // тёплый засвет у самого горизонта, сильнее со стороны солнца
                        var fd = new Vector2(nd.x, nd.z).normalized;
                        var ts = new Vector2(toSun.x, toSun.z).normalized;
                        // With the sun behind the viewer the glow keeps 35% strength; facing it,
                        // the strength reaches 100%.
                        float sunFar = 0.35f + 0.65f * Mathf.Pow(Mathf.Max(0f, Vector2.Dot(fd, ts)), 2f);
                        // (1 - w)^10 confines the warm band to a thin strip just above the
                        // horizon.
                        c = Color.Lerp(c, new Color(1f, 0.88f, 0.76f), Mathf.Pow(1f - w, 10f) * 0.6f * sunFar);
                    }
                    // настоящее солнце на небе: узкий диск, ореол и широкое свечение
                    if (toSun != Vector3.zero)
                    {
                        // s is the cosine of the angle to the sun. The power 900 lobe makes a
                        // small disk (about 0.58 at 2°), the 60 lobe a halo and the 6 lobe a broad
                        // glow, all added on top.
                        float s = Mathf.Max(0f, Vector3.Dot(nd, toSun));
                        c += sunColor * (Mathf.Pow(s, 900f) * 1.2f + Mathf.Pow(s, 60f) * 0.35f + Mathf.Pow(s, 6f) * 0.12f);
                    }
                    // туманность Млечного пути: лента по большому кругу, шум даёт клочья, волокна и смену цвета
                    float nebMap = 1f; // множитель частоты звёзд, в ленте звёзд больше
                    if (NebulaSky && w > -0.05f)
                    {
                        // The band is a great circle whose plane normal is this vector.
                        Vector3 mwDir = new Vector3(0.35f, 0.62f, 0.7f).normalized;
                        float flat = Vector3.Dot(nd, mwDir);
                        // A Gaussian in the distance from that plane: flat = 0.22 gives e^-1 ≈
                        // 0.37, so the band is about that wide on each side.
                        float band = Mathf.Exp(-(flat * flat) / 0.0484f);
                        float den = Noise3(nd * 3.1f);
                        float med = Noise3(nd * 7.3f + Vector3.one * 5f);
                        float fine = Noise3(nd * 15f + Vector3.one * 11f);
                        // Three octaves mixed 0.6/0.3/0.1 are thresholded at 0.35 and amplified,
                        // leaving patchy clumps.
                        float strength = Mathf.Clamp01((den * 0.6f + med * 0.3f + fine * 0.1f - 0.35f) * 2.2f);
                        // тёмные волокна поперёк ленты
                        float filas = Mathf.Clamp01(1f - Mathf.Abs(Noise3(nd * 5.5f + Vector3.one * 2f) - 0.5f) * 9f);
                        // The filaments peak where their noise is near 0.5 and vanish once it is
                        // 0.11 away; they darken the band by up to 65%. The last factor fades the
                        // band in from w = -0.05 to about 0.12.
                        float rawS = band * strength * (1f - 0.65f * filas) * Mathf.Clamp01((w + 0.05f) * 6f);
                        // пурпур, синева и редкие бирюзовые пятна
                        Color mw1 = new Color(0.85f, 0.32f, 0.78f);
                        Color mw2 = new Color(0.32f, 0.42f, 1.0f);
                        Color mw3 = new Color(0.35f, 0.85f, 0.95f);
                        float kindN = Noise3(nd * 2.2f + Vector3.one * 31f);
                        // Low-frequency noise switches between the purple and blue tones across
                        // the sky.
                        Color nebCol = Color.Lerp(mw1, mw2, Mathf.SmoothStep(0.3f, 0.7f, kindN));
                        // Turquoise appears only where the medium octave exceeds 0.62, reaching
                        // its 60% cap at 0.87.
                        nebCol = Color.Lerp(nebCol, mw3, Mathf.Clamp01((med - 0.62f) * 4f) * 0.6f);
                        float nebVis = rawS * 0.75f;
                        c += nebCol * nebVis;
                        c += new Color(0.55f, 0.45f, 0.8f) * band * 0.12f * Mathf.Clamp01(w * 4f); // мягкое свечение ленты
                        // In the band center, star frequency rises up to fourfold.
                        nebMap = 1f + band * 3f;
                    }
                    // No stars are drawn when stars is 0 (the preset's top color is too bright) or
                    // within w 0.08 of the horizon.
                    if (stars > 0 && w > 0.08f)
                    {
                        // The hash depends only on x, y and face, so each bake places the same
                        // stars; the int products wrap in C#'s default unchecked arithmetic.
                        uint h = (uint)((x * 73856093) ^ (y * 19349663)) ^ (uint)face * 83492791u;
                        h ^= h >> 13; h *= 1540483477; h ^= h >> 15;
                        // The low 16 bits serve as a uniform roll; with stars = 1 and nebMap = 4,
                        // the chance is 0.014, about 1.4% of pixels.
                        float r = (h & 0xFFFF) / 65535f;
                        if (r < 0.0035f * stars * nebMap)
                        {
                            // Bits 16 to 23 set star brightness between 0.45 and 1.0, and stars
                            // fade in from w 0.08 to about 0.41.
                            float b = 0.45f + 0.55f * ((h >> 16) & 0xFF) / 255f;
                            c = Color.Lerp(c, new Color(1f, 0.97f, 0.92f), b * Mathf.Clamp01((w - 0.08f) * 3f));
                        }
                    }
                    // Alpha is forced to 1 because the additive terms above may have changed it.
                    c.a = 1f; px[y * 384 + x] = c;
                }
                cube.SetPixels(px, face);
            }
            // Mipmaps are not regenerated, and the CPU copy is released, so the cubemap can no
            // longer be read or edited afterwards.
            cube.Apply(false, true); return cube;
        }
    }

    /// <summary>Полярное сияние: лента вокруг центра, которая колышется, вспыхивает и переливается.</summary>
    public class AuroraMotion : MonoBehaviour
    {
        /// <summary>
        /// The mesh must be assigned before Build; Update does nothing while it is missing.
        /// </summary>
        public Mesh mesh;
        public Vector3 middle;
        public float radius, bottom, height;
        /// <summary>
        /// start is the arc's starting angle in radians, phase offsets time so ribbons move out of
        /// step, and uShift offsets the texture.
        /// </summary>
        public float start, phase, uShift;
        /// <summary>
        /// 160 segments need 161 pairs of bottom and top vertices.
        /// </summary>
        private const int Steps = 160;
        private Vector3[] verts;
        private Color[] cols;
        private Vector2[] uvs;
        private float t;

        /// <summary>
        /// Each segment emits its quad twice with opposite winding (12 indices), so the ribbon can
        /// be seen from both sides under back-face culling.
        /// </summary>
        public void Build()
        {
            verts = new Vector3[(Steps + 1) * 2];
            cols = new Color[verts.Length]; uvs = new Vector2[verts.Length];
            var ix = new int[Steps * 12];
            for (int i = 0; i < Steps; i++)
            {
                int v = i * 2, o = i * 12;
                ix[o] = v; ix[o + 1] = v + 1; ix[o + 2] = v + 2; ix[o + 3] = v + 2; ix[o + 4] = v + 1; ix[o + 5] = v + 3;
                ix[o + 6] = v; ix[o + 7] = v + 2; ix[o + 8] = v + 1; ix[o + 9] = v + 2; ix[o + 10] = v + 3; ix[o + 11] = v + 1;
            }
            // Vertex data is filled before triangles are assigned, because triangle indices must
            // refer to existing vertices.
            Shape();
            mesh.vertices = verts; mesh.colors = cols; mesh.uv = uvs; mesh.triangles = ix;
            // Fixed bounds with 400 units of padding cover the radial wobble (up to 98) and lift
            // (up to 30), which keeps the animated ribbon from being culled.
            mesh.bounds = new Bounds(middle + Vector3.up * (bottom + height * 0.5f), Vector3.one * (radius * 2f + 400f));
        }

        private void Shape()
        {
            float tt = t + phase;
            // редкие вспышки поверх медленного дыхания яркости
            float flare = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(tt * 0.11f)), 12f);
            // Overall brightness ranges from 0.5 to 1.6.
            float intens = 0.75f + 0.25f * Mathf.Sin(tt * 0.23f) + 0.6f * flare;
            for (int i = 0; i <= Steps; i++)
            {
                float p = (float)i / Steps;
                // The ribbon spans 2.4 radians (about 137°), not a closed ring.
                float a = start + p * 2.4f;
                // волны по радиусу, не ровная окружность
                float wob = Mathf.Sin(p * 9f + tt * 0.07f) * 70f + Mathf.Sin(p * 23f - tt * 0.15f) * 22f + Mathf.Sin(p * 57f + tt * 0.31f) * 6f;
                float r = radius + wob;
                float lift = Mathf.Sin(p * 5f + tt * 0.05f) * 30f;
                var bot = middle + new Vector3(Mathf.Cos(a) * r, bottom + lift, Mathf.Sin(a) * r);
                var rad = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                verts[i * 2] = bot;
                // The top edge is raised by height and pushed outward by a quarter of height.
                verts[i * 2 + 1] = bot + Vector3.up * height + rad * (height * 0.25f); // верх ленты отклонён наружу
                // яркость гаснет к концам ленты, посередине переливается
                float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p / 0.12f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p - 0.88f) / 0.12f)));
                // The product of two sines keeps shimmer between 0.1 and 1.0.
                float shimmer = 0.55f + 0.45f * Mathf.Sin(p * 13f - tt * 0.4f) * Mathf.Sin(p * 4f + tt * 0.13f);
                // Brightness goes into RGB, while alpha stays at 1.
                var col = Color.white * (fade * intens * shimmer); col.a = 1f;
                cols[i * 2] = col; cols[i * 2 + 1] = col;
                // текстура медленно бежит вдоль ленты
                float u = uShift + p * 1.6f + tt * 0.004f;
                uvs[i * 2] = new Vector2(u, 0f); uvs[i * 2 + 1] = new Vector2(u, 1f);
            }
        }

        /// <summary>
        /// Only vertices, colors and UVs change each frame; the triangle list from Build is kept.
        /// </summary>
        private void Update()
        {
            if (!mesh) return;
            t += Time.deltaTime;
            Shape(); mesh.vertices = verts; mesh.colors = cols; mesh.uv = uvs;
        }
    }
}
