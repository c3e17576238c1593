/*
 * Sets up the mod. Awake binds every config entry into static fields, moves an old default rarity
 * once, and loads the model and textures from an asset bundle beside the plugin file. Only if the
 * prefab and atlas both load does it start the sound loading and atlas warm-up coroutines and
 * apply the Harmony patches. Other classes read these statics, so they stay null if loading stops
 * early. Update ticks the blackout every frame and keeps the textures in use, and ApplyGameLook
 * rebuilds her renderers' materials on a game shader it finds by name and caches in GameShader.
 */
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Sedimented
{
    /// <summary>
    /// BepInEx uses these constants as the plugin's identity, and the hard dependency keeps the
    /// plugin from loading at all unless that dependency is present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string serves as the Harmony instance id when patching in Awake.
        /// </summary>
        public const string Guid = "galletia.thesedimented";
        public const string Name = "TheSedimented";
        public const string Version = "1.0.5";
        public const float BodyHeight = 2.4f;

        /// <summary>
        /// Set in Awake and read from other classes; all of these stay null until Awake has run.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// ModelPrefab and Atlas are required, and Awake stops if either is missing; NormalMap and
        /// SheenMask may stay null, and every use of them checks for that first.
        /// </summary>
        internal static GameObject ModelPrefab;
        internal static Texture2D Atlas;
        internal static Texture2D NormalMap;
        internal static Texture2D SheenMask;
        internal static ConfigEntry<float> GoldSheen;
        /// <summary>
        /// Found lazily on the first ApplyGameLook call. While it is null, each call searches all
        /// loaded shaders again.
        /// </summary>
        internal static Shader GameShader;

        // --- config ---
        internal static ConfigEntry<int>   Health;
        /// <summary>
        /// Bound under the key "Tier", so the field name does not match the name in the config
        /// file.
        /// </summary>
        internal static ConfigEntry<int>   Difficulty;
        internal static ConfigEntry<float> Rarity;
        internal static ConfigEntry<bool>  AlwaysSpawn;
        internal static ConfigEntry<float> WalkSpeed;
        internal static ConfigEntry<float> ChaseSpeed;
        internal static ConfigEntry<int>   TouchDamage;
        internal static ConfigEntry<bool>  TeleportToPlayers;
        internal static ConfigEntry<float> TeleportAfter;

        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> ShhMin;
        internal static ConfigEntry<float> ShhMax;
        internal static ConfigEntry<float> ShhGrace;
        internal static ConfigEntry<float> BlackoutMin;
        internal static ConfigEntry<float> BlackoutMax;
        internal static ConfigEntry<float> MoveThreshold;
        internal static ConfigEntry<bool>  InstantKill;
        internal static ConfigEntry<int>   CaughtDamage;
        internal static ConfigEntry<float> DetectedDelay;
        internal static ConfigEntry<float> SettleSeconds;
        internal static ConfigEntry<bool>  FreezeOthers;
        internal static ConfigEntry<float> LightRadiusFactor;
        internal static ConfigEntry<float> ShadeStrength;
        internal static ConfigEntry<float> MusicVolume;
        internal static ConfigEntry<float> VoiceVolume;

        /// <summary>
        /// Config is bound before any asset loading, so the entries exist even when a later early
        /// return leaves the assets unloaded and the game unpatched.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Bind returns the value saved in the config file if there is one. The
            // AcceptableValueRange clamps values outside 50 to 5000.
            Health = Config.Bind("Spawning", "Health", 400, new ConfigDescription(
                "Damage it takes to kill her.",
                new AcceptableValueRange<int>(50, 5000)));
            Difficulty = Config.Bind("Spawning", "Tier", 2, new ConfigDescription(
                "Which enemy tier she spawns in (1 weakest, 3 strongest).",
                new AcceptableValueRange<int>(1, 3)));
            Rarity = Config.Bind("Spawning", "SpawnRarity", 100f, new ConfigDescription(
                "How often she is picked in her tier. Each level every enemy in the "
                + "tier rolls a number up to its rarity and the highest roll wins, so "
                + "this isn't a percentage: 80 already makes her rare and 60 almost "
                + "never spawns. Vanilla enemies use 100.",
                new AcceptableValueRange<float>(1f, 100f)));
            // Earlier releases defaulted to 80.
            var raised = Config.Bind("Spawning", "RarityRaised", false,
                "Set by the mod once it has moved the old default rarity (80) up to "
                + "100. Leave it alone.");
            // The persisted flag makes this run once per config file. Only a rarity of exactly 80
            // is raised, so 80 becomes 100 while a chosen 75 stays 75. The flag is set either way,
            // so a later change back to 80 is kept.
            if (!raised.Value)
            {
                if (Rarity.Value == 80f)
                {
                    Rarity.Value = 100f;
                }

                raised.Value = true;
            }

            AlwaysSpawn = Config.Bind("Spawning", "AlwaysSpawn", false,
                "Every level has a Sedimented (for testing).");
            WalkSpeed = Config.Bind("Movement", "RoamSpeed", 1.4f,
                "Roaming speed.");
            ChaseSpeed = Config.Bind("Movement", "HuntSpeed2", 2.0f,
                "Hunting speed. About a walking pace: you have to sprint to get away "
                + "from her, and the stop-still rounds are the real threat.");
            TouchDamage = Config.Bind("Movement", "TouchDamage", 35,
                "Damage when she reaches you during green light "
                + "(0 = she only kills during blackouts).");
            GoldSheen = Config.Bind("Look", "GoldSheen", 0.6f,
                "How much the gold patches catch the light (0 = matte like the rest, "
                + "1 = full sheen). Not a glow: nothing shows in the dark.");
            TeleportToPlayers = Config.Bind("Movement", "TeleportToPlayers", true,
                "Like Limbus: when nobody has been near her for a while she appears "
                + "near a player, out of their sight.");
            TeleportAfter = Config.Bind("Movement", "TeleportAfterSeconds", 45f,
                "How long she must be alone before she teleports.");

            // Lights go out within Range times LightRadiusFactor, so the defaults give 15 × 1.2 =
            // 18 metres.
            Range = Config.Bind("Game", "Range", 15f,
                "Metres. If you can hear her music you are in range "
                + "(about one and a half rooms).");
            ShhGrace = Config.Bind("Game", "GraceSeconds", 4f,
                "Someone must have been in range this long before she can start a round.");
            ShhMin = Config.Bind("Game", "ShhGapMin", 4f,
                "Shortest time between the end of one round and the next shh (seconds).");
            ShhMax = Config.Bind("Game", "ShhGapMax2", 15f,
                "Longest time between rounds (seconds).");

            BlackoutMin = Config.Bind("Game", "BlackoutMin", 4f,
                "Shortest blackout (seconds).");
            BlackoutMax = Config.Bind("Game", "BlackoutMax", 6.5f,
                "Longest blackout (seconds).");
            MoveThreshold = Config.Bind("Game", "MoveThreshold", 0.12f,
                "(unused since movement is read from your input, not your position)");
            InstantKill = Config.Bind("Game", "InstantKill", true,
                "Moving during the blackout kills outright.");
            CaughtDamage = Config.Bind("Game", "CaughtDamage", 100,
                "Damage instead, when InstantKill is off.");
            FreezeOthers = Config.Bind("Game", "FreezeOtherEnemies", true,
                "The blackout also freezes every other enemy within her range, so "
                + "standing still is genuinely safe.");
            SettleSeconds = Config.Bind("Game", "SettleSeconds", 0.4f,
                "Seconds after the lights go out during which moving is still allowed.");
            DetectedDelay = Config.Bind("Game", "SpottedToDeath", 0.7f,
                "Seconds between being spotted and the death.");

            LightRadiusFactor = Config.Bind("Blackout", "LightRadiusFactor", 1.2f,
                "Lights within Range x this go out.");
            ShadeStrength = Config.Bind("Blackout", "ShadeStrength", 0.92f,
                "How dark the screen gets (0-1).");

            MusicVolume = Config.Bind("Audio", "MusicVolume", 0.8f,
                "Her theme while she hunts.");
            VoiceVolume = Config.Bind("Audio", "VoiceVolume", 1.0f,
                "The shh / detected / lights sounds.");

            // Info.Location is the plugin's own file, so the bundle named "sedimented" must sit in
            // the same folder.
            string dir = Path.GetDirectoryName(Info.Location);
            string bundlePath = Path.Combine(dir, "sedimented");
            // Returning here skips the Harmony patches, so nothing is registered and ModelPrefab
            // stays null.
            if (!File.Exists(bundlePath))
            {
                Log.LogError("asset bundle not found: " + bundlePath);
                return;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                Log.LogError("failed to load asset bundle " + bundlePath);
                return;
            }
            ModelPrefab = bundle.LoadAsset<GameObject>("Assets/Sedimented/Sedimented.prefab");
            Atlas = bundle.LoadAsset<Texture2D>("Assets/Sedimented/sedimented_atlas.png");
            NormalMap = bundle.LoadAsset<Texture2D>("Assets/Sedimented/sedimented_normal.png");
            SheenMask = bundle.LoadAsset<Texture2D>("Assets/Sedimented/sedimented_mask.png");
            // Only the prefab and atlas are required. Listing the bundle's asset names shows which
            // path did not match.
            if (ModelPrefab == null || Atlas == null)
            {
                Log.LogError("prefab or atlas missing from bundle; assets: "
                             + string.Join(", ", bundle.GetAllAssetNames()));
                return;
            }

            // The coroutine runs on this plugin's object, so sound loading carries on over later
            // frames while Awake finishes.
            StartCoroutine(Sounds.LoadAll(dir));
            // Render the atlas early so its first real use doesn't cause a
            // hitch mid-run.
            StartCoroutine(WarmAtlas());
            // Applies only the patch attributes declared in the Patches class.
            new Harmony(Guid).PatchAll(typeof(Patches));
            Log.LogInfo(Name + " " + Version
                        + " loaded; she is registered when the enemy director wakes up.");
        }

        /// <summary>
        /// Blits the atlas into a small temporary target once a frame for 300 frames, then releases
        /// it. The truthiness check skips frames where the atlas is missing or destroyed.
        /// </summary>
        private IEnumerator WarmAtlas()
        {
            var rt = RenderTexture.GetTemporary(64, 64, 0);
            for (int i = 0; i < 300; i++)
            {
                if (Atlas) Graphics.Blit(Atlas, rt);
                yield return null;
            }
            RenderTexture.ReleaseTemporary(rt);
        }

        // Keep rendering her textures every frame, so they are still warm
        // whenever she first appears.
        private RenderTexture warmRt;

        /// <summary>
        /// Blackout.Tick runs every frame, even when the assets failed to load. The texture blits
        /// run only with an atlas loaded.
        /// </summary>
        private void Update()
        {
            Blackout.Tick();
            if (Atlas)
            {
                // Created once, on first need, and kept for the plugin's lifetime; all three
                // textures overwrite the same 64×64 target, and its contents are never read.
                if (!warmRt) warmRt = new RenderTexture(64, 64, 0);
                Graphics.Blit(Atlas, warmRt);
                if (NormalMap) Graphics.Blit(NormalMap, warmRt);
                if (SheenMask) Graphics.Blit(SheenMask, warmRt);
            }
        }

        // Gives her the game's own fresnel enemy shader, with the atlas as the
        // base texture, so she is lit like the other enemies.
        internal static void ApplyGameLook(GameObject go)
        {
            // The shader chosen is the first one whose name contains both "Fresnel" and "Opaque",
            // in any letter case. FindObjectsOfTypeAll also returns loaded assets that no scene
            // uses.
            if (GameShader == null)
            {
                foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    if (s.name.IndexOf("Fresnel", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && s.name.IndexOf("Opaque", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        GameShader = s;
                        break;
                    }
                }

                // Returns before any renderer is touched, so the bundle's own materials stay in
                // place.
                if (GameShader == null)
                {
                    Log.LogWarning("game shader not found; keeping the bundled material");
                    return;
                }

                // Logs every property name of the shader found, which shows the names the checks
                // below depend on.
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < GameShader.GetPropertyCount(); i++)
                {
                    sb.Append(GameShader.GetPropertyName(i)).Append(' ');
                }
                Log.LogInfo("using shader \"" + GameShader.name + "\": " + sb);
            }

            // The true argument includes inactive children. Each renderer gets its own new
            // Material, so the settings below never touch other objects.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mat = new Material(GameShader) { name = "Sedimented (game)" };

                // Only the first of these names the shader has gets the atlas; the break stops
                // after that one.
                foreach (string texProp in new[] { "_BaseTexture", "_BaseMap", "_MainTex" })
                {
                    if (mat.HasProperty(texProp))
                    {
                        mat.SetTexture(texProp, Atlas);
                        break;
                    }
                }
                if (mat.HasProperty("_BaseColor"))
                {
                    mat.SetColor("_BaseColor", Color.white);
                }

                // No glow of her own: black emission over a white emission texture.
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", Color.black);
                }
                if (mat.HasProperty("_EmissionTexture"))
                {
                    mat.SetTexture("_EmissionTexture", Texture2D.whiteTexture);
                }
                // The sheen mask picks out the gold patches; GoldSheen scales how
                // smooth and metallic they get (0 = matte like the rest).
                float gold = GoldSheen != null ? Mathf.Clamp01(GoldSheen.Value) : 0f;
                // The gold sheen applies only with a loaded mask, gold above 0 and a smoothness
                // texture slot. GoldSheen is clamped to 0–1, so the default 0.6 gives smoothness
                // 0.25 + 0.55 × 0.6 = 0.58 and metallic 0.36, and 1 gives 0.8 and 0.6.
                if (SheenMask && gold > 0f && mat.HasProperty("_SmoothnessTexture"))
                {
                    mat.SetTexture("_SmoothnessTexture", SheenMask);
                    if (mat.HasProperty("_MetallicTexture"))
                    {
                        mat.SetTexture("_MetallicTexture", SheenMask);
                    }
                    if (mat.HasProperty("_Smoothness"))
                    {
                        mat.SetFloat("_Smoothness", 0.25f + 0.55f * gold);
                    }
                    if (mat.HasProperty("_Metallic"))
                    {
                        mat.SetFloat("_Metallic", 0.6f * gold);
                    }
                }
                else
                {
                    // Same baseline as gold 0 would give: smoothness 0.25, not metallic.
                    if (mat.HasProperty("_Metallic"))
                    {
                        mat.SetFloat("_Metallic", 0f);
                    }
                    if (mat.HasProperty("_Smoothness"))
                    {
                        mat.SetFloat("_Smoothness", 0.25f);
                    }
                }

                // With a normal map its strength is set to 1; without one the strength is 0, so
                // the shader applies no normal detail.
                if (NormalMap && mat.HasProperty("_NormalTexture"))
                {
                    mat.SetTexture("_NormalTexture", NormalMap);
                    if (mat.HasProperty("_NormalStrength"))
                    {
                        mat.SetFloat("_NormalStrength", 1f);
                    }
                }
                else if (mat.HasProperty("_NormalStrength"))
                {
                    mat.SetFloat("_NormalStrength", 0f);
                }
                // Resets tiling and offset so the atlas maps one-to-one onto the mesh UVs.
                if (mat.HasProperty("_TilingX")) mat.SetFloat("_TilingX", 1f);
                if (mat.HasProperty("_TilingY")) mat.SetFloat("_TilingY", 1f);
                if (mat.HasProperty("_OffsetX")) mat.SetFloat("_OffsetX", 0f);
                if (mat.HasProperty("_OffsetY")) mat.SetFloat("_OffsetY", 0f);

                r.sharedMaterial = mat;
                // The log line reports the atlas size, or "NULL" if there is none, and the
                // shader's fresnel colour where the shader has that property.
                Log.LogInfo("material set: texture " + (Atlas != null ? Atlas.name + " " + Atlas.width + "x" + Atlas.height : "NULL")
                            + ", fresnel colour " + (mat.HasProperty("_FresnelColor")
                                ? mat.GetColor("_FresnelColor").ToString() : "n/a"));
            }
        }
    }
}
