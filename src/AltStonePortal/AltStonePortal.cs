/*
 * Replaces the stone portal's build recipe with Stone 30, GreydwarfEye 10 and Wishbone 1 at the
 * stonecutter, and recolours stone portals and their connection effects. Awake installs every
 * Harmony patch in the assembly. When ZNetScene wakes, Configure resolves the prefabs, caches the
 * requirements and station, and writes them onto the portal prefab; PieceReady then copies that
 * cache onto each portal_stone Piece as it wakes, and SceneClosed clears it. A TeleportWorld patch
 * attaches PortalRecolor to stone portals, and an EffectList patch tints spawned connection
 * effects through the same tint code.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace AltStonePortal
{
    [BepInPlugin(PluginId, "Alt Stone Portal", "0.1.6")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id.
        /// </summary>
        public const string PluginId = "local.altstoneportal";
        /// <summary>
        /// Static handle that lets the static patch classes reach the cached recipe and the logger;
        /// each patch checks it for null.
        /// </summary>
        private static Plugin instance;
        private const string StationPrefab = "piece_stonecutter";
        /// <summary>
        /// Cached recipe shared by every portal piece; while it is null, PieceReady leaves pieces
        /// alone.
        /// </summary>
        private Piece.Requirement[] requirements;
        private CraftingStation craftingStation;

        private void Awake()
        {
            // Set before PatchAll so the handle is already in place when any patch first fires.
            instance = this;
            new Harmony(PluginId).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Alt Stone Portal loaded; waiting for world prefabs.");
        }

        private void Configure(ZNetScene scene)
        {
            // Clearing the cache first means a failed lookup below leaves nothing applied, rather
            // than a recipe from an earlier scene.
            requirements = null;
            craftingStation = null;

            try
            {
                GameObject portal = scene.GetPrefab("portal_stone");
                Piece piece = portal == null ? null : portal.GetComponent<Piece>();
                if (piece == null)
                    throw new InvalidOperationException("portal_stone Piece was not found.");

                GameObject stationObject = scene.GetPrefab(StationPrefab);
                CraftingStation station = stationObject == null ? null : stationObject.GetComponent<CraftingStation>();
                if (station == null)
                    throw new InvalidOperationException("Unknown crafting station: " + StationPrefab);
                // Resource throws on an unknown item, so one missing ingredient aborts the whole
                // recipe before anything is cached.
                Piece.Requirement[] recipe =
                {
                    Resource(scene, "Stone", 30),
                    Resource(scene, "GreydwarfEye", 10),
                    Resource(scene, "Wishbone", 1)
                };

                // The cache is filled only after every lookup has succeeded, so the requirements
                // and the station are always set as a pair.
                requirements = recipe;
                craftingStation = station;
                Apply(piece);
                Logger.LogInfo("Applied portal_stone recipe: Stone:30,GreydwarfEye:10,Wishbone:1; station: " + StationPrefab);
            }
            catch (Exception exception)
            {
                // Only the exception message is logged; the portal keeps whatever recipe it had.
                Logger.LogError("Stone Portal recipe was not applied. " + exception.Message);
            }
        }

        /// <summary>
        /// Builds one requirement with a fixed amount and no per-level increase; for example
        /// ("Stone", 30) gives 30 of the Stone ItemDrop.
        /// </summary>
        private static Piece.Requirement Resource(ZNetScene scene, string id, int amount)
        {
            GameObject item = scene.GetPrefab(id);
            ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
            if (drop == null)
                throw new InvalidOperationException("Unknown item prefab: " + id);
            Piece.Requirement requirement = new Piece.Requirement();
            requirement.m_resItem = drop;
            requirement.m_amount = amount;
            requirement.m_amountPerLevel = 0;
            requirement.m_recover = true;
            return requirement;
        }

        private void Apply(Piece piece)
        {
            // Assigns the same array instance to every piece, so changing one element changes the
            // recipe for all portals.
            piece.m_resources = requirements;
            piece.m_craftingStation = craftingStation;
        }

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static class PortalReady
        {
            [HarmonyPostfix]
            private static void Postfix(TeleportWorld __instance)
            {
                string name = __instance.gameObject.name;
                // Matches the prefab itself and Unity's "(Clone)" name for spawned copies.
                if (name != "portal_stone" && name != "portal_stone(Clone)")
                    return;

                // The check keeps a second recolour component off an object that already has one.
                if (__instance.GetComponent<PortalRecolor>() == null)
                    __instance.gameObject.AddComponent<PortalRecolor>();
            }
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        private static class ConnectionEffectReady
        {
            [HarmonyPostfix]
            private static void Postfix(GameObject[] __result)
            {
                // Skips a null result, then skips null entries and every effect except the stone
                // portal's connected effect.
                if (__result == null)
                    return;
                foreach (GameObject effect in __result)
                {
                    if (effect == null || effect.name != "fx_portal_stone_connected(Clone)")
                        continue;
                    // Each effect is wrapped separately so one failure neither stops the rest nor
                    // escapes into the game's Create call.
                    try
                    {
                        PortalRecolor.TintEffects(effect);
                    }
                    catch (Exception exception)
                    {
                        if (instance != null)
                            instance.Logger.LogError("Connection recolor failed: " + exception);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneReady
        {
            /// <summary>
            /// Last priority places this after other postfixes on ZNetScene.Awake, so their work is
            /// done before the prefab lookups.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                if (instance != null)
                    instance.Configure(__instance);
            }
        }

        [HarmonyPatch(typeof(Piece), "Awake")]
        private static class PieceReady
        {
            /// <summary>
            /// Runs before Piece.Awake, so Awake already sees the replaced resources and station.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Piece __instance)
            {
                if (instance == null || instance.requirements == null)
                    return;

                string name = __instance.gameObject.name;
                if (name == "portal_stone" || name == "portal_stone(Clone)")
                    instance.Apply(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneClosed
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (instance == null)
                    return;
                // Dropping the cache keeps pieces created after the scene is gone from receiving
                // references from it.
                instance.requirements = null;
                instance.craftingStation = null;
            }
        }
    }

    public sealed class PortalRecolor : MonoBehaviour
    {
        /// <summary>
        /// Target colour; Tint scales it by a colour's brightest channel, and lights get it
        /// unscaled.
        /// </summary>
        private static readonly Color Hue = new Color(0.07352942f, 1f, 0.73164296f, 1f);
        /// <summary>
        /// Created in Start and destroyed in OnDestroy; the renderer's original shared material is
        /// never destroyed here.
        /// </summary>
        private Material ownedMaterial;
        private Texture2D ownedMask;

        private void Start()
        {
            // Skipped without a graphics device, because MakeMask needs Blit and ReadPixels.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return;
            try
            {
                TeleportWorld world = GetComponent<TeleportWorld>();
                world.m_colorTargetfound = Tint(world.m_colorTargetfound);
                world.m_colorUnconnected = Tint(world.m_colorUnconnected);

                Transform connected = transform.Find("_target_found_red");
                if (connected != null)
                    TintEffects(connected.gameObject);

                Renderer renderer = world.m_model;
                if (renderer == null)
                    throw new InvalidOperationException("Missing portal model.");

                // The original shared material stays untouched for other portals; this renderer
                // alone gets a copy with the grey mask.
                Material original = renderer.sharedMaterial;
                if (original == null || !original.HasProperty("_EmissiveTex"))
                    throw new InvalidOperationException("Missing portal emission material.");

                Texture emission = original.GetTexture("_EmissiveTex");
                if (emission == null)
                    throw new InvalidOperationException("Missing portal emission texture.");

                ownedMask = MakeMask(emission);
                ownedMaterial = new Material(original);
                ownedMaterial.name = "AltStonePortal_Wishbone_Test";
                ownedMaterial.SetTexture("_EmissiveTex", ownedMask);
                ownedMaterial.SetColor("_EmissionColor", Tint(original.GetColor("_EmissionColor")));
                renderer.sharedMaterial = ownedMaterial;
                Debug.Log("AltStonePortal: Applied wishbone recolor to stone portal.");
            }
            catch (Exception exception)
            {
                Debug.LogError("AltStonePortal recolor failed: " + exception);
            }
        }

        /// <summary>
        /// Keeps brightness and alpha but swaps in the Hue hue: (0.4, 0.1, 0, 1) has intensity 0.4
        /// and becomes about (0.029, 0.4, 0.293, 1).
        /// </summary>
        private static Color Tint(Color color)
        {
            float intensity = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            return new Color(Hue.r * intensity, Hue.g * intensity, Hue.b * intensity, color.a);
        }

        private static Gradient TintGradient(Gradient original)
        {
            if (original == null)
                return null;

            // Unity returns a copy of the keys, so a new Gradient is built with the tinted colours
            // and the original alpha keys and mode.
            GradientColorKey[] keys = original.colorKeys;
            for (int index = 0; index < keys.Length; index++)
                keys[index].color = Tint(keys[index].color);

            Gradient gradient = new Gradient();
            gradient.SetKeys(keys, original.alphaKeys);
            gradient.mode = original.mode;
            return gradient;
        }

        /// <summary>
        /// The struct is tinted as a local copy and returned; the default branch covers the
        /// remaining modes, which read the single gradient field.
        /// </summary>
        private static ParticleSystem.MinMaxGradient TintGradient(ParticleSystem.MinMaxGradient original)
        {
            switch (original.mode)
            {
                case ParticleSystemGradientMode.Color:
                    original.color = Tint(original.color);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    original.colorMin = Tint(original.colorMin);
                    original.colorMax = Tint(original.colorMax);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    original.gradientMin = TintGradient(original.gradientMin);
                    original.gradientMax = TintGradient(original.gradientMax);
                    break;
                default:
                    original.gradient = TintGradient(original.gradient);
                    break;
            }
            return original;
        }

        public static void TintEffects(GameObject root)
        {
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
                light.color = Hue;

            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle systems named Black_suck keep their colours.
                if (particles.name == "Black_suck")
                    continue;

                ParticleSystem.MainModule main = particles.main;
                ParticleSystem.CustomDataModule customData = particles.customData;
                // When either custom data stream carries colour, those streams are tinted and the
                // start colour and live particle colours are left as they are.
                bool customGradients = customData.enabled &&
                    (customData.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color ||
                        customData.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color);

                if (customGradients)
                {
                    foreach (ParticleSystemCustomData stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                    {
                        if (customData.GetMode(stream) == ParticleSystemCustomDataMode.Color)
                            customData.SetColor(stream, TintGradient(customData.GetColor(stream)));
                    }
                }

                if (!customGradients)
                    main.startColor = TintGradient(main.startColor);


                ParticleSystem.TrailModule trails = particles.trails;
                if (trails.enabled)
                    trails.colorOverTrail = TintGradient(trails.colorOverTrail);

                // Live particles are read back and rewritten so that particles already emitted
                // change at once; in the custom data case they are written back unchanged.
                ParticleSystem.Particle[] current = new ParticleSystem.Particle[particles.particleCount];
                int count = particles.GetParticles(current);
                if (!customGradients)
                {
                    for (int index = 0; index < count; index++)
                        current[index].startColor = Tint(current[index].startColor);
                }
                particles.SetParticles(current, count);
            }
        }

        /// <summary>
        /// Copies the texture through a linear render target to the CPU, then turns each pixel grey
        /// using its brightest channel, so the material's tinted emission colour supplies the hue.
        /// For example, (0.2, 0.6, 0.1, 1) becomes (0.6, 0.6, 0.6, 1).
        /// </summary>
        private static Texture2D MakeMask(Texture source)
        {
            RenderTexture previous = RenderTexture.active;
            bool previousSRGB = GL.sRGBWrite;
            RenderTexture temp = null;
            Texture2D mask = null;
            try
            {
                temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                // With sRGB writes off and a linear target, the blit stores the texel values
                // without a colour-space conversion.
                GL.sRGBWrite = false;
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                mask = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, true);
                mask.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                Color[] pixels = mask.GetPixels();

                for (int index = 0; index < pixels.Length; index++)
                {
                    Color color = pixels[index];
                    float value = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                    pixels[index] = new Color(value, value, value, color.a);
                }
                mask.SetPixels(pixels);
                mask.name = "AltStonePortal_EmissionMask";
                mask.wrapMode = source.wrapMode;
                mask.filterMode = source.filterMode;
                // Uploads the pixels with mipmaps and marks the texture no longer readable, which
                // frees its CPU copy.
                mask.Apply(true, true);
                return mask;
            }
            catch
            {
                // Destroys a partly built mask and rethrows; Start catches the exception and logs
                // it.
                if (mask != null)
                    UnityEngine.Object.Destroy(mask);
                throw;
            }
            finally
            {
                // Restores the caller's active render target and sRGB state and releases the
                // temporary target, on both success and failure.
                RenderTexture.active = previous;
                GL.sRGBWrite = previousSRGB;
                if (temp != null)
                    RenderTexture.ReleaseTemporary(temp);
            }
        }

        /// <summary>
        /// Frees only the material and mask this component created.
        /// </summary>
        private void OnDestroy()
        {
            if (ownedMaterial != null) Destroy(ownedMaterial);
            if (ownedMask != null) Destroy(ownedMask);
        }
    }
}
