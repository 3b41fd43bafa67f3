/*
 * Builds and registers the Echo survivor by cloning Commando's body, monster master and display.
 * It takes health from Huntress and damage from Toolbot, swaps in Echo's skills, skin and
 * components, and points the master's AI at the new primary. It then adds body, master and
 * survivor to the content. Source assets load synchronously through Load, which throws on a
 * missing address. Every failure throws inside one try block whose catch only logs, so objects and
 * hooks set up before the failure remain; Uninstall calls each related class's Uninstall.
 */
using System;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace HurricaneDifficulty
{
    internal static class EchoSurvivorModule
    {
        internal const string BodyName = "ResonatorsEchoBody";
        internal const string PrimaryNameToken = "RESONATORS_ECHO_PRIMARY_NAME";
        internal const string PrimaryDescriptionToken = "RESONATORS_ECHO_PRIMARY_DESCRIPTION";
        /// <summary>
        /// Private field behind a GenericSkill's family; AssignFamily writes through it, and a
        /// missing field makes the class fail on first use.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField =
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance) ??
            throw new MissingFieldException(typeof(GenericSkill).FullName, "_skillFamily");

        internal static GameObject? BodyPrefab { get; private set; }
        internal static GameObject? MasterPrefab { get; private set; }
        internal static SurvivorDef? Survivor { get; private set; }
        internal static RoR2.Skills.SteppedSkillDef? Primary { get; private set; }
        internal static RoR2.Skills.SkillDef? Utility { get; private set; }
        internal static BepInEx.Logging.ManualLogSource? Log;

        internal static void Register(BepInEx.Logging.ManualLogSource logger)
        {
            Log = logger;
            EchoLanguage.Register();
            EchoGhostVisual.Install();
            try
            {
                var commando = Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
                var huntress = Load<GameObject>("RoR2/Base/Huntress/HuntressBody.prefab").GetComponent<CharacterBody>();
                var toolbot = Load<GameObject>("RoR2/Base/Toolbot/ToolbotBody.prefab").GetComponent<CharacterBody>();
                var sourceSkin = Load<SkinDef>("RoR2/Base/Commando/skinCommandoDefault.asset");

                // Body and master clones are networked; the display clone below is not.
                BodyPrefab = PrefabAPI.InstantiateClone(commando, BodyName, true);
                MasterPrefab = PrefabAPI.InstantiateClone(
                    Load<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab"),
                    "ResonatorsEchoMonsterMaster", true);
                var display = PrefabAPI.InstantiateClone(
                    Load<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab"),
                    "ResonatorsEchoDisplay", false);

                var body = BodyPrefab.GetComponent<CharacterBody>();
                body.baseNameToken = "RESONATORS_ECHO_BODY_NAME";
                body.subtitleNameToken = string.Empty;
                var portrait = Plugin.LoadEmbeddedSprite("HurricaneDifficulty.Assets.Survivors.echo_portrait.png", "texEchoPortrait")
                    ?? throw new InvalidOperationException("Missing Echo portrait.");
                portrait.texture.filterMode = FilterMode.Bilinear;
                body.portraitIcon = portrait.texture;
                // Health scaling is copied from Huntress and damage scaling from Toolbot, base and
                // per-level alike.
                body.baseMaxHealth = huntress.baseMaxHealth;
                body.levelMaxHealth = huntress.levelMaxHealth;
                body.baseDamage = toolbot.baseDamage;
                body.levelDamage = toolbot.levelDamage;
                // Index 0 selects the single skin that PrepareModel installs.
                body.skinIndex = 0;
                body.bodyColor = new Color(0.55f, 0.85f, 1f);

                // RegisterSkills sets Primary, which the AI driver loop below relies on, so it
                // must come first.
                RegisterSkills(BodyPrefab.GetComponent<SkillLocator>());
                BodyPrefab.AddComponent<EchoPresenceController>();
                BodyPrefab.AddComponent<EchoPresenceVisual>();
                BodyPrefab.AddComponent<EchoResonanceRecorder>();
                PrepareModel(BodyPrefab, sourceSkin, "Body");
                PrepareModel(display, sourceSkin, "Display");
                MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
                EchoResonanceSkill.RegisterPhantom();
                var basic = commando.GetComponent<SkillLocator>().primary.skillFamily.defaultSkillDef;
                // Drivers on the cloned master that required Commando's default primary now
                // require Echo's; drivers tied to other skills keep their requirement.
                foreach (var driver in MasterPrefab.GetComponents<AISkillDriver>())
                {
                    if (driver.requiredSkill == basic) driver.requiredSkill = Primary;
                }

                Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
                Survivor.cachedName = "ResonatorsEcho";
                Survivor.bodyPrefab = BodyPrefab;
                Survivor.displayPrefab = display;
                Survivor.displayNameToken = body.baseNameToken;
                Survivor.descriptionToken = "RESONATORS_ECHO_DESCRIPTION";
                Survivor.outroFlavorToken = "RESONATORS_ECHO_OUTRO";
                Survivor.mainEndingEscapeFailureFlavorToken = "RESONATORS_ECHO_FAILURE";
                Survivor.primaryColor = body.bodyColor;
                // Sorts just after the prototype survivor when it exists, e.g. 1000 becomes
                // 1000.1, and at 1001 otherwise.
                Survivor.desiredSortPosition = ResonatorPrototypeModule.SurvivorDef
                    ? ResonatorPrototypeModule.SurvivorDef.desiredSortPosition + 0.1f
                    : 1001f;
                Survivor.hidden = false;

                // The checks short-circuit: if the body fails, the master and survivor are not
                // added.
                if (!ContentAddition.AddBody(BodyPrefab) || !ContentAddition.AddMaster(MasterPrefab) ||
                    !ContentAddition.AddSurvivorDef(Survivor))
                {
                    throw new InvalidOperationException("Could not register Echo's body, master or survivor.");
                }
                // The audit is installed only after all three additions succeed.
                EchoRegistrationAudit.Install();
                // Health and damage figures are read from the body; the skill figures in this
                // message are literal text.
                logger.LogInfo($"Registered Echo: health {body.baseMaxHealth}+{body.levelMaxHealth}/level, damage {body.baseDamage}+{body.levelDamage}/level; Uncertain Tap speed=0.65, proc=0.8; Uncertain Presence cooldown=7, stock=2, cloak=3 seconds.");
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so the game continues without a
                // completed Echo.
                logger.LogError($"Could not register Echo: {exception}");
            }
        }

        internal static void Uninstall()
        {
            EchoRegistrationAudit.Uninstall();
            EchoGhostVisual.Uninstall();
            EchoRoundSkill.Uninstall();
            EchoFistsSkill.Uninstall();
            EchoPresenceVisual.Uninstall();
            EchoResonanceSkill.Uninstall();
        }

        private static void RegisterSkills(SkillLocator locator)
        {
            EchoSkillIcons.Load();
            // Copies Commando's stepped primary; if that default is not a SteppedSkillDef, the
            // as-cast yields null and the throw stops registration.
            Primary = UnityEngine.Object.Instantiate(locator.primary.skillFamily.defaultSkillDef as RoR2.Skills.SteppedSkillDef
                ?? throw new InvalidOperationException("Commando's primary is no longer a stepped skill."));
            Primary.name = "ResonatorsEchoUncertainTap";
            Primary.skillName = "UncertainTap";
            Primary.skillNameToken = PrimaryNameToken;
            Primary.skillDescriptionToken = PrimaryDescriptionToken;
            Primary.icon = EchoSkillIcons.Primary;
            Primary.keywordTokens = Array.Empty<string>();
            Primary.activationState = ContentAddition.AddEntityState<EchoUncertainTapState>(out var addedPrimary);
            if (!addedPrimary || !ContentAddition.AddSkillDef(Primary))
            {
                throw new InvalidOperationException("Could not register Uncertain Tap.");
            }
            AssignFamily(locator.primary, "Primary", Primary);
            // EchoRoundSkill.Register also appends the body's extra state machines, so this path
            // should run once per body prefab.
            EchoRoundSkill.Register(locator);
            EchoFistsSkill.Register(locator);
            Utility = UnityEngine.Object.Instantiate(locator.utility.skillFamily.defaultSkillDef);
            Utility.name = "ResonatorsEchoUncertainPresence";
            Utility.skillName = "UncertainPresence";
            Utility.skillNameToken = "RESONATORS_ECHO_UTILITY_NAME";
            Utility.skillDescriptionToken = "RESONATORS_ECHO_UTILITY_DESCRIPTION";
            Utility.icon = EchoSkillIcons.Utility;
            Utility.keywordTokens = Array.Empty<string>();
            Utility.activationState = ContentAddition.AddEntityState<EchoUncertainPresenceState>(out var addedUtility);
            // Two charges: each use spends one, one returns per 7 s base recharge, and assigning
            // the skill fills both.
            Utility.baseRechargeInterval = 7f;
            Utility.baseMaxStock = 2;
            Utility.rechargeStock = 1;
            Utility.requiredStock = 1;
            Utility.stockToConsume = 1;
            Utility.fullRestockOnAssign = true;
            Utility.resetCooldownTimerOnUse = false;
            // The cooldown runs from use, not from the state ending, and mustKeyPress requires a
            // fresh press for each use.
            Utility.beginSkillCooldownOnSkillEnd = false;
            Utility.mustKeyPress = true;
            // Not a combat skill; activating it keeps sprinting on, and sprinting does not cancel
            // it.
            Utility.isCombatSkill = false;
            Utility.suppressSkillActivation = false;
            Utility.cancelSprintingOnActivation = false;
            Utility.canceledFromSprinting = false;
            Utility.forceSprintDuringState = false;
            if (!addedUtility || !ContentAddition.AddSkillDef(Utility))
            {
                throw new InvalidOperationException("Could not register Uncertain Presence.");
            }
            AssignFamily(locator.utility, "Utility", Utility);
            EchoResonanceSkill.Register(locator);
        }

        internal static void AssignFamily(GenericSkill slot, string name, RoR2.Skills.SkillDef skill)
        {
            // Each call makes a one-variant family that holds only the given skill and is named
            // after the slot, e.g. ResonatorsEchoUtilityFamily.
            var family = ScriptableObject.CreateInstance<RoR2.Skills.SkillFamily>();
            family.name = "ResonatorsEcho" + name + "Family";
            family.variants = new[] { new RoR2.Skills.SkillFamily.Variant { skillDef = skill } };
            family.defaultVariantIndex = 0;
            if (!ContentAddition.AddSkillFamily(family))
            {
                throw new InvalidOperationException("Could not register Echo's " + name + " family.");
            }
            // The new family goes into the prefab slot's private field, replacing the family
            // cloned from the source body.
            SkillFamilyField.SetValue(slot, family);
        }

        private static void PrepareModel(GameObject prefab, SkinDef sourceSkin, string kind)
        {
            // The search includes inactive children; a prefab with no model throws.
            var model = prefab.GetComponentInChildren<CharacterModel>(true)
                ?? throw new InvalidOperationException("Echo " + kind + " has no CharacterModel.");
            model.gameObject.AddComponent<EchoGhostVisual>();
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinResonatorsEcho" + kind;
            skin.nameToken = "RESONATORS_ECHO_SKIN_NAME";
            skin.icon = sourceSkin.icon;
            skin.rootObject = model.gameObject;
            // The new skin lists the source skin as its base and gets an empty params asset named
            // after it.
            skin.baseSkins = new[] { sourceSkin };
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.name = skin.name + "Params";
            // The model's skin list is replaced with this one skin.
            model.GetComponent<ModelSkinController>().skins = new[] { skin };
        }

        internal static T Load<T>(string address) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks until the address finishes loading; a null result throws
            // with the address.
            var loaded = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
            if (loaded == null) throw new InvalidOperationException("Missing Echo source asset: " + address);
            return loaded;
        }
    }
}
