using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Seeker;
using R2API;
using RoR2;
using RoR2.HudOverlay;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Registers the Resonator's skills, its Resonance resource, and the hooks that drive them.
    /// The primary reuses Seeker's native Spirit Punch state with a Resonator projectile.
    /// </summary>
    internal static class ResonatorSkillModule
    {
        /// <summary>
        /// Resonance is stored as the stack count of a hidden buff in tenths of a point, so
        /// fractional gains stay exact integers. For example, 0.2 Resonance is 2 units, 0.8 is 8,
        /// and the 100-point cap is 1000 units (MaxResonanceUnits). The helpers below clamp reads
        /// to that cap and write the count with SetBuffCount.
        /// </summary>
        internal const int MaxResonance = 100;
        internal const int ResonanceUnitsPerPoint = 10;
        internal const int MaxResonanceUnits = MaxResonance * ResonanceUnitsPerPoint;

        /// <summary>
        /// CreateOwnedGhost hands these multipliers to ResonatorEchoGhostController, and
        /// ApplyEchoGhostStats turns them into stat bonuses. A ghost gets 2.4x base damage at full
        /// health, while a Manifestation summon gets 1.5x damage and 0.2x health. The description
        /// text repeats 240%, 150% and 20% by hand.
        /// </summary>
        private const float EchoGhostBaseDamageMultiplier = 2.4f;
        private const float ManifestedSummonBaseDamageMultiplier = 1.5f;
        private const float ManifestedSummonBaseHealthMultiplier = 0.2f;

        /// <summary>
        /// The stack count is the Resonance store in units. This stays null until
        /// RegisterResonanceBuff runs, and the Resonance helpers treat that as no Resonance,
        /// returning 0 or false.
        /// </summary>
        internal static BuffDef ResonanceBuffDef { get; private set; }
        /// <summary>
        /// Cloned Spirit Punch projectile that SpiritPunchOnEnter swaps into the Resonator's
        /// primary. It carries ResonanceProjectileAcceleration, the component OnServerDamageDealt
        /// looks for to award 0.8 Resonance.
        /// </summary>
        internal static GameObject ProjectilePrefab { get; private set; }
        /// <summary>
        /// Both indicator prefabs are cloned from the same tracking indicator. The target one is
        /// handed to ResonatorTargetTracker, and the marked one, shrunk and tinted, to
        /// ResonatorMarkedTargetController.
        /// </summary>
        internal static GameObject EchoSoulTargetIndicatorPrefab { get; private set; }
        internal static GameObject EchoSoulMarkedIndicatorPrefab { get; private set; }
        /// <summary>
        /// Soul Roam vehicle that SojournBaseOnEnter substitutes into Sojourn states, also passed
        /// to ResonatorPossessionModule.Register.
        /// </summary>
        internal static GameObject SoulRoamVehiclePrefab { get; private set; }
        /// <summary>
        /// Networked ward prefab that DeploySoulDomain instantiates once per cast.
        /// </summary>
        internal static GameObject SoulDomainPrefab { get; private set; }
        /// <summary>
        /// Beam effect clones exposed for the Soul-Brewing Beam. RegisterSoulBeamAssets throws if
        /// any of the three ends up null.
        /// </summary>
        internal static GameObject SoulBeamTracerPrefab { get; private set; }
        internal static GameObject SoulBeamImpactPrefab { get; private set; }
        internal static GameObject SoulBeamMuzzleflashPrefab { get; private set; }
        /// <summary>
        /// Icons are loaded by RegisterSkillIcons and must exist before RegisterSkills copies them
        /// into skill defs, which the call order in Register ensures.
        /// </summary>
        private static Sprite PassiveIcon { get; set; }
        private static Sprite ManifestationIcon { get; set; }
        private static Sprite PrimaryIcon { get; set; }
        private static Sprite SecondaryIcon { get; set; }
        private static Sprite EmpathicLockIcon { get; set; }
        private static Sprite UtilityIcon { get; set; }
        private static Sprite SpecialIcon { get; set; }
        private static Sprite SoulBeamIcon { get; set; }
        /// <summary>
        /// Kept so UsesManifestation can detect the Manifestation passive by reference equality
        /// against each of the owner's skill slots.
        /// </summary>
        private static SkillDef ManifestationPassiveSkillDef { get; set; }

        /// <summary>
        /// Language tokens registered in RegisterLanguageTokens and attached to skill defs in the
        /// Register methods below. The lookup is by string, so both places must use the same
        /// constant.
        /// </summary>
        private const string PrimaryNameToken = "RESONATOR_PRIMARY_RESONANT_IMPACT_NAME";
        private const string PrimaryDescriptionToken = "RESONATOR_PRIMARY_RESONANT_IMPACT_DESCRIPTION";
        private const string SecondaryNameToken = "RESONATOR_SECONDARY_ECHO_SOUL_NAME";
        private const string SecondaryDescriptionToken = "RESONATOR_SECONDARY_ECHO_SOUL_DESCRIPTION";
        private const string EmpathicLockNameToken = "RESONATOR_SECONDARY_EMPATHIC_LOCK_NAME";
        private const string EmpathicLockDescriptionToken = "RESONATOR_SECONDARY_EMPATHIC_LOCK_DESCRIPTION";
        private const string PassiveNameToken = "RESONATOR_PASSIVE_RESONANCE_NAME";
        private const string PassiveDescriptionToken = "RESONATOR_PASSIVE_RESONANCE_DESCRIPTION";
        private const string ManifestationNameToken = "RESONATOR_PASSIVE_MANIFESTATION_NAME";
        private const string ManifestationDescriptionToken = "RESONATOR_PASSIVE_MANIFESTATION_DESCRIPTION";
        private const string UtilityNameToken = "RESONATOR_UTILITY_SOUL_ROAM_NAME";
        private const string UtilityDescriptionToken = "RESONATOR_UTILITY_SOUL_ROAM_DESCRIPTION";
        private const string SpecialNameToken = "RESONATOR_SPECIAL_SOUL_DOMAIN_NAME";
        private const string SpecialDescriptionToken = "RESONATOR_SPECIAL_SOUL_DOMAIN_DESCRIPTION";
        private const string SoulBeamNameToken = "RESONATOR_SPECIAL_SOUL_BEAM_NAME";
        private const string SoulBeamDescriptionToken = "RESONATOR_SPECIAL_SOUL_BEAM_DESCRIPTION";
        private const string SummonKeywordToken = "RESONATOR_KEYWORD_SUMMON";
        private const string ResonanceKeywordToken = "RESONATOR_KEYWORD_RESONANCE";

        /// <summary>
        /// Manifest resource names of the embedded icon PNGs, passed to Plugin.LoadEmbeddedSprite.
        /// </summary>
        private const string PassiveIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_passive.png";
        private const string ManifestationIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_manifestation.png";
        private const string PrimaryIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_primary.png";
        private const string SecondaryIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_secondary.png";
        private const string EmpathicLockIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_empathic_lock.png";
        private const string UtilityIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_utility.png";
        private const string SpecialIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_special.png";
        private const string SoulBeamIconResourceName =
            "HurricaneDifficulty.Assets.Survivors.resonator_skill_soul_beam.png";

        /// <summary>
        /// Addressable keys for stock game assets that get cloned. They are loaded through
        /// LoadAsset, which throws if a key yields nothing and so aborts Register.
        /// </summary>
        private const string SpiritPunchProjectileAddress =
            "RoR2/DLC2/Seeker/SpiritPunchProjectile.prefab";
        private const string SpiritPunchGhostAddress =
            "RoR2/DLC2/Seeker/SpiritPunchGhost.prefab";
        private const string DrifterCrosshairAddress =
            "RoR2/DLC3/Drifter/DrifterCrosshair.prefab";
        private const string DrifterJunkUiAddress =
            "RoR2/DLC3/Drifter/Junk UI.prefab";
        private const string DroneTechTargetIndicatorAddress =
            "RoR2/DLC3/Drone Tech/DroneTechTrackingIndicator.prefab";
        private const string SojournVehicleAddress =
            "RoR2/DLC2/Seeker/SojournVehicle/SojournVehicle.prefab";
        private const string VoidBeamTracerAddress =
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab";
        private const string VoidBeamImpactAddress =
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab";
        private const string VoidBeamMuzzleflashAddress =
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab";

        /// <summary>
        /// Private field reached by reflection. GetField returns null if the field is absent, and
        /// RegisterCrosshair then throws MissingFieldException instead of writing the crosshair.
        /// </summary>
        private static readonly FieldInfo DefaultCrosshairPrefabField = typeof(CharacterBody).GetField(
            "_defaultCrosshairPrefab",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Private backing field of a slot's skill family. Every Register*Skill method writes its
        /// new family through it, and RegisterSkills checks it for null before any slot is touched.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill).GetField(
            "_skillFamily",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Seeker's HUD overlay handle. SeekerControllerOnEnable reads it with ?., so if the field
        /// is missing the overlay removal is skipped instead of throwing.
        /// </summary>
        private static readonly FieldInfo SeekerOverlayControllerField = typeof(SeekerController).GetField(
            "overlayController",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Holds one ghost material per source material, keyed by Unity instance ID, so renderers
        /// sharing a material also share its ghost copy and repeated calls allocate nothing new.
        /// Nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<int, Material> GhostMaterialCache =
            new Dictionary<int, Material>();
        /// <summary>
        /// True while the hooks below are subscribed. It keeps repeated Register calls from
        /// subscribing twice and lets Uninstall return early when nothing is attached.
        /// </summary>
        private static bool installed;

        /// <summary>
        /// Order matters here. Language tokens and icons come before the skill defs that reference
        /// them, and the buff comes before anything that checks ResonanceBuffDef.
        /// RegisterSoulRoamAssets must run before ResonatorPossessionModule.Register, which
        /// receives SoulRoamVehiclePrefab. The Register helpers in this class throw on a missing
        /// asset or failed content registration, so a broken step stops registration before the
        /// hooks are attached. ResonatorNetworkStates.Prepare runs after every component has been
        /// added to the body prefab.
        /// </summary>
        internal static void Register(GameObject bodyPrefab, ManualLogSource logger)
        {
            RegisterLanguageTokens();
            RegisterSkillIcons();
            RegisterResonanceBuff();
            RegisterProjectile();
            RegisterEchoSoulAssets(bodyPrefab);
            RegisterSoulRoamAssets();
            ResonatorPossessionModule.Register(SoulRoamVehiclePrefab, logger);
            RegisterSoulDomainAssets();
            RegisterSoulBeamAssets();
            RegisterCrosshair(bodyPrefab);
            RegisterSkills(bodyPrefab);
            ResonatorNetworkStates.Prepare(bodyPrefab, logger);

            // Content is rebuilt on each call, but the hooks are attached only once.
            if (!installed)
            {
                On.EntityStates.Seeker.SpiritPunch.OnEnter += SpiritPunchOnEnter;
                On.EntityStates.Seeker.SojournBase.OnEnter += SojournBaseOnEnter;
                On.RoR2.SeekerController.OnEnable += SeekerControllerOnEnable;
                On.RoR2.SeekerController.Start += SeekerControllerStart;
                On.RoR2.SeekerController.FixedUpdate += SeekerControllerFixedUpdate;
                On.RoR2.SojournVehicle.OnFixedUpdateForTenthSecond += SojournVehicleOnFixedUpdateForTenthSecond;
                On.RoR2.SojournVehicle.EndSojournVehicle += SojournVehicleEndSojournVehicle;
                On.RoR2.HealthComponent.TakeDamageProcess += HealthComponentTakeDamageProcess;
                GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
                GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
                RecalculateStatsAPI.GetStatCoefficients += ApplyEchoGhostStats;
                // Audit is deferred to onLoad, after the game's catalogs have loaded, instead of
                // running during registration.
                RoR2Application.onLoad += ResonatorNetworkStates.Audit;
                installed = true;
            }

            logger.LogInfo(
                "Registered Resonator's default and alternate skills, plus Resonance.");
        }

        /// <summary>
        /// Detaches exactly the handlers Register attached, plus the possession module's own.
        /// Prefabs, the buff and the skill content registered earlier stay in place.
        /// </summary>
        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            On.EntityStates.Seeker.SpiritPunch.OnEnter -= SpiritPunchOnEnter;
            On.EntityStates.Seeker.SojournBase.OnEnter -= SojournBaseOnEnter;
            On.RoR2.SeekerController.OnEnable -= SeekerControllerOnEnable;
            On.RoR2.SeekerController.Start -= SeekerControllerStart;
            On.RoR2.SeekerController.FixedUpdate -= SeekerControllerFixedUpdate;
            On.RoR2.SojournVehicle.OnFixedUpdateForTenthSecond -= SojournVehicleOnFixedUpdateForTenthSecond;
            On.RoR2.SojournVehicle.EndSojournVehicle -= SojournVehicleEndSojournVehicle;
            On.RoR2.HealthComponent.TakeDamageProcess -= HealthComponentTakeDamageProcess;
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            RecalculateStatsAPI.GetStatCoefficients -= ApplyEchoGhostStats;
            RoR2Application.onLoad -= ResonatorNetworkStates.Audit;
            ResonatorPossessionModule.Uninstall();
            installed = false;
        }

        /// <summary>
        /// Returns 0 for a missing body or before the buff exists. Otherwise it returns the buff
        /// count capped at 1000 units, so any stacks above the cap read as exactly full.
        /// </summary>
        internal static int GetResonanceUnits(CharacterBody body)
        {
            if (!body || !ResonanceBuffDef)
            {
                return 0;
            }

            return Mathf.Min(body.GetBuffCount(ResonanceBuffDef), MaxResonanceUnits);
        }

        /// <summary>
        /// Converts units to points; for example, 37 units become 3.7 Resonance.
        /// </summary>
        internal static float GetResonance(CharacterBody body)
        {
            return GetResonanceUnits(body) / (float)ResonanceUnitsPerPoint;
        }

        /// <summary>
        /// Rounds the gain to whole units and trims it to the room left under the cap. For example,
        /// at 995 units adding 0.8 gives round(8) = 8, trimmed to 1000 - 995 = 5, ending at 1000.
        /// Gains under 0.05 round to 0 units and change nothing, and non-positive amounts return
        /// early.
        /// </summary>
        internal static void AddResonance(CharacterBody body, float amount)
        {
            BuffDef buffDef = ResonanceBuffDef;
            if (!body || !buffDef || amount <= 0f)
            {
                return;
            }

            // GetResonanceUnits already caps at 1000, so MaxResonanceUnits - currentUnits is never
            // negative and a gain can never lower the count.
            int currentUnits = GetResonanceUnits(body);
            int gainedUnits = Mathf.Min(
                Mathf.RoundToInt(amount * ResonanceUnitsPerPoint),
                MaxResonanceUnits - currentUnits);
            body.SetBuffCount(buffDef.buffIndex, currentUnits + gainedUnits);
        }

        /// <summary>
        /// Spends all or nothing: the count is lowered only when the full rounded amount is
        /// available. For example, spending 10 needs 100 units; at 99 units it returns false and
        /// leaves the count untouched. Amounts under 0.05 round to 0 units and also return false,
        /// so a zero-cost spend never succeeds.
        /// </summary>
        internal static bool TrySpendResonance(CharacterBody body, float amount)
        {
            BuffDef buffDef = ResonanceBuffDef;
            if (!body || !buffDef || amount <= 0f)
            {
                return false;
            }

            int requiredUnits = Mathf.RoundToInt(amount * ResonanceUnitsPerPoint);
            int currentUnits = GetResonanceUnits(body);
            if (requiredUnits <= 0 || currentUnits < requiredUnits)
            {
                return false;
            }

            body.SetBuffCount(buffDef.buffIndex, currentUnits - requiredUnits);
            return true;
        }

        /// <summary>
        /// Returns the Resonance that was held, in points (1000 units gives 100), then zeros the
        /// buff. Callers get the capped value because GetResonance reads through the 1000-unit cap.
        /// </summary>
        internal static float ConsumeAllResonance(CharacterBody body)
        {
            BuffDef buffDef = ResonanceBuffDef;
            if (!body || !buffDef)
            {
                return 0f;
            }

            float consumed = GetResonance(body);
            body.SetBuffCount(buffDef.buffIndex, 0);
            return consumed;
        }

        /// <summary>
        /// Matches by name prefix because instantiated bodies carry Unity's "(Clone)" suffix after
        /// the prefab name. Any object whose name begins with the prefab's name counts. The result
        /// is false for a null body or before the body prefab exists.
        /// </summary>
        private static bool IsResonator(CharacterBody body)
        {
            return body && ResonatorPrototypeModule.BodyPrefab
                && body.gameObject.name.StartsWith(
                    ResonatorPrototypeModule.BodyPrefab.name, StringComparison.Ordinal);
        }

        /// <summary>
        /// The Resonator check is made before orig, from the body the state runs on. After orig,
        /// the projectiles, coefficients and buff scaling are overwritten, so a Resonator fires the
        /// Resonant Impact projectile at 200% for both the normal and combo shots, matching the
        /// description text. Seeker bodies keep orig's values, and so does a Resonator if
        /// ProjectilePrefab was never built.
        /// </summary>
        private static void SpiritPunchOnEnter(
            On.EntityStates.Seeker.SpiritPunch.orig_OnEnter orig,
            SpiritPunch self)
        {
            bool useResonanceProjectile = IsResonator(
                self.outer ? self.outer.GetComponent<CharacterBody>() : null);
            orig(self);

            if (ProjectilePrefab && useResonanceProjectile)
            {
                self.projectilePrefab = ProjectilePrefab;
                self.projectileFinisherPrefab = ProjectilePrefab;
                self.damageCoefficient = 2f;
                self.comboDamageCoefficient = 2f;
                self.procCoefficient = 1f;
                self.dmgBuffIncrease = 0f;
            }
        }

        /// <summary>
        /// orig runs first, so whatever it stored in overlayController is already there to be
        /// removed.
        /// </summary>
        private static void SeekerControllerOnEnable(
            On.RoR2.SeekerController.orig_OnEnable orig,
            SeekerController self)
        {
            orig(self);
            if (!IsResonator(self.GetComponent<CharacterBody>()))
            {
                return;
            }

            // Remove Seeker's own HUD overlay so Resonator's UI controller is the only one in charge.
            OverlayController overlay = SeekerOverlayControllerField
                ?.GetValue(self) as OverlayController;
            if (overlay != null)
            {
                HudOverlayManager.RemoveOverlay(overlay);
                // Clearing the field stops the controller from holding an overlay that the manager
                // no longer tracks.
                SeekerOverlayControllerField.SetValue(self, null);
            }
        }

        /// <summary>
        /// For Resonator bodies the stock Start is skipped entirely, while OnEnable above still
        /// runs. Other bodies are unaffected.
        /// </summary>
        private static void SeekerControllerStart(
            On.RoR2.SeekerController.orig_Start orig,
            SeekerController self)
        {
            if (!IsResonator(self.GetComponent<CharacterBody>()))
            {
                orig(self);
            }
        }

        /// <summary>
        /// Same gate for FixedUpdate, so Seeker's per-tick controller logic never runs on a
        /// Resonator body.
        /// </summary>
        private static void SeekerControllerFixedUpdate(
            On.RoR2.SeekerController.orig_FixedUpdate orig,
            SeekerController self)
        {
            if (!IsResonator(self.GetComponent<CharacterBody>()))
            {
                orig(self);
            }
        }

        /// <summary>
        /// Only Resonator bodies are redirected, and only when SoulRoamVehiclePrefab exists, even
        /// for the possession state. The replacement is installed before orig, so it is already in
        /// place when the stock OnEnter runs. ResonatorPossessionState gets the possession module's
        /// vehicle; any other Sojourn state gets the Soul Roam vehicle.
        /// </summary>
        private static void SojournBaseOnEnter(
            On.EntityStates.Seeker.SojournBase.orig_OnEnter orig,
            SojournBase self)
        {
            CharacterBody body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
            if (SoulRoamVehiclePrefab && IsResonator(body))
            {
                // Point the state at Resonator's own vehicle prefab by direct reference.
                self.vehiclePrefab = new RoR2.AsyncManagement.EntityStateGameObject();
                self.vehiclePrefab.SetDirectRef(
                    self is ResonatorPossessionState
                        ? ResonatorPossessionModule.VehiclePrefab
                        : SoulRoamVehiclePrefab,
                    true);
            }

            orig(self);
        }

        private static void SojournVehicleOnFixedUpdateForTenthSecond(
            On.RoR2.SojournVehicle.orig_OnFixedUpdateForTenthSecond orig,
            SojournVehicle self)
        {
            if (self.GetComponent<ResonatorSoulRoamVehicleController>())
            {
                // Soul Roam handles its own upkeep; other Sojourn vehicles keep the stock callback.
                return;
            }

            orig(self);
        }

        /// <summary>
        /// Handles three cases by vehicle type. A possession vehicle skips the stock end completely
        /// and only sets doesExitVehicle on the passenger's SeekerController. A plain Sojourn
        /// vehicle runs orig untouched. A Soul Roam vehicle runs orig with IsDetonating raised.
        /// </summary>
        private static void SojournVehicleEndSojournVehicle(
            On.RoR2.SojournVehicle.orig_EndSojournVehicle orig,
            SojournVehicle self)
        {
            if (self.GetComponent<ResonatorPossessionController>())
            {
                CharacterBody passengerBody = self.GetComponent<VehicleSeat>().currentPassengerBody;
                if (passengerBody && passengerBody.TryGetComponent(out SeekerController seekerController))
                {
                    seekerController.doesExitVehicle = true;
                }
                return;
            }

            ResonatorSoulRoamVehicleController controller =
                self.GetComponent<ResonatorSoulRoamVehicleController>();
            if (!controller)
            {
                orig(self);
                return;
            }

            // Damage reported while orig runs, with this vehicle as inflictor, sees IsDetonating
            // true, and OnServerDamageDealt turns that into 4 Resonance per hit. The finally block
            // lowers the flag even if orig throws, so later damage from the vehicle isn't counted
            // as a detonation.
            controller.IsDetonating = true;
            try
            {
                orig(self);
            }
            finally
            {
                controller.IsDetonating = false;
            }
        }

        /// <summary>
        /// Reports with no damage, no attacker body or a same-team victim are ignored. The branches
        /// are exclusive and checked in order. A Soul Roam detonation by a Resonator grants 4. A
        /// hit whose inflictor carries ResonanceProjectileAcceleration grants the attacker 0.8.
        /// Anything else grants 0.2 to the Resonator that owns the attacking ghost or summon, if
        /// there is one.
        /// </summary>
        private static void OnServerDamageDealt(DamageReport damageReport)
        {
            if (damageReport.damageDealt <= 0f || !damageReport.attackerBody
                || damageReport.attackerTeamIndex == damageReport.victimTeamIndex)
            {
                return;
            }

            GameObject inflictor = damageReport.damageInfo.inflictor;
            ResonatorSoulRoamVehicleController roamController = inflictor
                ? inflictor.GetComponent<ResonatorSoulRoamVehicleController>()
                : null;
            // A Soul Roam vehicle whose attacker is not a Resonator falls through to the two
            // checks below instead of stopping here.
            if (roamController?.IsDetonating == true
                && IsResonator(damageReport.attackerBody))
            {
                AddResonance(damageReport.attackerBody, 4f);
            }
            else if (inflictor
                && inflictor.GetComponent<ResonanceProjectileAcceleration>())
            {
                AddResonance(damageReport.attackerBody, 0.8f);
            }
            else
            {
                // For the Resonator's own non-projectile hits this yields null unless its master
                // has a ghost controller or the Ghost item, so those hits grant nothing.
                CharacterMaster ownerMaster = GetResonatorGhostOwner(damageReport.attackerBody.master);
                if (ownerMaster && IsResonator(ownerMaster.GetBody()))
                {
                    // Each hit by a Resonator ghost or summon feeds its owner's Resonance.
                    AddResonance(ownerMaster.GetBody(), 0.2f);
                }
            }
        }

        /// <summary>
        /// Server-only kill reward of 3 Resonance. It goes to whichever Resonator is behind the
        /// killer: the Resonator itself, one of its ghosts or summons, or any minion up to eight
        /// owners away. Same-team kills are ignored, and AddResonance does nothing if the resolved
        /// owner has no body.
        /// </summary>
        private static void OnCharacterDeath(DamageReport damageReport)
        {
            if (!NetworkServer.active || !damageReport.attackerBody
                || damageReport.attackerTeamIndex == damageReport.victimTeamIndex)
            {
                return;
            }

            CharacterMaster ownerMaster = ResolveResonatorCombatOwner(
                damageReport.attackerBody.master);
            if (ownerMaster)
            {
                AddResonance(ownerMaster.GetBody(), 3f);
            }
        }

        /// <summary>
        /// Server-only. Before the stock damage processing runs, damage from a Resonator ghost or
        /// summon to its owner's marked target is doubled, so everything orig does acts on the
        /// doubled value. For example, a 50-damage ghost hit on the marked enemy enters orig as
        /// 100. The Resonator's own hits are not doubled, because the owner lookup only resolves
        /// ghosts and summons.
        /// </summary>
        private static void HealthComponentTakeDamageProcess(
            On.RoR2.HealthComponent.orig_TakeDamageProcess orig,
            HealthComponent self,
            DamageInfo damageInfo)
        {
            if (NetworkServer.active && self && self.body && damageInfo.attacker)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                // An attacker without a CharacterBody gives a null attackerBody;
                // GetResonatorGhostOwner then returns null and no mark check happens.
                CharacterMaster ownerMaster = GetResonatorGhostOwner(attackerBody?.master);
                CharacterBody ownerBody = ownerMaster ? ownerMaster.GetBody() : null;
                ResonatorMarkedTargetController markController = ownerBody
                    ? ownerBody.GetComponent<ResonatorMarkedTargetController>()
                    : null;
                if (markController?.IsMarkedTarget(self.body) == true)
                {
                    damageInfo.damage *= 2f;
                }
            }

            orig(self, damageInfo);
        }

        /// <summary>
        /// Registers each skill's English text plus a zh-CN translation. The numbers in these
        /// strings are typed by hand and read no constants. A balance change in code, such as the
        /// 200% primary, the 0.8 and 0.2 gains, 15% per point, 1 to 60 second ghosts or the
        /// 10-point costs, needs the matching edit here in both languages.
        /// </summary>
        private static void RegisterLanguageTokens()
        {
            AddSkillLanguage(
                PrimaryNameToken,
                PrimaryDescriptionToken,
                "Resonant Impact",
                "谐振冲击",
                "Fire an accelerating spirit bolt for <style=cIsDamage>200% damage</style> and <style=cIsUtility>0.8 Resonance</style> on hit. Passing through your summons or ghosts spends <style=cIsUtility>0.5 Resonance</style> to heal them for <style=cIsHealing>10% of maximum health</style>.",
                "发射加速的灵体弹，造成<style=cIsDamage>200%伤害</style>，命中敌人获得<style=cIsUtility>0.8共鸣</style>。穿过自己的回响召唤物或幽灵时，消耗<style=cIsUtility>0.5共鸣</style>，治疗其<style=cIsHealing>10%最大生命值</style>。");
            AddSkillLanguage(
                PassiveNameToken,
                PassiveDescriptionToken,
                "Resonance",
                "共鸣",
                "Begin with a <style=cIsUtility>Happiest Mask</style>. Your skills summon ghosts with <style=cIsDamage>240% base damage</style>.",
                "开局携带一个<style=cIsUtility>快乐面具</style>。技能召唤的幽灵拥有<style=cIsDamage>240%基础伤害</style>。");
            AddSkillLanguage(
                ManifestationNameToken,
                ManifestationDescriptionToken,
                "Manifestation",
                "具现",
                "Begin with a <style=cIsUtility>Happiest Mask</style>. Your skills summon corporeal allies with <style=cIsHealth>20% base health</style> and <style=cIsDamage>150% base damage</style>, without natural decay.",
                "开局携带一个<style=cIsUtility>快乐面具</style>。你的技能召唤拥有<style=cIsHealth>20%基础生命值</style>和<style=cIsDamage>150%基础伤害</style>的实体，不会自然衰减。");
            AddSkillLanguage(
                SecondaryNameToken,
                SecondaryDescriptionToken,
                "Echo Soulbind",
                "回响牵魂",
                "Hold to target an enemy. Release to spend <style=cIsUtility>all Resonance</style>, dealing <style=cIsDamage>15% damage per point</style> and summoning its echo. Ghosts last <style=cIsUtility>1–60 seconds</style>, increasing with Resonance spent.",
                "按住锁定敌人，松开消耗<style=cIsUtility>全部共鸣</style>，每点造成<style=cIsDamage>15%伤害</style>，并召唤其回响。幽灵存续<style=cIsUtility>1～60秒</style>，随消耗共鸣增加。");
            AddSkillLanguage(
                EmpathicLockNameToken,
                EmpathicLockDescriptionToken,
                "Empathic Lock",
                "共感锁定",
                "Hold to target an enemy. Release to mark it for <style=cIsUtility>60 seconds</style>, directing your summons and ghosts to attack it for <style=cIsDamage>100% bonus damage</style>. Death while marked summons its echo. Ghosts last <style=cIsUtility>60 seconds</style>. Only one mark at a time.",
                "按住锁定敌人，松开标记<style=cIsUtility>60秒</style>。自己的回响召唤物和幽灵优先攻击目标，造成<style=cIsDamage>100%额外伤害</style>。标记目标死亡时召唤其回响；幽灵存续<style=cIsUtility>60秒</style>。限一个标记。");
            AddSkillLanguage(
                UtilityNameToken,
                UtilityDescriptionToken,
                "Soul Roam",
                "魂灵游",
                "Fly as a spirit for <style=cIsUtility>2 Resonance per second</style>. Reactivate or run out of Resonance to explode for <style=cIsDamage>800% damage</style>, gaining <style=cIsUtility>4 Resonance per enemy hit</style>. Touch your ghosts to pause decay for <style=cIsUtility>8 seconds</style>.",
                "化为魂灵飞行，每秒消耗<style=cIsUtility>2共鸣</style>。再次使用或耗尽时爆炸，造成<style=cIsDamage>800%伤害</style>，每命中一名敌人获得<style=cIsUtility>4共鸣</style>。触碰自己的幽灵可暂停衰减<style=cIsUtility>8秒</style>。");
            AddSkillLanguage(
                SpecialNameToken,
                SpecialDescriptionToken,
                "Soul Domain",
                "亡魂领域",
                "Create a <style=cIsUtility>20m-radius domain</style> for <style=cIsUtility>12 seconds</style>. Each enemy death inside spends <style=cIsUtility>10 Resonance</style> to summon its echo, if you can afford it. Ghosts last <style=cIsUtility>30 seconds</style>.",
                "展开半径<style=cIsUtility>20米</style>、持续<style=cIsUtility>12秒</style>的领域。域内敌人死亡时，消耗<style=cIsUtility>10共鸣</style>召唤其回响；共鸣不足时不召唤。幽灵存续<style=cIsUtility>30秒</style>。");
            AddSkillLanguage(
                SoulBeamNameToken,
                SoulBeamDescriptionToken,
                "Soul-Brewing Beam",
                "酝魂光束",
                "Fire a non-piercing beam for <style=cIsDamage>2000% damage</style>. On enemy hit, spend <style=cIsUtility>10 Resonance</style> to summon its echo, if you can afford it. Ghosts last <style=cIsUtility>60 seconds</style>. Hitting your ghost <style=cIsHealing>permanently stops its decay</style>.",
                "发射不可穿透的光束，造成<style=cIsDamage>2000%伤害</style>。命中敌人且共鸣足够时，消耗<style=cIsUtility>10共鸣</style>召唤其回响；幽灵存续<style=cIsUtility>60秒</style>。击中自己的幽灵可<style=cIsHealing>永久停止衰减</style>。");

            // Keyword entries appear under any skill that lists them in keywordTokens. The call
            // without a language argument sets the default text, and the call with "zh-CN" sets
            // the translation.
            LanguageAPI.Add(
                SummonKeywordToken,
                "<style=cKeywordName>Resonance Summons</style><style=cSub>Skill-created copies inherit your items and equipment, retaining the target's elite aspects. Your passive determines their form. Ghosts lose health over time; healing or pausing decay extends their listed lifetime. Corporeal summons do not decay.</style>");
            LanguageAPI.Add(
                SummonKeywordToken,
                "<style=cKeywordName>回响召唤物</style><style=cSub>技能召唤的副本继承你的物品、装备和目标的精英状态，形态由被动决定。幽灵持续流失生命，治疗或暂停衰减可延长所示存续时间；实体不会自然衰减。</style>",
                "zh-CN");

            LanguageAPI.Add(
                ResonanceKeywordToken,
                "<style=cKeywordName>Resonance</style><style=cSub>Store up to 100 Resonance. Your summons and ghosts grant 0.2 per hit. Kills by you or your minions grant 3.</style>");
            LanguageAPI.Add(
                ResonanceKeywordToken,
                "<style=cKeywordName>共鸣</style><style=cSub>上限100点。自己的回响召唤物或幽灵每次命中获得0.2点；自己或随从每次击杀获得3点。</style>",
                "zh-CN");
        }

        /// <summary>
        /// Adds a name token and a description token in two languages, four LanguageAPI entries in
        /// all.
        /// </summary>
        private static void AddSkillLanguage(
            string nameToken,
            string descriptionToken,
            string englishName,
            string chineseName,
            string englishDescription,
            string chineseDescription)
        {
            LanguageAPI.Add(nameToken, englishName);
            LanguageAPI.Add(nameToken, chineseName, "zh-CN");
            LanguageAPI.Add(descriptionToken, englishDescription);
            LanguageAPI.Add(descriptionToken, chineseDescription, "zh-CN");
        }

        /// <summary>
        /// canStack is required because the stack count is the Resonance value itself, and isHidden
        /// keeps up to 1000 stacks out of the buff bar. A failed registration throws, since every
        /// Resonance helper depends on this def.
        /// </summary>
        private static void RegisterResonanceBuff()
        {
            ResonanceBuffDef = ScriptableObject.CreateInstance<BuffDef>();
            ResonanceBuffDef.name = "bdResonatorResonance";
            ResonanceBuffDef.canStack = true;
            ResonanceBuffDef.isHidden = true;
            ResonanceBuffDef.isDebuff = false;
            ResonanceBuffDef.buffColor = new Color(0.25f, 0.78f, 1f, 1f);

            if (!ContentAddition.AddBuffDef(ResonanceBuffDef))
            {
                throw new InvalidOperationException("Could not register the Resonance buff.");
            }
        }

        /// <summary>
        /// Rebuilds the body prefab's skill slots: the passive slot first, then the secondary,
        /// utility and special through their own methods, then the primary inline. SkillFamilyField
        /// is checked before any slot is touched, so a missing field stops registration before any
        /// slot has been swapped. Each new family is written into the slot's private _skillFamily
        /// field through reflection.
        /// </summary>
        private static void RegisterSkills(GameObject bodyPrefab)
        {
            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>()
                ?? throw new InvalidOperationException(
                    "Resonator body has no SkillLocator.");
            if (SkillFamilyField == null)
            {
                throw new MissingFieldException(
                    typeof(GenericSkill).FullName,
                    "_skillFamily");
            }

            ReplaceSeekerPassiveSkillSlot(bodyPrefab, skillLocator);
            RegisterSecondarySkill(skillLocator);
            RegisterUtilitySkill(skillLocator);
            RegisterSpecialSkill(skillLocator);
            GenericSkill primarySlot = skillLocator.primary
                ?? throw new InvalidOperationException(
                    "Resonator body has no primary skill slot.");
            SkillFamily primaryFamily = primarySlot.skillFamily
                ?? throw new InvalidOperationException(
                    "Resonator primary has no skill family.");
            SkillDef sourceSkillDef = primaryFamily.defaultSkillDef
                ?? throw new InvalidOperationException(
                    "Seeker primary family has no default skill.");
            // CopySkillDef keeps Seeker's primary activation state, so Spirit Punch still runs and
            // SpiritPunchOnEnter swaps in the Resonator projectile. The def is a SteppedSkillDef
            // with two steps.
            SteppedSkillDef primarySkillDef = ScriptableObject.CreateInstance<SteppedSkillDef>();
            CopySkillDef(sourceSkillDef, primarySkillDef);
            primarySkillDef.name = "ResonatorBodyResonantImpact";
            primarySkillDef.skillName = "ResonantImpact";
            primarySkillDef.skillNameToken = PrimaryNameToken;
            primarySkillDef.skillDescriptionToken = PrimaryDescriptionToken;
            primarySkillDef.icon = PrimaryIcon;
            int primaryStepCount = 2;
            primarySkillDef.stepCount = primaryStepCount;
            // The step grace period is copied from Seeker's primary when that is also stepped;
            // otherwise 0.5 seconds is used.
            primarySkillDef.stepGraceDuration = sourceSkillDef is SteppedSkillDef sourceStepped
                ? sourceStepped.stepGraceDuration
                : 0.5f;

            SkillFamily resonantImpactFamily = ScriptableObject.CreateInstance<SkillFamily>();
            resonantImpactFamily.name = "ResonatorBodyPrimaryFamily";
            resonantImpactFamily.defaultVariantIndex = 0;
            resonantImpactFamily.variants = new[]
            {
                new SkillFamily.Variant { skillDef = primarySkillDef }
            };

            if (!ContentAddition.AddSkillDef(primarySkillDef)
                || !ContentAddition.AddSkillFamily(resonantImpactFamily))
            {
                throw new InvalidOperationException(
                    "Could not register Resonant Impact's skill content.");
            }

            // The swap happens only after both defs are registered, so a registration failure
            // leaves the slot on Seeker's family.
            SkillFamilyField.SetValue(primarySlot, resonantImpactFamily);
            // The passive now lives in its own GenericSkill slot, set up by
            // ReplaceSeekerPassiveSkillSlot, so the locator's built-in passive entry is disabled
            // and blanked. The value is read, edited and assigned back to the locator.
            SkillLocator.PassiveSkill passive = skillLocator.passiveSkill;
            passive.enabled = false;
            passive.skillNameToken = string.Empty;
            passive.skillDescriptionToken = string.Empty;
            passive.keywordToken = string.Empty;
            passive.icon = null;
            skillLocator.passiveSkill = passive;
        }

        private static void RegisterSecondarySkill(SkillLocator skillLocator)
        {
            GenericSkill secondarySlot = skillLocator.secondary
                ?? throw new InvalidOperationException(
                    "Resonator body has no secondary skill slot.");
            SkillFamily secondaryFamily = secondarySlot.skillFamily
                ?? throw new InvalidOperationException(
                    "Resonator secondary has no skill family.");
            SkillDef sourceSkillDef = secondaryFamily.defaultSkillDef
                ?? throw new InvalidOperationException(
                    "Seeker secondary family has no default skill.");

            // The two fire states are not set on any skill def here, but they are registered too
            // so the entity state catalog knows them. All four registrations must succeed or
            // registration stops.
            SerializableEntityStateType echoSoulState = ContentAddition.AddEntityState<ResonatorEchoSoulLockState>(
                out bool addedState);
            ContentAddition.AddEntityState<ResonatorEchoSoulFireState>(out bool addedFireState);
            SerializableEntityStateType empathicState = ContentAddition.AddEntityState<ResonatorEmpathicLockState>(
                out bool addedEmpathicState);
            ContentAddition.AddEntityState<ResonatorEmpathicLockFireState>(out bool addedEmpathicFireState);
            if (!addedState || !addedFireState || !addedEmpathicState || !addedEmpathicFireState)
            {
                throw new InvalidOperationException(
                    "Could not register Resonator's secondary entity states.");
            }

            // Both secondary variants share this 10-second cooldown, which CreateSingleStockSkill
            // starts only when the skill ends.
            const float echoSoulCooldown = 10f;
            SkillDef echoSoulSkillDef = CreateSingleStockSkill(
                sourceSkillDef,
                "ResonatorBodyEchoSoulbind",
                "EchoSoulbind",
                SecondaryNameToken,
                SecondaryDescriptionToken,
                SecondaryIcon,
                echoSoulState,
                echoSoulCooldown);

            SkillDef empathicLockSkillDef = CreateSingleStockSkill(
                sourceSkillDef,
                "ResonatorBodyEmpathicLock",
                "EmpathicLock",
                EmpathicLockNameToken,
                EmpathicLockDescriptionToken,
                EmpathicLockIcon,
                empathicState,
                echoSoulCooldown);

            // Variant order sets the loadout choice: index 0, Echo Soulbind, is the default and
            // Empathic Lock is the alternative.
            SkillFamily echoSoulFamily = ScriptableObject.CreateInstance<SkillFamily>();
            echoSoulFamily.name = "ResonatorBodySecondaryFamily";
            echoSoulFamily.defaultVariantIndex = 0;
            echoSoulFamily.variants = new[]
            {
                new SkillFamily.Variant { skillDef = echoSoulSkillDef },
                new SkillFamily.Variant { skillDef = empathicLockSkillDef },
            };

            if (!ContentAddition.AddSkillDef(echoSoulSkillDef)
                || !ContentAddition.AddSkillDef(empathicLockSkillDef)
                || !ContentAddition.AddSkillFamily(echoSoulFamily))
            {
                throw new InvalidOperationException(
                    "Could not register Resonator's secondary skill content.");
            }

            SkillFamilyField.SetValue(secondarySlot, echoSoulFamily);
        }

        private static void RegisterUtilitySkill(SkillLocator skillLocator)
        {
            GenericSkill utilitySlot = skillLocator.utility
                ?? throw new InvalidOperationException(
                    "Resonator body has no utility skill slot.");
            SkillFamily utilityFamily = utilitySlot.skillFamily
                ?? throw new InvalidOperationException(
                    "Resonator utility has no skill family.");
            SkillDef sourceSkillDef = utilityFamily.defaultSkillDef
                ?? throw new InvalidOperationException(
                    "Seeker utility family has no default skill.");

            // Soul Roam copies Seeker's utility, activation state included, so the stock utility
            // state runs and only its vehicle is changed by the hooks.
            SkillDef soulRoamSkillDef = ScriptableObject.CreateInstance<SkillDef>();
            CopySkillDef(sourceSkillDef, soulRoamSkillDef);
            soulRoamSkillDef.name = "ResonatorBodySoulRoam";
            soulRoamSkillDef.skillName = "SoulRoam";
            soulRoamSkillDef.skillNameToken = UtilityNameToken;
            soulRoamSkillDef.skillDescriptionToken = UtilityDescriptionToken;
            soulRoamSkillDef.icon = UtilityIcon;

            // Possession is copied from Soul Roam, so it shares Soul Roam's icon, cooldown and
            // stock rules. It differs only in names, tokens, activation state and keyword.
            SkillDef possessionSkillDef = ScriptableObject.CreateInstance<SkillDef>();
            CopySkillDef(soulRoamSkillDef, possessionSkillDef);
            possessionSkillDef.name = "ResonatorBodySoulPossession";
            possessionSkillDef.skillName = "SoulPossession";
            possessionSkillDef.skillNameToken = "RESONATOR_UTILITY_POSSESSION_NAME";
            possessionSkillDef.skillDescriptionToken = "RESONATOR_UTILITY_POSSESSION_DESCRIPTION";
            possessionSkillDef.activationState = ContentAddition.AddEntityState<ResonatorPossessionState>(
                out bool addedPossession);
            possessionSkillDef.keywordTokens = new[] { SummonKeywordToken };
            if (!addedPossession)
            {
                throw new InvalidOperationException("Could not register Soul Possession state.");
            }

            SkillFamily soulRoamFamily = ScriptableObject.CreateInstance<SkillFamily>();
            soulRoamFamily.name = "ResonatorBodyUtilityFamily";
            soulRoamFamily.defaultVariantIndex = 0;
            soulRoamFamily.variants = new[]
            {
                new SkillFamily.Variant { skillDef = soulRoamSkillDef },
                new SkillFamily.Variant { skillDef = possessionSkillDef }
            };
            if (!ContentAddition.AddSkillDef(soulRoamSkillDef)
                || !ContentAddition.AddSkillDef(possessionSkillDef)
                || !ContentAddition.AddSkillFamily(soulRoamFamily))
            {
                throw new InvalidOperationException(
                    "Could not register Soul Roam's skill content.");
            }

            SkillFamilyField.SetValue(utilitySlot, soulRoamFamily);
        }

        private static void RegisterSpecialSkill(SkillLocator skillLocator)
        {
            GenericSkill specialSlot = skillLocator.special
                ?? throw new InvalidOperationException(
                    "Resonator body has no special skill slot.");
            SkillFamily specialFamily = specialSlot.skillFamily
                ?? throw new InvalidOperationException(
                    "Resonator special has no skill family.");
            SkillDef sourceSkillDef = specialFamily.defaultSkillDef
                ?? throw new InvalidOperationException(
                    "Seeker special family has no default skill.");

            // Both specials get a 20-second single charge. Their interrupt priority is set to
            // PrioritySkill, replacing the value copied from Seeker's special.
            SerializableEntityStateType soulDomainState =
                ContentAddition.AddEntityState<ResonatorSoulDomainState>(out bool addedState);
            SerializableEntityStateType soulBeamState =
                ContentAddition.AddEntityState<ResonatorSoulBeamState>(out bool addedBeamState);
            if (!addedState || !addedBeamState)
            {
                throw new InvalidOperationException(
                    "Could not register Resonator's special entity states.");
            }

            SkillDef soulDomainSkillDef = CreateSingleStockSkill(
                sourceSkillDef,
                "ResonatorBodySoulDomain",
                "SoulDomain",
                SpecialNameToken,
                SpecialDescriptionToken,
                SpecialIcon,
                soulDomainState,
                20f);
            SkillDef soulBeamSkillDef = CreateSingleStockSkill(
                sourceSkillDef,
                "ResonatorBodySoulBeam",
                "SoulBeam",
                SoulBeamNameToken,
                SoulBeamDescriptionToken,
                SoulBeamIcon,
                soulBeamState,
                20f);
            soulDomainSkillDef.interruptPriority = InterruptPriority.PrioritySkill;
            soulBeamSkillDef.interruptPriority = InterruptPriority.PrioritySkill;

            SkillFamily soulGuidanceFamily = ScriptableObject.CreateInstance<SkillFamily>();
            soulGuidanceFamily.name = "ResonatorBodySpecialFamily";
            soulGuidanceFamily.defaultVariantIndex = 0;
            soulGuidanceFamily.variants = new[]
            {
                new SkillFamily.Variant { skillDef = soulDomainSkillDef },
                new SkillFamily.Variant { skillDef = soulBeamSkillDef }
            };
            if (!ContentAddition.AddSkillDef(soulDomainSkillDef)
                || !ContentAddition.AddSkillDef(soulBeamSkillDef)
                || !ContentAddition.AddSkillFamily(soulGuidanceFamily))
            {
                throw new InvalidOperationException(
                    "Could not register Resonator's special skill content.");
            }

            SkillFamilyField.SetValue(specialSlot, soulGuidanceFamily);
        }

        /// <summary>
        /// Finds Seeker's passive among the body's GenericSkill components by excluding the four
        /// main slots. A slot matches if its family name contains SeekerBodyPassiveFamily or its
        /// default skill token contains INNER_STRENGTH, case-insensitively. The first match gets a
        /// two-variant family, with Resonance as default and Manifestation as the alternative. A
        /// match without a default skill breaks out of the loop and, like no match at all, throws.
        /// </summary>
        private static SkillDef ReplaceSeekerPassiveSkillSlot(
            GameObject bodyPrefab,
            SkillLocator skillLocator)
        {
            GenericSkill[] skillSlots = bodyPrefab.GetComponents<GenericSkill>();
            foreach (GenericSkill candidate in skillSlots)
            {
                if (candidate == skillLocator.primary
                    || candidate == skillLocator.secondary
                    || candidate == skillLocator.utility
                    || candidate == skillLocator.special)
                {
                    continue;
                }

                SkillFamily family = candidate.skillFamily;
                string familyName = family ? family.name : string.Empty;
                SkillDef skillDef = family ? family.defaultSkillDef : null;
                bool inheritedStrengthPassive = familyName.IndexOf(
                        "SeekerBodyPassiveFamily",
                        StringComparison.OrdinalIgnoreCase) >= 0
                    || (skillDef
                        && !string.IsNullOrEmpty(skillDef.skillNameToken)
                        && skillDef.skillNameToken.IndexOf(
                            "INNER_STRENGTH",
                            StringComparison.OrdinalIgnoreCase) >= 0);
                if (!inheritedStrengthPassive)
                {
                    continue;
                }

                if (!skillDef)
                {
                    break;
                }

                // Both passives copy the matched skill's settings, then take their own tokens,
                // icon and the two keyword entries; isCombatSkill is cleared on both.
                SkillDef resonance = ScriptableObject.CreateInstance<SkillDef>();
                CopySkillDef(skillDef, resonance);
                resonance.name = "ResonatorBodyResonance";
                resonance.skillName = "Resonance";
                resonance.skillNameToken = PassiveNameToken;
                resonance.skillDescriptionToken = PassiveDescriptionToken;
                resonance.icon = PassiveIcon;
                resonance.keywordTokens = new[]
                {
                    ResonanceKeywordToken,
                    SummonKeywordToken
                };
                resonance.isCombatSkill = false;

                SkillDef manifestation = ScriptableObject.CreateInstance<SkillDef>();
                CopySkillDef(skillDef, manifestation);
                manifestation.name = "ResonatorBodyManifestation";
                manifestation.skillName = "Manifestation";
                manifestation.skillNameToken = ManifestationNameToken;
                manifestation.skillDescriptionToken = ManifestationDescriptionToken;
                manifestation.icon = ManifestationIcon;
                manifestation.keywordTokens = new[]
                {
                    ResonanceKeywordToken,
                    SummonKeywordToken
                };
                manifestation.isCombatSkill = false;
                // Stored so UsesManifestation can tell which passive a body has chosen when a
                // ghost is created.
                ManifestationPassiveSkillDef = manifestation;

                SkillFamily passiveFamily = ScriptableObject.CreateInstance<SkillFamily>();
                passiveFamily.name = "ResonatorBodyPassiveFamily";
                passiveFamily.defaultVariantIndex = 0;
                passiveFamily.variants = new[]
                {
                    new SkillFamily.Variant { skillDef = resonance },
                    new SkillFamily.Variant { skillDef = manifestation },
                };

                if (!ContentAddition.AddSkillDef(resonance)
                    || !ContentAddition.AddSkillDef(manifestation)
                    || !ContentAddition.AddSkillFamily(passiveFamily))
                {
                    throw new InvalidOperationException(
                        "Could not register Resonator's passive skill content.");
                }

                SkillFamilyField.SetValue(candidate, passiveFamily);
                return resonance;
            }

            throw new InvalidOperationException(
                "Could not find Seeker's passive skill slot to replace.");
        }

        /// <summary>
        /// Copies the stock, cooldown, activation and flag settings, but not name, skillName,
        /// tokens or step data; callers set those afterwards. keywordTokens is reset to the summon
        /// keyword on every copy instead of being copied. A def that needs other keywords must
        /// overwrite it after this call, as the passives do.
        /// </summary>
        private static void CopySkillDef(SkillDef source, SkillDef destination)
        {
            destination.keywordTokens = new[] { SummonKeywordToken };
            destination.icon = source.icon;
            destination.activationStateMachineName = source.activationStateMachineName;
            destination.activationState = source.activationState;
            destination.interruptPriority = source.interruptPriority;
            destination.baseRechargeInterval = source.baseRechargeInterval;
            destination.baseMaxStock = source.baseMaxStock;
            destination.rechargeStock = source.rechargeStock;
            destination.requiredStock = source.requiredStock;
            destination.stockToConsume = source.stockToConsume;
            destination.attackSpeedBuffsRestockSpeed =
                source.attackSpeedBuffsRestockSpeed;
            destination.attackSpeedBuffsRestockSpeed_Multiplier =
                source.attackSpeedBuffsRestockSpeed_Multiplier;
            destination.resetCooldownTimerOnUse = source.resetCooldownTimerOnUse;
            destination.fullRestockOnAssign = source.fullRestockOnAssign;
            destination.dontAllowPastMaxStocks = source.dontAllowPastMaxStocks;
            destination.beginSkillCooldownOnSkillEnd = source.beginSkillCooldownOnSkillEnd;
            destination.isCooldownBlockedUntilManuallyReset =
                source.isCooldownBlockedUntilManuallyReset;
            destination.cancelSprintingOnActivation = source.cancelSprintingOnActivation;
            destination.forceSprintDuringState = source.forceSprintDuringState;
            destination.canceledFromSprinting = source.canceledFromSprinting;
            destination.isCombatSkill = source.isCombatSkill;
            destination.mustKeyPress = source.mustKeyPress;
            destination.triggeredByPressRelease = source.triggeredByPressRelease;
            destination.autoHandleLuminousShot = source.autoHandleLuminousShot;
            destination.suppressSkillActivation = source.suppressSkillActivation;
            destination.hideStockCount = source.hideStockCount;
            destination.hideCooldown = source.hideCooldown;
        }

        /// <summary>
        /// Builds a single-charge skill from a copied source. One stock is used and restored per
        /// recharge, the cooldown starts when the skill ends, and a fresh key press is required.
        /// </summary>
        private static SkillDef CreateSingleStockSkill(
            SkillDef source,
            string objectName,
            string skillName,
            string nameToken,
            string descriptionToken,
            Sprite icon,
            SerializableEntityStateType activationState,
            float cooldown)
        {
            SkillDef skillDef = ScriptableObject.CreateInstance<SkillDef>();
            CopySkillDef(source, skillDef);
            skillDef.name = objectName;
            skillDef.skillName = skillName;
            skillDef.skillNameToken = nameToken;
            skillDef.skillDescriptionToken = descriptionToken;
            skillDef.icon = icon;
            skillDef.activationState = activationState;
            skillDef.baseRechargeInterval = cooldown;
            skillDef.baseMaxStock = 1;
            skillDef.rechargeStock = 1;
            skillDef.requiredStock = 1;
            skillDef.stockToConsume = 1;
            skillDef.beginSkillCooldownOnSkillEnd = true;
            skillDef.mustKeyPress = true;
            skillDef.triggeredByPressRelease = false;
            return skillDef;
        }

        /// <summary>
        /// Possession ghosts last 60 seconds at the 2.4x ghost multiplier and are not flagged as
        /// Echo Soulbind ghosts.
        /// </summary>
        internal static CharacterBody CreatePossessionSummon(
            CharacterBody target,
            CharacterBody owner)
        {
            return CreateOwnedGhost(target, owner, 60, EchoGhostBaseDamageMultiplier, false);
        }

        /// <summary>
        /// Possession accepts exactly the targets IsEnemyMonster accepts.
        /// </summary>
        internal static bool IsPossessionTarget(CharacterBody owner, CharacterBody target)
        {
            return IsEnemyMonster(owner, target);
        }

        /// <summary>
        /// Resolves the Resonator that owns a ghost or summon master, rejecting a master without an
        /// inventory up front. A recorded owner in ResonatorEchoGhostController wins only while its
        /// current body is a Resonator. Otherwise the master must hold the Ghost item, and its
        /// minion chain is walked. Manifestation summons hold no Ghost item, so they resolve to
        /// null while their owner has no Resonator body.
        /// </summary>
        internal static CharacterMaster GetResonatorGhostOwner(CharacterMaster ghostMaster)
        {
            if (!ghostMaster || !ghostMaster.inventory)
            {
                return null;
            }

            ResonatorEchoGhostController controller = ghostMaster.GetComponent<ResonatorEchoGhostController>();
            CharacterMaster recordedOwner = controller ? controller.OwnerMaster : null;
            if (recordedOwner && IsResonator(recordedOwner.GetBody()))
            {
                return recordedOwner;
            }

            if (ghostMaster.inventory.GetItemCountEffective(RoR2Content.Items.Ghost) <= 0)
            {
                return null;
            }

            return FindResonatorOwner(ghostMaster);
        }

        /// <summary>
        /// Credits kills in order: the Resonator itself, then one of its ghosts or summons, then
        /// any minion whose owner chain reaches a Resonator within eight hops.
        /// </summary>
        private static CharacterMaster ResolveResonatorCombatOwner(CharacterMaster attackerMaster)
        {
            if (!attackerMaster)
            {
                return null;
            }

            if (IsResonator(attackerMaster.GetBody()))
            {
                return attackerMaster;
            }

            CharacterMaster ghostOwner = GetResonatorGhostOwner(attackerMaster);
            if (ghostOwner)
            {
                return ghostOwner;
            }

            // Otherwise walk the minion-owner chain up to a Resonator.
            return FindResonatorOwner(attackerMaster);
        }

        /// <summary>
        /// Follows minionOwnership upward at most eight times and returns the first owner whose
        /// body is a Resonator. It returns null at a master with no owner, at one that owns itself,
        /// or after eight hops. For example, a drone owned by a turret owned by a Resonator
        /// resolves on the second hop.
        /// </summary>
        private static CharacterMaster FindResonatorOwner(CharacterMaster minionMaster)
        {
            const int maximumChainLength = 8;
            CharacterMaster current = minionMaster;
            for (int depth = 0; depth < maximumChainLength && current; depth++)
            {
                CharacterMaster ownerMaster = current.minionOwnership?.ownerMaster;
                if (!ownerMaster || ownerMaster == current)
                {
                    return null;
                }

                if (IsResonator(ownerMaster.GetBody()))
                {
                    return ownerMaster;
                }

                current = ownerMaster;
            }

            return null;
        }

        /// <summary>
        /// Server-only. Rejects dead, player-controlled and non-enemy targets, treating an owner
        /// without a team component as being on the Player team. All Resonance is consumed before
        /// the hit, and both the damage and the ghost lifetime scale with the amount spent.
        /// </summary>
        internal static void ExecuteEchoSoulbind(CharacterBody ownerBody, HurtBox targetHurtBox)
        {
            if (!NetworkServer.active || !ownerBody || !targetHurtBox)
            {
                return;
            }

            HealthComponent healthComponent = targetHurtBox.healthComponent;
            CharacterBody targetBody = healthComponent ? healthComponent.body : null;
            TeamIndex ownerTeam = ownerBody.teamComponent
                ? ownerBody.teamComponent.teamIndex : TeamIndex.Player;
            if (!healthComponent || !healthComponent.alive || !targetBody
                || !targetBody.teamComponent || targetBody.isPlayerControlled
                || !TeamMask.GetEnemyTeams(ownerTeam).HasTeam(targetBody.teamComponent.teamIndex))
            {
                return;
            }

            // Consumption comes first and nothing below refunds it.
            float consumedResonance = ConsumeAllResonance(ownerBody);
            // Damage is 15% of the owner's damage per point consumed. For example, 40 Resonance at
            // 12 damage gives 12 * 0.15 * 40 = 72. With no Resonance the hit still lands, for 0
            // damage.
            DamageInfo damageInfo = new DamageInfo
            {
                attacker = ownerBody.gameObject,
                inflictor = ownerBody.gameObject,
                damage = ownerBody.damage * (0.15f * consumedResonance),
                crit = Util.CheckRoll(ownerBody.crit, ownerBody.master),
                position = targetHurtBox.transform.position,
                force = Vector3.zero,
                procCoefficient = 1f
            };
            damageInfo.procChainMask = default(ProcChainMask);
            damageInfo.damageColorIndex = DamageColorIndex.Default;
            damageInfo.damageType = DamageSource.Secondary;
            // TakeDamage applies the damage only. The two GlobalEventManager calls run the on-hit
            // and hit-anywhere item effects that a standard attack would trigger, with proc
            // coefficient 1.
            healthComponent.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, targetBody.gameObject);
            GlobalEventManager.instance.OnHitAll(damageInfo, targetBody.gameObject);

            const int minimumGhostDuration = 1;
            const int maximumGhostDuration = 60;
            // Mathf.Lerp clamps its fraction to 0 to 1, so the lifetime runs from 1 second at 0
            // Resonance to 60 seconds at 100. For example, 40 Resonance gives 1 + 59 * 0.4 = 24.6,
            // rounded to 25 seconds.
            int ghostDuration = Mathf.RoundToInt(Mathf.Lerp(
                minimumGhostDuration,
                maximumGhostDuration,
                consumedResonance / MaxResonance));
            CreateOwnedGhost(targetBody, ownerBody, ghostDuration, EchoGhostBaseDamageMultiplier, true);
        }

        /// <summary>
        /// Uses the same target checks as Echo Soulbind, but spends no Resonance, spawns nothing
        /// and has no server check. The mark is stored on the owner's
        /// ResonatorMarkedTargetController, which HealthComponentTakeDamageProcess reads. An owner
        /// without that component is left unchanged.
        /// </summary>
        internal static void ExecuteEmpathicLock(CharacterBody ownerBody, HurtBox targetHurtBox)
        {
            if (!ownerBody || !targetHurtBox)
            {
                return;
            }

            HealthComponent healthComponent = targetHurtBox.healthComponent;
            CharacterBody targetBody = healthComponent ? healthComponent.body : null;
            TeamIndex ownerTeam = ownerBody.teamComponent
                ? ownerBody.teamComponent.teamIndex : TeamIndex.Player;
            if (!healthComponent || !healthComponent.alive || !targetBody
                || !targetBody.teamComponent || targetBody.isPlayerControlled
                || !TeamMask.GetEnemyTeams(ownerTeam).HasTeam(targetBody.teamComponent.teamIndex))
            {
                return;
            }

            ownerBody.GetComponent<ResonatorMarkedTargetController>()?.SetMarkedTarget(targetBody);
        }

        /// <summary>
        /// Creates a ghost for a marked target: 60 seconds at 2.4x, flagged as an Echo Soulbind
        /// ghost.
        /// </summary>
        internal static void TryCreateMarkedTargetGhost(CharacterBody ownerBody, CharacterBody targetBody)
        {
            if (!NetworkServer.active || !ownerBody || !targetBody)
            {
                return;
            }

            CreateOwnedGhost(targetBody, ownerBody, 60, EchoGhostBaseDamageMultiplier, true);
        }

        /// <summary>
        /// Server-only. The domain is placed at the owner's feet and its TeamFilter is set to the
        /// owner's team. The controller is initialized with the owner's master before
        /// NetworkServer.Spawn, so the object is fully set up when clients receive it.
        /// </summary>
        internal static void DeploySoulDomain(CharacterBody ownerBody)
        {
            if (!NetworkServer.active || !ownerBody || !ownerBody.master || !SoulDomainPrefab)
            {
                return;
            }

            GameObject domain = UnityEngine.Object.Instantiate(
                SoulDomainPrefab,
                ownerBody.footPosition,
                Quaternion.identity);
            TeamFilter teamFilter = domain.GetComponent<TeamFilter>();
            if (teamFilter && ownerBody.teamComponent)
            {
                teamFilter.teamIndex = ownerBody.teamComponent.teamIndex;
            }

            ResonatorSoulDomainController controller = domain.GetComponent<ResonatorSoulDomainController>()
                ?? throw new InvalidOperationException("Soul Domain prefab has no controller.");
            controller.Initialize(ownerBody.master);
            NetworkServer.Spawn(domain);
        }

        /// <summary>
        /// Spends 10 Resonance before trying to create the 30-second ghost, and refunds it if
        /// creation fails, so a failed summon costs nothing. For example, 35 drops to 25 and
        /// returns to 35 if no ghost is made. Below 10 Resonance nothing happens.
        /// </summary>
        internal static void TryCreateSoulDomainGhost(CharacterBody ownerBody, CharacterBody targetBody)
        {
            if (!NetworkServer.active || !ownerBody || !targetBody || !TrySpendResonance(ownerBody, 10f))
            {
                return;
            }

            if (!CreateOwnedGhost(targetBody, ownerBody, 30, EchoGhostBaseDamageMultiplier, false))
            {
                AddResonance(ownerBody, 10f);
            }
        }

        /// <summary>
        /// Same spend-then-refund pattern as Soul Domain, but with a 60-second ghost.
        /// </summary>
        internal static void TryCreateSoulBeamGhost(CharacterBody ownerBody, CharacterBody targetBody)
        {
            if (!NetworkServer.active || !ownerBody || !targetBody || !TrySpendResonance(ownerBody, 10f))
            {
                return;
            }

            if (!CreateOwnedGhost(targetBody, ownerBody, 60, EchoGhostBaseDamageMultiplier, false))
            {
                AddResonance(ownerBody, 10f);
            }
        }

        /// <summary>
        /// True only for a live, non-player-controlled target on a team hostile to the owner.
        /// Unlike the Echo Soulbind checks, an owner without a team component is rejected instead
        /// of being treated as Player.
        /// </summary>
        internal static bool IsEnemyMonster(CharacterBody ownerBody, CharacterBody targetBody)
        {
            if (!ownerBody || !targetBody || !targetBody.healthComponent
                || !targetBody.healthComponent.alive || targetBody.isPlayerControlled
                || !ownerBody.teamComponent || !targetBody.teamComponent)
            {
                return false;
            }

            return TeamMask.GetEnemyTeams(ownerBody.teamComponent.teamIndex)
                .HasTeam(targetBody.teamComponent.teamIndex);
        }

        /// <summary>
        /// True when the target's master resolves, through GetResonatorGhostOwner, to exactly this
        /// owner's master.
        /// </summary>
        internal static bool IsOwnedGhost(CharacterBody ownerBody, CharacterBody targetBody)
        {
            CharacterMaster targetMaster = targetBody ? targetBody.master : null;
            return ownerBody && ownerBody.master && targetMaster
                && GetResonatorGhostOwner(targetMaster) == ownerBody.master;
        }

        /// <summary>
        /// Server-only; does nothing unless the ghost belongs to this owner and has an inventory.
        /// </summary>
        internal static void StopGhostNaturalDecay(CharacterBody ownerBody, CharacterBody ghostBody)
        {
            if (!NetworkServer.active || !IsOwnedGhost(ownerBody, ghostBody)
                || !ghostBody.master || !ghostBody.master.inventory)
            {
                return;
            }

            // Ghosts without a controller get an inert one so their state stays coherent.
            ResonatorEchoGhostController controller = ghostBody.master
                .GetComponent<ResonatorEchoGhostController>();
            if (!controller)
            {
                controller = ghostBody.master.gameObject.AddComponent<ResonatorEchoGhostController>();
                // Multipliers of 1 keep ApplyEchoGhostStats neutral for this ghost, adding 0
                // damage and 0 health.
                controller.Initialize(ownerBody.master, 1f, 1f, false);
            }

            controller.StopNaturalDecayPermanently();
        }

        /// <summary>
        /// Creates the ghost with Util.TryToCreateGhost, then rebuilds it around the owner. Returns
        /// null when creation fails or the owner has no inventory, which the Soul Domain and Soul
        /// Beam callers use to refund Resonance.
        /// </summary>
        private static CharacterBody CreateOwnedGhost(
            CharacterBody targetBody,
            CharacterBody ownerBody,
            int duration,
            float baseDamageMultiplier,
            bool isEchoSoulbindGhost)
        {
            // Capture the target's elite status before the ghost is created so it can be
            // transferred explicitly.
            bool manifested = UsesManifestation(ownerBody);
            List<BuffDef> eliteBuffs = GetEliteBuffs(targetBody);

            CharacterBody ghostBody = Util.TryToCreateGhost(targetBody, ownerBody, duration);
            if (!ghostBody || !ghostBody.master || !ownerBody.inventory)
            {
                return null;
            }

            // Copy the Resonator's own items and equipment; never the target's.
            Inventory ghostInventory = ghostBody.master.inventory;
            ghostInventory.CleanInventory();
            ghostInventory.CopyItemsFrom(ownerBody.inventory);
            ghostInventory.CopyEquipmentFrom(ownerBody.inventory, true);
            // The Ghost, HealthDecay and BoostDamage items are zeroed, so neither copies from the
            // owner's inventory nor stacks left by ghost creation remain. The controller
            // multiplier sets the damage instead of BoostDamage.
            ghostInventory.ResetItemPermanent(RoR2Content.Items.Ghost.itemIndex);
            ghostInventory.ResetItemPermanent(RoR2Content.Items.HealthDecay.itemIndex);
            ghostInventory.ResetItemPermanent(RoR2Content.Items.BoostDamage.itemIndex);
            // Ghosts get one Ghost item and duration stacks of HealthDecay, for example 30 for a
            // Soul Domain ghost. Manifestation summons get neither, so they carry no Ghost item
            // and no decay.
            if (!manifested)
            {
                ghostInventory.GiveItemPermanent(RoR2Content.Items.Ghost, 1);
                ghostInventory.GiveItemPermanent(RoR2Content.Items.HealthDecay, duration);
            }

            // Elite buffs are re-applied from the list captured earlier, skipping any the ghost
            // already has, so the ghost keeps the target's elite aspects despite the replaced
            // inventory.
            for (int i = 0; i < eliteBuffs.Count; i++)
            {
                BuffDef eliteBuff = eliteBuffs[i];
                if (!ghostBody.HasBuff(eliteBuff))
                {
                    ghostBody.AddBuff(eliteBuff);
                }
            }

            // Manifestation overrides the caller's multiplier with 1.5x damage and 0.2x health;
            // ghosts take the caller's damage multiplier and full health.
            ghostBody.master.gameObject.AddComponent<ResonatorEchoGhostController>().Initialize(
                ownerBody.master,
                manifested ? ManifestedSummonBaseDamageMultiplier : baseDamageMultiplier,
                manifested ? ManifestedSummonBaseHealthMultiplier : 1f,
                isEchoSoulbindGhost);
            // Forces a stat recalculation so ApplyEchoGhostStats picks up the new controller.
            ghostBody.MarkAllStatsDirty();
            return ghostBody;
        }

        /// <summary>
        /// True when any GenericSkill on the owner currently holds the Manifestation def. False for
        /// a null owner or before that def exists.
        /// </summary>
        private static bool UsesManifestation(CharacterBody ownerBody)
        {
            SkillDef manifestation = ManifestationPassiveSkillDef;
            if (!ownerBody || !manifestation)
            {
                return false;
            }

            foreach (GenericSkill skillSlot in ownerBody.GetComponents<GenericSkill>())
            {
                if (skillSlot.skillDef == manifestation)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects, without duplicates, the passive buff of every catalog elite whose equipment
        /// buff the target currently has. Elites without equipment or a passive buff are skipped.
        /// </summary>
        private static List<BuffDef> GetEliteBuffs(CharacterBody targetBody)
        {
            List<BuffDef> eliteBuffs = new List<BuffDef>();
            for (int eliteIndex = 0; eliteIndex < EliteCatalog.eliteList.Count; eliteIndex++)
            {
                EliteDef eliteDef = EliteCatalog.GetEliteDef(EliteCatalog.eliteList[eliteIndex]);
                BuffDef eliteBuff = eliteDef && eliteDef.eliteEquipmentDef
                    ? eliteDef.eliteEquipmentDef.passiveBuffDef : null;
                if (eliteBuff && targetBody.HasBuff(eliteBuff) && !eliteBuffs.Contains(eliteBuff))
                {
                    eliteBuffs.Add(eliteBuff);
                }
            }

            return eliteBuffs;
        }

        /// <summary>
        /// Runs for every body during stat recalculation, but only bodies whose master has a
        /// ResonatorEchoGhostController are changed. The multipliers are added as offsets and stack
        /// additively with other multiplier bonuses. For example, 2.4 damage gives +1.4 and 0.2
        /// health gives -0.8.
        /// </summary>
        private static void ApplyEchoGhostStats(
            CharacterBody body,
            RecalculateStatsAPI.StatHookEventArgs args)
        {
            ResonatorEchoGhostController controller = body.master
                ? body.master.GetComponent<ResonatorEchoGhostController>() : null;
            if (controller)
            {
                args.damageMultAdd += controller.BaseDamageMultiplier - 1f;
                args.healthMultAdd += controller.BaseHealthMultiplier - 1f;
            }
        }

        /// <summary>
        /// Stops trails, then replaces every material on enabled renderers with a cached, tuned
        /// ghost copy of its blue variant; disabled renderers keep their materials. The first ghost
        /// material found also styles the three wire rings, and no rings are added if no material
        /// was replaced.
        /// </summary>
        private static void ApplyGhostVisuals(GameObject ghost)
        {
            RemoveProjectileTrails(ghost);

            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
            Material wireMaterial = null;
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                if (!renderers[rendererIndex].enabled)
                {
                    continue;
                }

                // sharedMaterials returns a copy of the array, so it is edited in place and
                // assigned back after the loop.
                Material[] materials = renderers[rendererIndex].sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (!material)
                    {
                        continue;
                    }

                    // Instance IDs identify a material object, so distinct materials that share a
                    // name still get separate ghost copies.
                    int sourceId = material.GetInstanceID();
                    if (!GhostMaterialCache.TryGetValue(sourceId, out Material ghostMaterial))
                    {
                        // Keep the effect's original sprites and UVs; the local copy holds the ghost tuning.
                        ghostMaterial = new Material(ResonatorPrototypeModule.GetBlueMaterial(material))
                        {
                            name = material.name + "_ResonatorSpectral"
                        };
                        TuneGhostMaterial(ghostMaterial);
                        GhostMaterialCache[sourceId] = ghostMaterial;
                    }

                    materials[materialIndex] = ghostMaterial;
                    if (!wireMaterial)
                    {
                        wireMaterial = ghostMaterial;
                    }
                }

                renderers[rendererIndex].sharedMaterials = materials;
            }

            if (wireMaterial)
            {
                AddWireRings(ghost.transform, wireMaterial);
            }
        }

        /// <summary>
        /// Turns off trail renderers and particle trail modules. Particle systems whose object name
        /// contains trail, streak or ribbon are fully stopped and cleared, with emission and
        /// rendering off. Particle modules are handles to their system, so setting enabled on the
        /// local copy changes the system itself.
        /// </summary>
        private static void RemoveProjectileTrails(GameObject ghost)
        {
            TrailRenderer[] trailRenderers = ghost.GetComponentsInChildren<TrailRenderer>(true);
            for (int index = 0; index < trailRenderers.Length; index++)
            {
                trailRenderers[index].emitting = false;
                trailRenderers[index].Clear();
                trailRenderers[index].enabled = false;
            }

            ParticleSystem[] particles = ghost.GetComponentsInChildren<ParticleSystem>(true);
            for (int index = 0; index < particles.Length; index++)
            {
                ParticleSystem effect = particles[index];
                ParticleSystem.TrailModule trails = effect.trails;
                if (trails.enabled)
                {
                    trails.enabled = false;
                }

                string effectName = effect.gameObject.name;
                if (effectName.IndexOf("trail", StringComparison.OrdinalIgnoreCase) >= 0
                    || effectName.IndexOf("streak", StringComparison.OrdinalIgnoreCase) >= 0
                    || effectName.IndexOf("ribbon", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.EmissionModule emission = effect.emission;
                    emission.enabled = false;
                    ParticleSystemRenderer effectRenderer =
                        effect.GetComponent<ParticleSystemRenderer>();
                    if (effectRenderer)
                    {
                        effectRenderer.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Swaps every material on every renderer, disabled ones included, for its blue variant
        /// from ResonatorPrototypeModule, without the ghost tuning.
        /// </summary>
        private static void ApplyBlueMaterials(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Material[] materials = renderers[rendererIndex].sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    if (materials[materialIndex])
                    {
                        materials[materialIndex] =
                            ResonatorPrototypeModule.GetBlueMaterial(materials[materialIndex]);
                    }
                }

                renderers[rendererIndex].sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Clones an effect prefab without network registration, tints it blue and adds it to the
        /// effect catalog. A null source returns null, which RegisterSoulBeamAssets treats as
        /// failure.
        /// </summary>
        private static GameObject CloneBlueEffect(GameObject source, string cloneName)
        {
            if (!source)
            {
                return null;
            }

            GameObject clone = PrefabAPI.InstantiateClone(source, cloneName, false);
            ApplyBlueMaterials(clone);
            ApplyPaleBlueEffects(clone);
            ContentAddition.AddEffect(clone);
            return clone;
        }

        /// <summary>
        /// Hides every renderer, particle system and light on the ward except those under the range
        /// indicator. With no range indicator, IsPartOfRangeIndicator returns false and everything
        /// is hidden.
        /// </summary>
        private static void DisableWardVisuals(
            GameObject wardPrefab,
            Transform originalRangeIndicator)
        {
            Renderer[] renderers = wardPrefab.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                if (!IsPartOfRangeIndicator(renderers[index].transform, originalRangeIndicator))
                {
                    renderers[index].enabled = false;
                }
            }

            ParticleSystem[] particles = wardPrefab.GetComponentsInChildren<ParticleSystem>(true);
            for (int index = 0; index < particles.Length; index++)
            {
                if (!IsPartOfRangeIndicator(particles[index].transform, originalRangeIndicator))
                {
                    particles[index].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            Light[] lights = wardPrefab.GetComponentsInChildren<Light>(true);
            for (int index = 0; index < lights.Length; index++)
            {
                if (!IsPartOfRangeIndicator(lights[index].transform, originalRangeIndicator))
                {
                    lights[index].enabled = false;
                }
            }
        }

        /// <summary>
        /// Counts the indicator itself and any of its descendants.
        /// </summary>
        private static bool IsPartOfRangeIndicator(Transform candidate, Transform rangeIndicator)
        {
            return rangeIndicator
                && (candidate == rangeIndicator || candidate.IsChildOf(rangeIndicator));
        }

        /// <summary>
        /// Unlike ApplyGhostVisuals, makes a fresh tuned material for every slot with no cache,
        /// then recolors particles and lights.
        /// </summary>
        private static void ApplySoulRoamGhostVisuals(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Material[] materials = renderers[rendererIndex].sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material source = materials[materialIndex];
                    if (source)
                    {
                        Material ghostMaterial = new Material(
                            ResonatorPrototypeModule.GetBlueMaterial(source))
                        {
                            name = source.name + "_SoulRoamGhost"
                        };
                        // Use the shared clear-blue ghost tuning.
                        TuneGhostMaterial(ghostMaterial);
                        materials[materialIndex] = ghostMaterial;
                    }
                }

                renderers[rendererIndex].sharedMaterials = materials;
            }

            ApplyPaleBlueEffects(prefab);
        }

        /// <summary>
        /// Overwrites the start color of every particle system and the color of every light,
        /// inactive children included. MainModule writes through to its system like the other
        /// particle modules.
        /// </summary>
        private static void ApplyPaleBlueEffects(GameObject prefab)
        {
            Color soulColor = new Color(0.45f, 0.90f, 1f, 0.72f);
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            for (int index = 0; index < systems.Length; index++)
            {
                ParticleSystem.MainModule main = systems[index].main;
                main.startColor = soulColor;
            }

            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            for (int index = 0; index < lights.Length; index++)
            {
                lights[index].color = new Color(0.38f, 0.86f, 1f, 1f);
            }
        }

        /// <summary>
        /// Sets each color property the shader has to the soul blue, keeping 48% of the property's
        /// own alpha; for example, alpha 1 becomes 0.48. It then sets whichever of the four float
        /// properties exist. Shaders lacking these properties are left unchanged.
        /// </summary>
        internal static void TuneGhostMaterial(Material material)
        {
            Color soulColor = new Color(0.25f, 0.82f, 1f, 0.38f);
            string[] colorProperties = { "_Color", "_TintColor", "_EmColor" };
            for (int index = 0; index < colorProperties.Length; index++)
            {
                string property = colorProperties[index];
                if (material.HasProperty(property))
                {
                    Color original = material.GetColor(property);
                    material.SetColor(
                        property,
                        new Color(soulColor.r, soulColor.g, soulColor.b, original.a * 0.48f));
                }
            }

            SetFloatIfPresent(material, "_AlphaBoost", 0.5f);
            SetFloatIfPresent(material, "_FresnelPower", 1.8f);
            SetFloatIfPresent(material, "_FresnelBoost", 2.2f);
            SetFloatIfPresent(material, "_Boost", 1.35f);
        }

        /// <summary>
        /// Adds three looping circles of radius 0.38 in the parent's local space, rotated onto
        /// three perpendicular planes, so they move with the ghost. Each circle has 40 points 9
        /// degrees apart (2π·i/40), and loop joins the last point to the first. Each call makes a
        /// separate tuned copy of the source material.
        /// </summary>
        private static void AddWireRings(Transform parent, Material sourceMaterial)
        {
            Material wireMaterial = new Material(sourceMaterial)
            {
                name = "matResonantImpactWire"
            };
            TuneGhostMaterial(wireMaterial);

            Vector3[] ringRotations =
            {
                Vector3.zero,
                new Vector3(90f, 0f, 0f),
                new Vector3(0f, 90f, 0f)
            };
            for (int ringIndex = 0; ringIndex < ringRotations.Length; ringIndex++)
            {
                GameObject ring = new GameObject($"ResonantWireRing{ringIndex + 1}");
                ring.transform.SetParent(parent, false);
                ring.transform.localRotation = Quaternion.Euler(ringRotations[ringIndex]);

                LineRenderer line = ring.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = 40;
                line.startWidth = 0.018f;
                line.endWidth = 0.018f;
                // sharedMaterial lets all three rings use the one material copy made above.
                line.sharedMaterial = wireMaterial;
                line.startColor = new Color(0.52f, 0.92f, 1f, 0.56f);
                line.endColor = line.startColor;

                for (int pointIndex = 0; pointIndex < line.positionCount; pointIndex++)
                {
                    float angle = (Mathf.PI * 2f * pointIndex) / line.positionCount;
                    line.SetPosition(pointIndex, new Vector3(
                        Mathf.Cos(angle) * 0.38f,
                        Mathf.Sin(angle) * 0.38f,
                        0f));
                }
            }
        }

        private static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        /// <summary>
        /// Depth-first search that checks a node before its children and returns the first
        /// case-insensitive name match, or null.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int childIndex = 0; childIndex < root.childCount; childIndex++)
            {
                Transform descendant = FindDescendant(root.GetChild(childIndex), name);
                if (descendant)
                {
                    return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// Blocks until the addressable loads and throws with the key if nothing came back, so
        /// callers never receive a null asset.
        /// </summary>
        private static T LoadAsset<T>(object address) where T : UnityEngine.Object
        {
            T asset = Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
            if (!asset)
            {
                throw new InvalidOperationException(
                    $"Addressable asset could not be loaded: {address}");
            }

            return asset;
        }

        /// <summary>
        /// Fills the icon properties that the skill registration later copies into each skill def.
        /// </summary>
        private static void RegisterSkillIcons()
        {
            PassiveIcon = Plugin.LoadEmbeddedSprite(
                PassiveIconResourceName,
                "texResonatorPassiveIcon");
            ManifestationIcon = Plugin.LoadEmbeddedSprite(
                ManifestationIconResourceName,
                "texResonatorManifestationIcon");
            PrimaryIcon = Plugin.LoadEmbeddedSprite(
                PrimaryIconResourceName,
                "texResonantImpactIcon");
            SecondaryIcon = Plugin.LoadEmbeddedSprite(
                SecondaryIconResourceName,
                "texEchoSoulbindIcon");
            EmpathicLockIcon = Plugin.LoadEmbeddedSprite(
                EmpathicLockIconResourceName,
                "texEmpathicLockIcon");
            UtilityIcon = Plugin.LoadEmbeddedSprite(
                UtilityIconResourceName,
                "texSoulRoamIcon");
            SpecialIcon = Plugin.LoadEmbeddedSprite(
                SpecialIconResourceName,
                "texSoulDomainIcon");
            SoulBeamIcon = Plugin.LoadEmbeddedSprite(
                SoulBeamIconResourceName,
                "texSoulBeamIcon");
        }

        /// <summary>
        /// Builds the Resonant Impact projectile from Spirit Punch. It uses a local ghost clone for
        /// visuals and a networked projectile clone, with blue impact effects and proc coefficient
        /// 1. The lifetime is stretched to fit an accelerating flight, and the acceleration and
        /// ghost-healing components are added.
        /// </summary>
        private static void RegisterProjectile()
        {
            GameObject sourceProjectile = LoadAsset<GameObject>(SpiritPunchProjectileAddress);
            GameObject projectileGhost = PrefabAPI.InstantiateClone(
                LoadAsset<GameObject>(SpiritPunchGhostAddress),
                "ResonatorResonantImpactGhost",
                false);
            ApplyGhostVisuals(projectileGhost);

            // true registers this clone for networking, since projectiles are replicated; the
            // visual ghost clone above stays local.
            ProjectilePrefab = PrefabAPI.InstantiateClone(
                sourceProjectile,
                "ResonatorResonantImpactProjectile",
                true);
            ProjectileController projectileController =
                ProjectilePrefab.GetComponent<ProjectileController>();
            if (!projectileController)
            {
                throw new InvalidOperationException(
                    "Spirit Punch projectile has no ProjectileController.");
            }

            NativeProjectileGhost.Set(projectileController, projectileGhost);
            projectileController.procCoefficient = 1f;
            ProjectileSimple projectileSimple = ProjectilePrefab.GetComponent<ProjectileSimple>();
            ProjectileImpactExplosion projectileExplosion =
                ProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
            if (projectileExplosion)
            {
                projectileExplosion.impactEffect = CloneBlueEffect(
                    projectileExplosion.impactEffect,
                    "ResonatorResonantImpactHitVFX");
                projectileExplosion.explosionEffect = CloneBlueEffect(
                    projectileExplosion.explosionEffect,
                    "ResonatorResonantImpactExplosionVFX");
                projectileExplosion.blastImpactEffect = CloneBlueEffect(
                    projectileExplosion.blastImpactEffect,
                    "ResonatorResonantImpactBlastHitVFX");
            }

            if (projectileSimple)
            {
                // The original reach is the distance covered under acceleration within the shorter
                // of the two lifetimes. It is capped by the explosion's max distance when that
                // limit is enforced.
                float travelDuration = projectileSimple.lifetime;
                if (projectileExplosion && projectileExplosion.lifetime > 0f)
                {
                    travelDuration = Mathf.Min(
                        travelDuration,
                        projectileExplosion.lifetime);
                }

                // Matches the 28 assigned to acceleratingMovement.acceleration below, and the
                // lifetime math depends on the two staying equal.
                const float acceleration = 28f;
                float finalStepDistance = GetAcceleratingTravelDistance(
                    projectileSimple.desiredForwardSpeed,
                    acceleration,
                    travelDuration);
                if (projectileExplosion && projectileExplosion.destroyOnDistance)
                {
                    finalStepDistance = Mathf.Min(
                        finalStepDistance,
                        projectileExplosion.maxDistance);
                }

                // The reach is multiplied by 2.5 and converted back to a time. For example, an
                // initial speed of 40 and a lifetime of 1 second give 40 + 0.5·28·1 = 54 m, so 135
                // m, which takes (−40 + √(1600 + 2·28·135)) / 28 ≈ 1.99 seconds. Both lifetimes
                // and the distance cap are updated so none of them ends the flight early.
                float projectileDistance = finalStepDistance * 2.5f;
                float extendedDuration = GetTravelTimeForDistance(
                    projectileSimple.desiredForwardSpeed,
                    acceleration,
                    projectileDistance);
                projectileSimple.lifetime = extendedDuration;
                if (projectileExplosion)
                {
                    projectileExplosion.lifetime = extendedDuration;
                    if (projectileExplosion.destroyOnDistance)
                    {
                        projectileExplosion.maxDistance = projectileDistance;
                    }
                }
            }

            // This component type is also the marker OnServerDamageDealt checks on the inflictor
            // to grant 0.8 Resonance per hit.
            ResonanceProjectileAcceleration acceleratingMovement =
                ProjectilePrefab.AddComponent<ResonanceProjectileAcceleration>();
            acceleratingMovement.acceleration = 28f;
            ProjectilePrefab.AddComponent<ResonanceProjectileGhostHealing>();

            if (!ContentAddition.AddProjectile(ProjectilePrefab))
            {
                throw new InvalidOperationException(
                    "Could not register the Resonant Impact projectile.");
            }
        }

        /// <summary>
        /// Makes two clones of the same indicator: the target indicator stays stock, while the
        /// marked indicator is halved in scale and tinted. Each component is reused if the body
        /// already has one and added otherwise, then configured with its indicator.
        /// </summary>
        private static void RegisterEchoSoulAssets(GameObject bodyPrefab)
        {
            GameObject sourceIndicator = LoadAsset<GameObject>(
                DroneTechTargetIndicatorAddress);
            EchoSoulTargetIndicatorPrefab = PrefabAPI.InstantiateClone(
                sourceIndicator,
                "ResonatorEchoSoulTargetIndicator",
                false);
            EchoSoulMarkedIndicatorPrefab = PrefabAPI.InstantiateClone(
                sourceIndicator,
                "ResonatorEchoSoulMarkedIndicator",
                false);
            EchoSoulMarkedIndicatorPrefab.transform.localScale *= 0.5f;
            ApplyBlueMaterials(EchoSoulMarkedIndicatorPrefab);
            ApplyPaleBlueEffects(EchoSoulMarkedIndicatorPrefab);

            ResonatorTargetTracker tracker =
                bodyPrefab.GetComponent<ResonatorTargetTracker>()
                ?? bodyPrefab.AddComponent<ResonatorTargetTracker>();
            tracker.Configure(EchoSoulTargetIndicatorPrefab);
            ResonatorMarkedTargetController markedController =
                bodyPrefab.GetComponent<ResonatorMarkedTargetController>()
                ?? bodyPrefab.AddComponent<ResonatorMarkedTargetController>();
            markedController.Configure(EchoSoulMarkedIndicatorPrefab);
        }

        /// <summary>
        /// Clones the Sojourn vehicle as a networked prefab and sets its blast to a flat 8x
        /// coefficient, matching the 800% in the description. The three extra flight damage fields
        /// are set to zero. A ResonatorSoulRoamVehicleController is added, and
        /// SojournVehicleOnFixedUpdateForTenthSecond and SojournVehicleEndSojournVehicle use it to
        /// recognize this vehicle.
        /// </summary>
        private static void RegisterSoulRoamAssets()
        {
            const float explosionCoefficient = 8f;

            SoulRoamVehiclePrefab = PrefabAPI.InstantiateClone(
                LoadAsset<GameObject>(SojournVehicleAddress),
                "ResonatorSoulRoamVehicle",
                true);
            SojournVehicle vehicle = SoulRoamVehiclePrefab.GetComponent<SojournVehicle>()
                ?? throw new InvalidOperationException(
                    "Seeker's Sojourn vehicle has no SojournVehicle component.");
            VehicleSeat seat = SoulRoamVehiclePrefab.GetComponent<VehicleSeat>()
                ?? throw new InvalidOperationException(
                    "Seeker's Sojourn vehicle has no VehicleSeat component.");
            vehicle.blastDamageCoefficient = explosionCoefficient;
            // With no falloff, every enemy inside the blast takes the full 800%.
            vehicle.blastFalloffModel = BlastAttack.FalloffModel.None;
            vehicle.dmgAddedPerSecond = 0f;
            vehicle.incrementalFlightDamage = 0f;
            vehicle.delayedIncreasedFlightDamage = 0f;
            seat.disableAllCollidersAndHurtboxes = false;
            seat.disableColliders = true;
            SoulRoamVehiclePrefab.AddComponent<ResonatorSoulRoamVehicleController>();
            ApplySoulRoamGhostVisuals(SoulRoamVehiclePrefab);

            // The explosion effect is replaced with a blue, registered clone only when the stock
            // vehicle has one.
            if (vehicle.explosionEffectPrefab)
            {
                GameObject explosionEffect = PrefabAPI.InstantiateClone(
                    vehicle.explosionEffectPrefab,
                    "ResonatorSoulRoamExplosionVFX",
                    false);
                ApplyBlueMaterials(explosionEffect);
                ApplyPaleBlueEffects(explosionEffect);
                vehicle.explosionEffectPrefab = explosionEffect;
                ContentAddition.AddEffect(explosionEffect);
            }
        }

        /// <summary>
        /// Builds the Soul Domain from Warbanner's ward: a sphere with the controller's radius and
        /// duration, no buff and no radius animation. All its visuals are hidden except the range
        /// indicator, which is re-enabled and tinted, and a face orb is added. DisableWardVisuals
        /// runs before the orb is created, so the orb stays visible.
        /// </summary>
        private static void RegisterSoulDomainAssets()
        {
            GameObject sourceWard = LegacyResourcesAPI.Load<GameObject>(
                "Prefabs/NetworkedObjects/WarbannerWard");
            if (!sourceWard)
            {
                throw new InvalidOperationException(
                    "Could not load Warbanner's ward prefab.");
            }

            // true registers the clone for networking, which NetworkServer.Spawn in
            // DeploySoulDomain requires.
            SoulDomainPrefab = PrefabAPI.InstantiateClone(
                sourceWard,
                "ResonatorSoulDomain",
                true);
            BuffWard ward = SoulDomainPrefab.GetComponent<BuffWard>()
                ?? throw new InvalidOperationException(
                    "Warbanner's ward prefab has no BuffWard component.");
            ward.shape = BuffWard.BuffWardShape.Sphere;
            ward.radius = ResonatorSoulDomainController.Radius;
            ward.buffDef = null;
            ward.expires = true;
            ward.expireDuration = ResonatorSoulDomainController.Duration;
            ward.animateRadius = false;
            DisableWardVisuals(SoulDomainPrefab, ward.rangeIndicator);

            // The orb diameter is 2.4 × 1.4 = 3.36, placed 2.6 units above the ward's origin.
            const float faceDiameterAtOriginalScale = 2.4f;
            ResonatorPrototypeModule.CreateFaceOrbVisual(
                SoulDomainPrefab.transform,
                "ResonatorSoulDomainOrb",
                new Vector3(0f, 2.6f, 0f),
                Vector3.zero,
                faceDiameterAtOriginalScale * 1.4f);

            if (ward.rangeIndicator)
            {
                ward.rangeIndicator.gameObject.SetActive(true);
                ApplyBlueMaterials(ward.rangeIndicator.gameObject);
                ApplyPaleBlueEffects(ward.rangeIndicator.gameObject);
            }

            // The controller is added last, and DeploySoulDomain throws if an instance lacks it.
            SoulDomainPrefab.AddComponent<ResonatorSoulDomainController>();
        }

        /// <summary>
        /// Builds three blue beam effects, each cloned from the stock asset and registered as an
        /// effect.
        /// </summary>
        private static void RegisterSoulBeamAssets()
        {
            SoulBeamTracerPrefab = CloneBlueEffect(
                LoadAsset<GameObject>(VoidBeamTracerAddress),
                "ResonatorSoulBeamTracer");
            SoulBeamImpactPrefab = CloneBlueEffect(
                LoadAsset<GameObject>(VoidBeamImpactAddress),
                "ResonatorSoulBeamImpact");
            SoulBeamMuzzleflashPrefab = CloneBlueEffect(
                LoadAsset<GameObject>(VoidBeamMuzzleflashAddress),
                "ResonatorSoulBeamMuzzleflash");

            if (!SoulBeamTracerPrefab || !SoulBeamImpactPrefab || !SoulBeamMuzzleflashPrefab)
            {
                throw new InvalidOperationException(
                    "Could not register Soul-Brewing Beam's effects.");
            }
        }

        /// <summary>
        /// Uses Drifter's crosshair with its Junk UI child hidden. A separate clone of the Junk UI
        /// becomes the Resonance HUD: it gets a ResonanceCrosshairController, becomes the shared
        /// overlay prefab, and is given to a ResonanceHudOverlayController on the body. The
        /// crosshair is written to the body's private default-crosshair field through reflection.
        /// </summary>
        private static void RegisterCrosshair(GameObject bodyPrefab)
        {
            GameObject sourceCrosshair = LoadAsset<GameObject>(DrifterCrosshairAddress);
            GameObject sourceJunkUi = LoadAsset<GameObject>(DrifterJunkUiAddress);
            CharacterBody bodyComponent = bodyPrefab.GetComponent<CharacterBody>()
                ?? throw new InvalidOperationException(
                    "Resonator body has no CharacterBody.");

            GameObject crosshairPrefab = PrefabAPI.InstantiateClone(
                sourceCrosshair,
                "ResonatorCrosshair",
                false);

            // The search is by name and case-insensitive; if no such child exists, the crosshair
            // is used as cloned.
            Transform junkUi = FindDescendant(crosshairPrefab.transform, "Junk UI");
            if (junkUi)
            {
                junkUi.gameObject.SetActive(false);
            }

            GameObject hudPrefab = PrefabAPI.InstantiateClone(
                sourceJunkUi,
                "ResonatorResonanceHud",
                false);
            ResonanceCrosshairController crosshairController =
                hudPrefab.AddComponent<ResonanceCrosshairController>();
            crosshairController.Configure(hudPrefab.transform);
            ResonanceHudOverlayController.SharedOverlayPrefab = hudPrefab;
            ResonanceHudOverlayController hudController =
                bodyPrefab.AddComponent<ResonanceHudOverlayController>();
            hudController.Configure(hudPrefab);

            if (DefaultCrosshairPrefabField == null)
            {
                throw new MissingFieldException(
                    typeof(CharacterBody).FullName,
                    "_defaultCrosshairPrefab");
            }

            DefaultCrosshairPrefabField.SetValue(bodyComponent, crosshairPrefab);
        }

        /// <summary>
        /// Distance under constant acceleration, s = v·t + ½·a·t². For example, v = 40, a = 28 and
        /// t = 1 give 54.
        /// </summary>
        private static float GetAcceleratingTravelDistance(
            float initialSpeed,
            float acceleration,
            float time)
        {
            return (initialSpeed * time) + (0.5f * acceleration * time * time);
        }

        /// <summary>
        /// Inverts the distance formula by taking the positive root of ½·a·t² + v·t − d = 0. For
        /// example, v = 40, a = 28 and d = 135 give about 1.99 seconds. With no acceleration it
        /// falls back to d / v, with v floored at 0.01 so a zero speed doesn't divide by zero.
        /// </summary>
        private static float GetTravelTimeForDistance(
            float initialSpeed,
            float acceleration,
            float distance)
        {
            if (acceleration <= 0f)
            {
                return distance / Mathf.Max(initialSpeed, 0.01f);
            }

            return (-initialSpeed
                + Mathf.Sqrt(
                    (initialSpeed * initialSpeed) + (2f * acceleration * distance)))
                / acceleration;
        }
    }
}
