/*
 * Builds a playable survivor by cloning the Seeker's body, master and character-select display
 * prefabs, removing their expansion requirement components and recoloring their models blue.
 * Register drives the whole process. It adds language tokens, clones the prefabs, points the
 * master at the new body, prepares both the body and display models, fills a new SurvivorDef, and
 * hands body, master and survivor to R2API content registration. PrepareModel decorates each model
 * with cosmetic attachments: a face orb taken from the Void Fiend display, a lotus, a bone crown,
 * a soul core and a three-petal halo. It then replaces the model's skin list with one generated
 * blue skin. Materials and textures are recolored through static caches keyed by source instance
 * ID, so the body and display passes reuse the same copies.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    /// <summary>
    /// All state here is static. The caches, the remap texture and the prefab properties persist
    /// for the process, so a second Register call would clone and register again under the same
    /// names.
    /// </summary>
    internal static class ResonatorPrototypeModule
    {
        /// <summary>
        /// Used both as the CharacterBody color and as the SurvivorDef primary color.
        /// </summary>
        private static readonly Color ResonatorBlue = new Color(0.18f, 0.66f, 1f, 1f);
        /// <summary>
        /// Keys are the source material's GetInstanceID. Each lookup also tests the cached copy
        /// with Unity's bool conversion, so a destroyed copy is rebuilt instead of returned.
        /// </summary>
        private static readonly Dictionary<int, Material> BlueMaterialCache = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Material> FaceOrbMaterialCache = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Material> LotusMaterialCache = new Dictionary<int, Material>();
        /// <summary>
        /// Keyed by the source remap texture's instance ID. A failed tint is not stored, so the
        /// next call retries it.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> FaceOrbRemapCache = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Each token gets an English default and a zh-CN string in RegisterLanguageTokens. The
        /// body name token doubles as the survivor display name.
        /// </summary>
        private const string BodyNameToken = "RESONATOR_BODY_NAME";
        private const string BodySubtitleToken = "RESONATOR_BODY_SUBTITLE";
        private const string SurvivorDescriptionToken = "RESONATOR_DESCRIPTION";
        private const string SurvivorOutroToken = "RESONATOR_OUTRO_FLAVOR";
        private const string SurvivorFailureToken = "RESONATOR_MAIN_ENDING_ESCAPE_FAILURE_FLAVOR";
        private const string DefaultSkinNameToken = "RESONATOR_SKIN_DEFAULT_NAME";
        /// <summary>
        /// Manifest resource name handed to Plugin.LoadEmbeddedSprite for the portrait.
        /// </summary>
        private const string PortraitResourceName = "HurricaneDifficulty.Assets.Survivors.resonator_portrait.png";

        /// <summary>
        /// Addressable keys for the source assets. LoadAsset throws when any of them fails to load,
        /// which sends Register straight to its catch block.
        /// </summary>
        private const string SeekerBodyAddress = "RoR2/DLC2/Seeker/SeekerBody.prefab";
        private const string SeekerMasterAddress = "RoR2/DLC2/Seeker/SeekerMonsterMaster.prefab";
        private const string SeekerDisplayAddress = "RoR2/DLC2/Seeker/SeekerDisplay.prefab";
        private const string SeekerDefaultSkinAddress = "RoR2/DLC2/Seeker/skinSeekerDefault.asset";
        private const string SeekerLotusAddress = "RoR2/DLC2/Seeker/mdlSeekerLotus_prefab.prefab";
        private const string SeekerAnimatorAddress = "RoR2/DLC2/Seeker/animSeeker.controller";
        private const string VoidSurvivorDisplayAddress = "RoR2/DLC1/VoidSurvivor/VoidSurvivorDisplay.prefab";
        private const string BoneCrownDisplayAddress = "RoR2/Base/GoldOnHit/DisplayBoneCrown.prefab";
        private const string LunarWispCoreAddress = "RoR2/Base/moon/LunarWispCore.prefab";

        /// <summary>
        /// These are assigned one by one inside Register's try block. If a later step throws, the
        /// earlier ones stay set, for example BodyPrefab while SurvivorDef is still null.
        /// </summary>
        internal static GameObject BodyPrefab { get; private set; }
        internal static GameObject MasterPrefab { get; private set; }
        internal static SurvivorDef SurvivorDef { get; private set; }
        /// <summary>
        /// Can be null when the Seeker controller has no clip with the expected name, so readers
        /// must test it before use.
        /// </summary>
        internal static AnimationClip StandingIdleClip { get; private set; }

        /// <summary>
        /// The steps run in a fixed order. Prefabs are cloned before they are edited, and both
        /// models are prepared before registration, so the registered prefabs already carry the
        /// blue skins. Any exception is caught and logged, and nothing is rethrown.
        /// </summary>
        internal static void Register(ManualLogSource logger)
        {
            // Runs outside the try block, so the text exists even when asset loading or cloning
            // fails.
            RegisterLanguageTokens();

            try
            {
                var sourceBody = LoadAsset<GameObject>(SeekerBodyAddress);
                var sourceMaster = LoadAsset<GameObject>(SeekerMasterAddress);
                var sourceDisplay = LoadAsset<GameObject>(SeekerDisplayAddress);
                var sourceSkin = LoadAsset<SkinDef>(SeekerDefaultSkinAddress);
                // The clip name match ignores case. A miss only produces a warning and leaves
                // StandingIdleClip null.
                StandingIdleClip = FindAnimationClip(LoadAsset<RuntimeAnimatorController>(SeekerAnimatorAddress), "SeekerArmature|Idle");
                if (!StandingIdleClip)
                    logger.LogWarning("Could not find SeekerArmature|Idle; the Resonator display will keep its source animation.");
                else
                    logger.LogDebug($"Using {StandingIdleClip.name} for the Resonator standing display pose.");

                // The final argument asks R2API to register the clone for networking. The display
                // clone passes false.
                BodyPrefab = PrefabAPI.InstantiateClone(sourceBody, "ResonatorBody", true);
                MasterPrefab = PrefabAPI.InstantiateClone(sourceMaster, "ResonatorMonsterMaster", true);
                var displayPrefab = PrefabAPI.InstantiateClone(sourceDisplay, "ResonatorDisplay", false);

                // Counts every ExpansionRequirementComponent on the three clones, inactive
                // children included. The sum is only used for the debug log.
                int removedRequirements = RemoveInheritedExpansionRequirements(BodyPrefab)
                    + RemoveInheritedExpansionRequirements(MasterPrefab)
                    + RemoveInheritedExpansionRequirements(displayPrefab);
                logger.LogDebug($"Removed {removedRequirements} inherited Seeker expansion requirements " + "from Resonator prefabs.");

                var body = BodyPrefab.GetComponent<CharacterBody>();
                // Thrown here so the catch block reports it; the master and survivor are never
                // built in that case.
                if (!body)
                    throw new InvalidOperationException("The cloned Seeker body has no CharacterBody component.");
                body.baseNameToken = BodyNameToken;
                body.subtitleNameToken = BodySubtitleToken;
                body.bodyColor = ResonatorBlue;
                // Index 0 is the only entry, because PrepareModel replaces the skin list with a
                // single blue skin.
                body.skinIndex = 0;
                BodyPrefab.AddComponent<ResonatorHappiestMaskController>();
                ResonatorSkillModule.Register(BodyPrefab, logger);
                // Only the sprite's texture is kept, because portraitIcon takes a Texture.
                var bodyPortrait = Plugin.LoadEmbeddedSprite(
                    PortraitResourceName,
                    "texResonatorBodyIcon",
                    new Color32(40, 54, 64, 255));
                body.portraitIcon = bodyPortrait.texture;

                // One generated icon sprite is shared by the body skin and the display skin.
                var whiteIcon = CreateSkinIcon();
                // Both calls share the source skin and the material caches, so the display pass
                // reuses the blue copies made for the body. Only the "Display" kind reuses an
                // existing lotus child.
                PrepareModel(BodyPrefab, sourceSkin, whiteIcon, "Body", logger);
                PrepareModel(displayPrefab, sourceSkin, whiteIcon, "Display", logger);

                var master = MasterPrefab.GetComponent<CharacterMaster>();
                if (!master)
                    throw new InvalidOperationException("The cloned Seeker master has no CharacterMaster component.");
                // Without this the cloned master would still spawn the original Seeker body.
                master.bodyPrefab = BodyPrefab;

                SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
                SurvivorDef.cachedName = "Resonator";
                SurvivorDef.bodyPrefab = BodyPrefab;
                SurvivorDef.displayPrefab = displayPrefab;
                SurvivorDef.displayNameToken = BodyNameToken;
                SurvivorDef.descriptionToken = SurvivorDescriptionToken;
                SurvivorDef.outroFlavorToken = SurvivorOutroToken;
                SurvivorDef.mainEndingEscapeFailureFlavorToken = SurvivorFailureToken;
                SurvivorDef.primaryColor = ResonatorBlue;
                // Sorts the survivor just after the Drifter when that survivor def is loaded. For
                // example, a Drifter at sort position 10 puts this survivor at 10.1; otherwise it
                // falls back to 1000.
                SurvivorDef.desiredSortPosition = DLC3Content.Survivors.Drifter
                    ? DLC3Content.Survivors.Drifter.desiredSortPosition + 0.1f
                    : 1000f;
                SurvivorDef.hidden = false;

                // All three additions are attempted before any result is checked, so the exception
                // message reports every flag at once.
                bool bodyAdded = ContentAddition.AddBody(BodyPrefab);
                bool masterAdded = ContentAddition.AddMaster(MasterPrefab);
                bool survivorAdded = ContentAddition.AddSurvivorDef(SurvivorDef);
                if (!bodyAdded || !masterAdded || !survivorAdded)
                    throw new InvalidOperationException(
                        $"Content registration failed (body={bodyAdded}, master={masterAdded}, survivor={survivorAdded}).");

                logger.LogInfo("Registered Resonator with its first custom primary and passive skills.");
            }
            catch (Exception e)
            {
                // Registration is abandoned but the game keeps loading. Properties assigned before
                // the failure keep their values.
                logger.LogError($"Could not register the Resonator visual prototype: {e}");
            }
        }

        /// <summary>
        /// Calls without a language argument set the default text, and the zh-CN calls add the
        /// Chinese strings for the same tokens.
        /// </summary>
        private static void RegisterLanguageTokens()
        {
            LanguageAPI.Add(BodyNameToken, "Resonator");
            LanguageAPI.Add(BodySubtitleToken, "Bearer of Departed Echoes");
            LanguageAPI.Add(SurvivorDescriptionToken,
                "The Resonator turns enemy souls into an army, spending Resonance to summon and sustain allies."
                + "<style=cSub>\n\n< ! > Fire Resonant Impact through your summons to heal them while attacking enemies."
                + "\n\n< ! > Save Resonance for Echo Soulbind. More Resonance means stronger hits and longer-lived ghosts."
                + "\n\n< ! > Soul Roam provides an escape, but running out of Resonance ends your flight."
                + "\n\n< ! > Place Soul Domain before enemies fall. Their echoes inherit your items and equipment.\n</style>");
            LanguageAPI.Add(SurvivorOutroToken, "...and so they left, followed by voices no one else could hear.");
            LanguageAPI.Add(SurvivorFailureToken, "...and so they vanished, one echo among countless others.");
            LanguageAPI.Add(DefaultSkinNameToken, "Soulbound");

            LanguageAPI.Add(BodyNameToken, "回响者", "zh-CN");
            LanguageAPI.Add(BodySubtitleToken, "亡者余音的载体", "zh-CN");
            LanguageAPI.Add(SurvivorDescriptionToken,
                "回响者役使敌人的灵魂作战，消耗共鸣召唤并维系自己的队伍。"
                + "<style=cSub>\n\n< ! >让谐振冲击穿过召唤物，在攻击敌人的同时治疗队伍。"
                + "\n\n< ! >为回响牵魂积攒共鸣，可以提高伤害并延长幽灵存续。"
                + "\n\n< ! >魂灵游能让你脱离险境，但共鸣耗尽就会结束飞行。"
                + "\n\n< ! >在敌群倒下前展开亡魂领域。召来的回响会继承你的物品和装备。\n</style>", "zh-CN");
            LanguageAPI.Add(SurvivorOutroToken, "……于是，回响者离开了，身后仍跟随着无人可闻的声音。", "zh-CN");
            LanguageAPI.Add(SurvivorFailureToken, "……于是，回响者消逝了，成为无数余音中的一道。", "zh-CN");
            LanguageAPI.Add(DefaultSkinNameToken, "缚魂", "zh-CN");
        }

        /// <summary>
        /// Searches inactive children too. DestroyImmediate removes the components at once, so the
        /// clones are already free of them when they are registered later in Register. Returns how
        /// many were removed.
        /// </summary>
        private static int RemoveInheritedExpansionRequirements(GameObject prefab)
        {
            ExpansionRequirementComponent[] requirements = prefab.GetComponentsInChildren<
                ExpansionRequirementComponent>(true);
            for (int i = 0; i < requirements.Length; i++)
                UnityEngine.Object.DestroyImmediate(requirements[i]);
            return requirements.Length;
        }

        /// <summary>
        /// Attachments are added before CreateBlueSkin runs, so their renderers are collected into
        /// the skin as well. Face orb and lotus materials already carry their suffixes and pass
        /// through GetBlueMaterial unchanged. The bone crown, soul core and halo petals keep their
        /// original materials until this step turns them into blue copies.
        /// </summary>
        private static void PrepareModel(GameObject ownerPrefab, SkinDef sourceSkin, Sprite skinIcon,
            string modelKind, ManualLogSource logger)
        {
            Transform modelRoot = FindModelRoot(ownerPrefab);
            CharacterModel characterModel = modelRoot.GetComponent<CharacterModel>();
            ModelSkinController skinController = modelRoot.GetComponent<ModelSkinController>();
            if (!characterModel || !skinController)
                throw new InvalidOperationException($"The Resonator {modelKind} model is missing its skin components.");

            // Ordinal, case-sensitive comparison: only the exact string "Display" selects the
            // existing-lotus path and the visual controller's display mode.
            bool addPermanentLotus = string.Equals(modelKind, "Display", StringComparison.Ordinal);
            AttachFaceOrb(modelRoot, characterModel);
            AttachPermanentLotus(modelRoot, addPermanentLotus);
            // The 1.05 multiplier applies only to a scale taken from the model's display rule.
            // Without a rule, the fallback scale of 0.75 is used as is.
            AttachPermanentItemDisplay(modelRoot, characterModel, RoR2Content.Items.GoldOnHit,
                "GoldOnHit", BoneCrownDisplayAddress, "Head", new Vector3(0f, 0.2f, 0f), Vector3.zero, Vector3.one * 0.75f, 1.05f, "ResonatorBoneCrown");
            AttachSoulCore(modelRoot);
            AttachSoulHalo(modelRoot);
            // An existing controller is reused, so a model never gets two. Configure runs in both
            // cases.
            ResonatorPrototypeVisualController visualController = modelRoot.GetComponent<
                ResonatorPrototypeVisualController>();
            if (!visualController)
                visualController = modelRoot.gameObject.AddComponent<ResonatorPrototypeVisualController>();
            visualController.Configure(addPermanentLotus);

            // Replacing the array drops every inherited Seeker skin, which is why the body's
            // skinIndex is 0.
            SkinDef blueSkin = CreateBlueSkin(modelRoot.gameObject, characterModel, sourceSkin, skinIcon, modelKind);
            skinController.skins = new[] { blueSkin };
            logger.LogDebug($"Prepared Resonator {modelKind.ToLowerInvariant()} model with "
                + $"{blueSkin.skinDefParams.rendererInfos.Length} tinted renderers.");
        }

        /// <summary>
        /// Prefers the ModelLocator's model transform. Otherwise it takes the first CharacterModel
        /// in the hierarchy, including inactive objects. It throws when neither exists.
        /// </summary>
        private static Transform FindModelRoot(GameObject ownerPrefab)
        {
            ModelLocator locator = ownerPrefab.GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
                return locator.modelTransform;

            CharacterModel model = ownerPrefab.GetComponentInChildren<CharacterModel>(true);
            if (model) return model.transform;

            throw new InvalidOperationException($"Could not locate a CharacterModel under {ownerPrefab.name}.");
        }

        private static SkinDef CreateBlueSkin(GameObject modelRoot, CharacterModel characterModel,
            SkinDef sourceSkin, Sprite skinIcon, string modelKind)
        {
            // Collects every renderer under the model root, inactive ones and the new attachments
            // included, not just those the CharacterModel already lists.
            var sourceRenderers = modelRoot.GetComponentsInChildren<Renderer>(true);
            var rendererInfos = new List<CharacterModel.RendererInfo>(sourceRenderers.Length);

            foreach (Renderer renderer in sourceRenderers)
            {
                // Reuses the authored entry when this renderer already has one. Otherwise a
                // synthesized entry is used.
                CharacterModel.RendererInfo info = FindRendererInfo(characterModel.baseRendererInfos, renderer);
                // Material source order is the entry's default material, then the renderer's
                // shared material, then a load of the entry's addressable key. A renderer with
                // none of these is left out of the skin.
                Material sourceMaterial = info.defaultMaterial ? info.defaultMaterial : renderer.sharedMaterial;
                if (!sourceMaterial && info.defaultMaterialAddress?.RuntimeKeyIsValid() == true)
                    sourceMaterial = LoadAsset<Material>(info.defaultMaterialAddress.RuntimeKey);
                if (!sourceMaterial) continue;

                info.renderer = renderer;
                info.defaultMaterial = GetBlueMaterial(sourceMaterial);
                // Cleared so the entry refers only to the blue copy assigned above.
                info.defaultMaterialAddress = null;
                info.defaultShadowCastingMode = renderer.shadowCastingMode;
                // Forced on for every entry, overriding whatever the authored entry specified.
                info.hideOnDeath = true;
                rendererInfos.Add(info);
            }

            var runtimeParams = ScriptableObject.CreateInstance<SkinDefParams>();
                runtimeParams.name = $"skinResonator{modelKind}Params";
            runtimeParams.rendererInfos = rendererInfos.ToArray();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = $"skinResonator{modelKind}";
            // The Seeker default skin becomes the base skin when present; otherwise the base list
            // is empty.
            skin.baseSkins = sourceSkin ? new[] { sourceSkin } : Array.Empty<SkinDef>();
            skin.icon = skinIcon;
            skin.nameToken = DefaultSkinNameToken;
            skin.rootObject = modelRoot;
            skin.skinDefParams = runtimeParams;
            return skin;
        }

        /// <summary>
        /// Matches by renderer reference with a linear scan. A renderer with no entry gets a new
        /// one that uses its current shared material, ignores overlays and hides on death.
        /// </summary>
        private static CharacterModel.RendererInfo FindRendererInfo(CharacterModel.RendererInfo[] rendererInfos,
            Renderer renderer)
        {
            for (int i = 0; i < rendererInfos.Length; i++)
                if (rendererInfos[i].renderer == renderer) return rendererInfos[i];

            return new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultMaterial = renderer.sharedMaterial,
                defaultShadowCastingMode = renderer.shadowCastingMode,
                ignoreOverlays = true,
                hideOnDeath = true,
                ignoresMaterialOverrides = false,
            };
        }

        /// <summary>
        /// Returns any material already produced by this class unchanged, so a second pass over the
        /// same renderers cannot double-tint it. Otherwise it builds one blue copy per source
        /// material and caches it.
        /// </summary>
        internal static Material GetBlueMaterial(Material source)
        {
            if (source.name.EndsWith("_ResonatorBlue", StringComparison.Ordinal)
                || source.name.EndsWith("_ResonatorFaceOrb", StringComparison.Ordinal)
                || source.name.EndsWith("_ResonatorLotus", StringComparison.Ordinal)) return source;

            int key = source.GetInstanceID();
            if (BlueMaterialCache.TryGetValue(key, out Material cached) && cached)
                return cached;

            Material copy = new Material(source) { name = source.name + "_ResonatorBlue" };
            // A case-insensitive substring test on the material name. For example, "BoneTrim"
            // counts as a bone part and gets the paler hue pair; other names get the deeper blue.
            bool isBonePart = source.name.IndexOf("bone", StringComparison.OrdinalIgnoreCase) >= 0
                || source.name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0
                || source.name.IndexOf("crown", StringComparison.OrdinalIgnoreCase) >= 0;
            Color reflectedHue = isBonePart
                ? new Color(0.76f, 0.90f, 1.00f, 1f)
                : new Color(0.58f, 0.78f, 1.00f, 1f);
            Color emissiveHue = isBonePart
                ? new Color(0.50f, 0.78f, 1.00f, 1f)
                : new Color(0.38f, 0.72f, 1.00f, 1f);

            // Each call changes a property only if the shader has it and it is not near black, so
            // missing properties are skipped silently.
            ShiftMaterialColor(copy, "_Color", reflectedHue);
            ShiftMaterialColor(copy, "_TintColor", reflectedHue);
            ShiftMaterialColor(copy, "_EmColor", emissiveHue);
            ShiftMaterialColor(copy, "_EmissionColor", emissiveHue);

            // The copy gets a recolored main texture and the shared blue gradient as its remap
            // texture. If recoloring fails, the source texture stays in place.
            TintMainTexture(copy, source);
            if (copy.HasProperty("_RemapTex"))
                copy.SetTexture("_RemapTex", GetBlueRemapTexture());

            // Stored under the source's ID, not the copy's, so looking up the copy itself relies
            // on the suffix check above.
            BlueMaterialCache[key] = copy;
            return copy;
        }

        /// <summary>
        /// Same cache pattern as GetBlueMaterial, with a paler tint. The remap texture is derived
        /// from the source's own remap, not the shared gradient.
        /// </summary>
        private static Material GetFaceOrbMaterial(Material source)
        {
            if (source.name.EndsWith("_ResonatorFaceOrb", StringComparison.Ordinal)) return source;
            int key = source.GetInstanceID();
            if (FaceOrbMaterialCache.TryGetValue(key, out Material cached) && cached) return cached;

            Material copy = new Material(source) { name = source.name + "_ResonatorFaceOrb" };
            ShiftMaterialColor(copy, "_Color", new Color(0.68f, 0.90f, 1.00f, 1f));
            ShiftMaterialColor(copy, "_TintColor", new Color(0.68f, 0.90f, 1.00f, 1f));
            ShiftMaterialColor(copy, "_EmColor", new Color(0.58f, 0.86f, 1.00f, 1f));
            ShiftMaterialColor(copy, "_EmissionColor", new Color(0.58f, 0.86f, 1.00f, 1f));
            if (copy.HasProperty("_RemapTex"))
            {
                Texture sourceRemap = source.GetTexture("_RemapTex");
                if (sourceRemap) copy.SetTexture("_RemapTex", GetFaceOrbRemapTexture(sourceRemap));
            }

            FaceOrbMaterialCache[key] = copy;
            return copy;
        }

        /// <summary>
        /// Keeps the source color's brightness (its largest channel) times 1.08, plus its alpha,
        /// and swaps in the target hue. For example, source (0.5, 0.2, 0.1, 0.8) with hue (0.58,
        /// 0.78, 1.0) gives brightness 0.54 and result (0.313, 0.421, 0.54, 0.8). Bright sources
        /// can exceed 1.
        /// </summary>
        private static void ShiftMaterialColor(Material material, string propertyName, Color targetHue)
        {
            if (!material.HasProperty(propertyName)) return;
            Color sourceColor = material.GetColor(propertyName);
            float sourceBrightness = Mathf.Max(sourceColor.r, Mathf.Max(sourceColor.g, sourceColor.b));
            // Colors at or below 0.001 brightness are left as they are, so black stays black
            // instead of being scaled.
            if (sourceBrightness <= 0.001f) return;

            float outputBrightness = sourceBrightness * 1.08f;
            targetHue.a = sourceColor.a;
            material.SetColor(propertyName, new Color(
                targetHue.r * outputBrightness,
                targetHue.g * outputBrightness,
                targetHue.b * outputBrightness,
                targetHue.a));
        }

        /// <summary>
        /// Starts from the blue copy of the source, then applies the ghost tuning, partial fade,
        /// external alpha and depth writes off. As a side effect, the blue copy is cached in
        /// BlueMaterialCache too.
        /// </summary>
        private static Material GetLotusMaterial(Material source)
        {
            if (source.name.EndsWith("_ResonatorLotus", StringComparison.Ordinal)) return source;
            int key = source.GetInstanceID();
            if (LotusMaterialCache.TryGetValue(key, out Material cached) && cached) return cached;

            Material copy = new Material(GetBlueMaterial(source)) { name = source.name + "_ResonatorLotus" };
            ResonatorSkillModule.TuneGhostMaterial(copy);
            if (copy.HasProperty("_Fade")) copy.SetFloat("_Fade", 0.42f);
            if (copy.HasProperty("_ExternalAlpha")) copy.SetFloat("_ExternalAlpha", 0.48f);
            if (copy.HasProperty("_ZWrite")) copy.SetFloat("_ZWrite", 0f);
            LotusMaterialCache[key] = copy;
            return copy;
        }

        /// <summary>
        /// Replaces only RGB, keeping the property's existing alpha. Shaders without the property
        /// are skipped.
        /// </summary>
        private static void SetMaterialColor(Material material, string propertyName, Color color)
        {
            if (!material.HasProperty(propertyName)) return;
            color.a = material.GetColor(propertyName).a;
            material.SetColor(propertyName, color);
        }

        /// <summary>
        /// Built lazily once and shared by every blue material. The Unity null check rebuilds it if
        /// it was destroyed.
        /// </summary>
        private static Texture2D blueRemapTexture;
        private static Texture2D GetBlueRemapTexture()
        {
            if (blueRemapTexture) return blueRemapTexture;

            // A 256×4 horizontal gradient. p = x / 255 runs from 0 at the left to 1 at the right,
            // so column 0 is the dark transparent blue and column 255 the bright opaque end. All
            // four rows are identical.
            int width = 256;
            var remap = new Texture2D(width, 4, TextureFormat.RGBA32, false)
            {
                name = "texResonatorBlueRemap",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            blueRemapTexture = remap;

            var pixels = new Color[width * 4];
            for (int x = 0; x < width; x++)
            {
                float p = x / (float)(width - 1);
                Color color = Color.Lerp(new Color(0.015f, 0.12f, 0.38f, 0f),
                    new Color(0.48f, 0.90f, 1.80f, 1f), p);
                for (int y = 0; y < 4; y++) pixels[y * width + x] = color;
            }
            remap.SetPixels(pixels);
            remap.Apply(false, false);
            return remap;
        }

        /// <summary>
        /// Blits the source into a temporary render texture so its pixels can be read even when the
        /// source is not CPU-readable. Each pixel becomes grayscale by its largest channel, then
        /// gets a pale blue tint.
        /// </summary>
        private static Texture GetFaceOrbRemapTexture(Texture source)
        {
            int key = source.GetInstanceID();
            if (FaceOrbRemapCache.TryGetValue(key, out Texture2D cached) && cached)
                return cached;

            RenderTexture target = RenderTexture.GetTemporary(
                source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previous active render texture is restored in finally, whether reading succeeds
            // or fails.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                var tinted = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
                {
                    name = source.name + "_ResonatorFaceOrb",
                    filterMode = source.filterMode,
                    wrapMode = source.wrapMode,
                };
                tinted.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);

                Color[] pixels = tinted.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    float v = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                    // For example, pixel (0.2, 0.6, 0.4, 1) gives v = 0.6 and becomes (0.408,
                    // 0.54, 0.6, 1). Alpha is kept.
                    pixels[i] = new Color(v * 0.68f, v * 0.90f, v, pixel.a);
                }
                tinted.SetPixels(pixels);
                tinted.Apply(false, false);
                FaceOrbRemapCache[key] = tinted;
                return tinted;
            }
            catch
            {
                // On failure, the original remap texture is returned and not cached.
                return source;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Leaves the main texture untouched when the source has none or when CreateBlueTexture
        /// returns null.
        /// </summary>
        private static void TintMainTexture(Material material, Material source)
        {
            if (!source.HasProperty("_MainTex")) return;
            Texture sourceTexture = source.GetTexture("_MainTex");
            if (!sourceTexture) return;

            Texture2D blueTexture = CreateBlueTexture(sourceTexture, sourceTexture.name + "_ResonatorBlue");
            if (blueTexture) material.SetTexture("_MainTex", blueTexture);
        }

        /// <summary>
        /// Places the orb where the model's GhostOnKill display rule would put its follower.
        /// Without a rule, it uses the fixed head-socket offsets; without that child, it uses the
        /// model root. In every case the orb sits 0.045 further along local z and at scale 0.28.
        /// </summary>
        private static void AttachFaceOrb(Transform modelRoot, CharacterModel characterModel)
        {
            var childLocator = modelRoot.GetComponent<ChildLocator>();
            // Put the visible charge inside the Seeker's actual mask/face.
            // Fall back to the authored head socket if the character uses
            // another item display rule.
            ItemDisplayRule? displayRule = FindItemDisplayRule(characterModel.itemDisplayRuleSet,
                RoR2Content.Items.GhostOnKill, "GhostOnKill");
            Transform parent = null;
            Vector3 localPosition = new Vector3(0.0029f, 0.0519f, 0.0695f);
            Vector3 localAngles = new Vector3(355.744f, 0.15f, 0f);
            if (displayRule.HasValue)
            {
                ItemDisplayRule rule = displayRule.Value;
                parent = FindModelChild(modelRoot, childLocator, rule.childName);
                localPosition = rule.localPos;
                localAngles = rule.localAngles;
            }
            // Also catches a rule whose child name could not be resolved.
            parent ??= FindModelChild(modelRoot, childLocator, "Head") ?? modelRoot;
            CreateFaceOrbVisual(parent, "ResonatorFaceOrb", localPosition + new Vector3(0f, 0f, 0.045f),
                localAngles, 0.28f);
        }

        /// <summary>
        /// The orb is a copy of the Void Fiend display's charge cannon. It throws if that child is
        /// missing, which in PrepareModel aborts registration.
        /// </summary>
        internal static GameObject CreateFaceOrbVisual(Transform parent, string objectName,
            Vector3 localPosition, Vector3 localEulerAngles, float localScale)
        {
            GameObject display = LoadAsset<GameObject>(VoidSurvivorDisplayAddress);
            Transform sourceCannon = FindDescendant(display.transform, "VoidSurvivorChargeCrabCannon");
            if (!sourceCannon)
                throw new InvalidOperationException(
                    "Could not find VoidSurvivorChargeCrabCannon under the Void Fiend display prefab.");

            GameObject orb = UnityEngine.Object.Instantiate(sourceCannon.gameObject, parent);
            orb.name = objectName;
            orb.transform.localPosition = localPosition;
            orb.transform.localEulerAngles = localEulerAngles;
            orb.transform.localScale = Vector3.one * localScale;

            // The explosion child is disabled, and gameplay components are stripped, before the
            // tint is applied.
            Transform explosion = FindDescendant(orb.transform, "FistExplosion");
            if (explosion) explosion.gameObject.SetActive(false);
            StripGameplayComponents(orb);
            ApplyFaceOrbVisuals(orb);
            // Activated explicitly because the copied cannon may have been inactive in its source
            // prefab.
            orb.SetActive(true);
            return orb;
        }

        /// <summary>
        /// Particles are stopped and cleared before switching to local simulation and disabling
        /// trails, then replayed at the end. World-space particles emitted before the switch would
        /// otherwise linger.
        /// </summary>
        private static void ApplyFaceOrbVisuals(GameObject orb)
        {
            ParticleSystem[] particles = orb.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in particles)
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = system.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                ParticleSystem.TrailModule trail = system.trails;
                if (trail.enabled) trail.enabled = false;
                system.Clear(true);
            }
            foreach (TrailRenderer trail in orb.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.emitting = false;
                trail.Clear();
            }

            Renderer[] renderers = orb.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                // Renderer.sharedMaterials returns a copy of the array, so the edited array must
                // be assigned back.
                Material[] materials = renderers[r].sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (materials[m]) materials[m] = GetFaceOrbMaterial(materials[m]);
                }
                renderers[r].sharedMaterials = materials;
            }
            foreach (Light light in orb.GetComponentsInChildren<Light>(true))
            {
                light.color = new Color(0.62f, 0.92f, 1f, 1f);
            }
            for (int p = 0; p < particles.Length; p++) particles[p].Play(true);
        }

        /// <summary>
        /// The display model reuses its existing mdlSeekerLotus child when there is one. The body
        /// always gets a fresh lotus under "Root", or under the model root if "Root" is missing.
        /// Position, rotation and scale are overwritten in both cases.
        /// </summary>
        private static void AttachPermanentLotus(Transform modelRoot, bool isDisplayModel)
        {
            Transform lotusTransform = isDisplayModel
                ? FindDescendant(modelRoot, "mdlSeekerLotus")
                : null;
            if (!lotusTransform)
            {
                Transform parent = FindDescendant(modelRoot, "Root") ?? modelRoot;
                lotusTransform = UnityEngine.Object.Instantiate(
                    LoadAsset<GameObject>(SeekerLotusAddress),
                    parent).transform;
            }
            lotusTransform.name = "ResonatorPermanentLotus";
            lotusTransform.localPosition = new Vector3(0f, 0.973f, 0.017f);
            lotusTransform.localEulerAngles = new Vector3(13f, 0f, 0f);
            lotusTransform.localScale = Vector3.one * 0.78f;

            GameObject lotus = lotusTransform.gameObject;
            lotus.SetActive(true);
            StripGameplayComponents(lotus);
            ApplyLotusVisuals(lotus);
        }

        /// <summary>
        /// Materials go through the lotus cache. Particle start colors are set to a translucent
        /// cyan, and lights are recolored with 0.55 times their intensity.
        /// </summary>
        private static void ApplyLotusVisuals(GameObject lotus)
        {
            Renderer[] renderers = lotus.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Material[] materials = renderers[r].sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (materials[m]) materials[m] = GetLotusMaterial(materials[m]);
                }
                renderers[r].sharedMaterials = materials;
            }
            foreach (ParticleSystem particles in lotus.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.startColor = new Color(0.45f, 0.90f, 1.00f, 0.42f);
            }
            foreach (Light light in lotus.GetComponentsInChildren<Light>(true))
            {
                light.color = new Color(0.38f, 0.86f, 1f, 1f);
                light.intensity *= 0.55f;
            }
        }

        /// <summary>
        /// Returns the first clip whose name matches, ignoring case, and skips destroyed entries.
        /// Returns null when none matches.
        /// </summary>
        private static AnimationClip FindAnimationClip(RuntimeAnimatorController animatorController, string clipName)
        {
            AnimationClip[] clips = animatorController.animationClips;
            for (int i = 0; i < clips.Length; i++)
                if (clips[i] && string.Equals(clips[i].name, clipName, StringComparison.OrdinalIgnoreCase))
                    return clips[i];
            return null;
        }

        /// <summary>
        /// Takes the follower prefab, parent child and transform from the model's display rule for
        /// the item when one exists. Anything the rule cannot supply comes from the fallback
        /// arguments. The instance is stripped of gameplay components.
        /// </summary>
        private static void AttachPermanentItemDisplay(Transform modelRoot, CharacterModel characterModel,
            ItemDef itemDef, string itemAssetName, string fallbackAddress, string fallbackChild,
            Vector3 fallbackPosition, Vector3 fallbackAngles, Vector3 fallbackScale,
            float scaleMultiplier, string objectName)
        {
            ChildLocator childLocator = modelRoot.GetComponent<ChildLocator>();
            ItemDisplayRule? displayRule = FindItemDisplayRule(characterModel.itemDisplayRuleSet,
                itemDef, itemAssetName);

            GameObject followerPrefab = null;
            Transform parent = null;
            Vector3 localPosition = fallbackPosition;
            Vector3 localAngles = fallbackAngles;
            Vector3 localScale = fallbackScale;

            if (displayRule.HasValue)
            {
                ItemDisplayRule rule = displayRule.Value;
                followerPrefab = rule.followerPrefab;
                // A rule may hold its prefab as a direct reference or only as an addressable key;
                // the key is loaded synchronously.
                if (!followerPrefab && rule.followerPrefabAddress?.RuntimeKeyIsValid() == true)
                    followerPrefab = LoadAsset<GameObject>(rule.followerPrefabAddress.RuntimeKey);
                parent = FindModelChild(modelRoot, childLocator, rule.childName);
                localPosition = rule.localPos;
                localAngles = rule.localAngles;
                localScale = rule.localScale * scaleMultiplier;
            }

            followerPrefab ??= LoadAsset<GameObject>(fallbackAddress);
            parent ??= FindModelChild(modelRoot, childLocator, fallbackChild) ?? modelRoot;

            GameObject instance = UnityEngine.Object.Instantiate(followerPrefab, parent);
            instance.name = objectName;
            instance.transform.localPosition = localPosition;
            instance.transform.localEulerAngles = localAngles;
            instance.transform.localScale = localScale;
            StripGameplayComponents(instance);
        }

        /// <summary>
        /// First looks the item up by ItemDef. If that finds nothing, it matches key assets whose
        /// name equals the given name, or whose address contains it, ignoring case. It returns the
        /// first ParentedPrefab rule in the group, or null.
        /// </summary>
        private static ItemDisplayRule? FindItemDisplayRule(ItemDisplayRuleSet ruleSet, ItemDef itemDef,
            string itemAssetName)
        {
            if (!ruleSet) return null;
            DisplayRuleGroup group = itemDef ? ruleSet.FindDisplayRuleGroup(itemDef) : DisplayRuleGroup.empty;
            if (group.isEmpty)
            {
                for (int i = 0; i < ruleSet.keyAssetRuleGroups.Length; i++)
                {
                    ItemDisplayRuleSet.KeyAssetRuleGroup candidate = ruleSet.keyAssetRuleGroups[i];
                    string name = candidate.keyAsset ? candidate.keyAsset.name : string.Empty;
                    // Substring match, so for example "GoldOnHit" matches any address that
                    // contains that text.
                    string address = candidate.keyAssetAddress?.RuntimeKey?.ToString() ?? string.Empty;
                    if (string.Equals(name, itemAssetName, StringComparison.OrdinalIgnoreCase)
                        || address.IndexOf(itemAssetName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        group = candidate.displayRuleGroup;
                        break;
                    }
                }
            }
            // An unmatched group has no rules array, which ends the search here.
            if (group.rules == null) return null;

            for (int i = 0; i < group.rules.Length; i++)
            {
                if (group.rules[i].ruleType == ItemDisplayRuleType.ParentedPrefab)
                    return group.rules[i];
            }
            return null;
        }

        /// <summary>
        /// Parents the wisp core to "Spine2", else "Chest", else the model root. A small point
        /// light is added with range 1.15 and intensity 0.34.
        /// </summary>
        private static void AttachSoulCore(Transform modelRoot)
        {
            Transform parent = FindDescendant(modelRoot, "Spine2")
                ?? FindDescendant(modelRoot, "Chest")
                ?? modelRoot;
            GameObject core = UnityEngine.Object.Instantiate(LoadAsset<GameObject>(LunarWispCoreAddress), parent);
            core.name = "ResonatorSoulCore";
            core.transform.localPosition = new Vector3(0f, 0.08f, -0.18f);
            core.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
            core.transform.localScale = Vector3.one * 0.075f;
            StripGameplayComponents(core);

            var lightObject = new GameObject("ResonatorSoulLight");
                lightObject.transform.SetParent(core.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.18f, 0.72f, 1f, 1f);
            light.range = 1.15f;
            light.intensity = 0.34f;
        }

        /// <summary>
        /// Three lotus copies at 120° steps on a 0.72 radius, 1.16 above the model root. For
        /// example, petal 2 uses angle 120°, which gives position (-0.36, 0, 0.624) and a yaw of
        /// -30°.
        /// </summary>
        private static void AttachSoulHalo(Transform modelRoot)
        {
            var halo = new GameObject("ResonatorSoulHalo");
            halo.transform.SetParent(modelRoot, false);
            halo.transform.localPosition = new Vector3(0f, 1.16f, 0f);

            GameObject source = LoadAsset<GameObject>(SeekerLotusAddress);
            for (int i = 0; i < 3; i++)
            {
                float angle = i * 120f;
                float radians = angle * Mathf.Deg2Rad;
                GameObject petal = UnityEngine.Object.Instantiate(source, halo.transform);
                petal.name = $"ResonatorSoulPetal{i + 1}";
                petal.transform.localPosition = new Vector3(Mathf.Cos(radians) * 0.72f, 0f, Mathf.Sin(radians) * 0.72f);
                petal.transform.localEulerAngles = new Vector3(12f, 90f - angle, 16f);
                petal.transform.localScale = Vector3.one * 0.14f;
                StripGameplayComponents(petal);
            }
        }

        /// <summary>
        /// Tries the ChildLocator name first, then a depth-first name search from the root.
        /// </summary>
        private static Transform FindModelChild(Transform root, ChildLocator childLocator, string childName)
        {
            if (childLocator && !string.IsNullOrEmpty(childName))
            {
                Transform child = childLocator.FindChild(childName);
                if (child) return child;
            }
            return FindDescendant(root, childName);
        }

        /// <summary>
        /// Depth-first and case-sensitive, checking the root itself first. Returns the first match
        /// or null.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform match = FindDescendant(root.GetChild(i), name);
                if (match) return match;
            }
            return null;
        }

        /// <summary>
        /// Removes timed self-destruction, colliders, rigidbodies and network identities from the
        /// whole copied hierarchy, inactive parts included.
        /// </summary>
        private static void StripGameplayComponents(GameObject instance)
        {
            foreach (DestroyOnTimer timer in instance.GetComponentsInChildren<DestroyOnTimer>(true))
                UnityEngine.Object.DestroyImmediate(timer);
            foreach (DestroyOnParticleEnd destroy in instance.GetComponentsInChildren<DestroyOnParticleEnd>(true))
                UnityEngine.Object.DestroyImmediate(destroy);
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            foreach (NetworkIdentity identity in instance.GetComponentsInChildren<NetworkIdentity>(true))
                UnityEngine.Object.DestroyImmediate(identity);
        }

        /// <summary>
        /// Recolors through luminance: 0.21 R + 0.72 G + 0.07 B, raised to 0.9, then scaled toward
        /// blue with a little of the source blue added back. For example, gray 0.5 becomes about
        /// (0.225, 0.386, 0.577). Alpha is kept. The wrap mode is forced to Clamp, and null is
        /// returned on any failure.
        /// </summary>
        private static Texture2D CreateBlueTexture(Texture source, string textureName)
        {
            if (!source) return null;
            RenderTexture target = RenderTexture.GetTemporary(
                source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
                {
                    name = textureName,
                    filterMode = source.filterMode,
                    wrapMode = TextureWrapMode.Clamp,
                };
                texture.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);

                Color[] pixels = texture.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    float value = Mathf.Pow(c.r * 0.21f + c.g * 0.72f + c.b * 0.07f, 0.9f);
                    pixels[i] = new Color(
                        value * 0.42f,
                        value * 0.72f,
                        Mathf.Clamp01(value * 1.02f + c.b * 0.06f),
                        c.a);
                }
                texture.SetPixels(pixels);
                texture.Apply(false, false);
                return texture;
            }
            catch
            {
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Fills a 128×128 texture with four triangles, chosen by which axis offset from the center
        /// is larger. For example, pixel (10, 64) has dx -53.5 and dy 0.5, so it is lunar. Texture
        /// row 0 is the bottom, so the shadow triangle sits at the bottom.
        /// </summary>
        private static Sprite CreateSkinIcon()
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            {
                name = "texResonatorSkinIcon",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };

            Color light = new Color(0.72f, 0.86f, 1f, 1f);
            Color photon = new Color(0.20f, 0.76f, 1f, 1f);
            Color shadow = new Color(0.06f, 0.16f, 0.34f, 1f);
            Color lunar = new Color(0.28f, 0.30f, 0.56f, 1f);
            var pixels = new Color[128 * 128];
            float c = 63.5f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = x - c;
                    float dy = y - c;
                    pixels[y * 128 + x] = Mathf.Abs(dx) > Mathf.Abs(dy)
                        ? (dx < 0f ? lunar : photon)
                        : (dy < 0f ? shadow : light);
                }
            }
            texture.SetPixels(pixels);
            // The second argument marks the texture non-readable after upload, so its pixels
            // cannot be read back later.
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "sprResonatorSkinIcon";
            return sprite;
        }

        /// <summary>
        /// Blocks until the addressable load finishes. A missing or null asset throws instead of
        /// returning null, so callers never have to test the result.
        /// </summary>
        private static T LoadAsset<T>(object address) where T : UnityEngine.Object
        {
            T asset = Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
            if (!asset)
                throw new InvalidOperationException($"Addressable asset could not be loaded: {address}");
            return asset;
        }
    }
}
