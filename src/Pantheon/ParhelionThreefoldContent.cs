/*
 * Runs during a Pantheon Rain challenge fight to give the third-phase False Son boss body extra
 * attacks. A per-body controller counts three server-side timers down in FixedUpdate. When the
 * Threefold timer runs out it pushes ParhelionThreefoldState onto the body's "Body" state machine;
 * otherwise it briefly overrides the utility or special slot with a loaded boss SkillDef and fires
 * it. Partway through the cast, that state calls back into the controller, which has
 * ParhelionThreefoldContent spawn a gold orb and a moon orb at angles 180 degrees apart. The orb
 * body, moon projectile and gold effects are built once by the static InitializeAssets chain, and
 * IsAvailable gates every cast and spawn.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    /// <summary>Server-side replay of the original Parhelion's third-phase skills.</summary>
    internal sealed class ParhelionPhaseThreeController : MonoBehaviour
    {
        private const string CorruptedPathsSkillAddress = "RoR2/DLC2/FalseSonBoss/FalseSonBossCorruptedPaths.asset";
        private const string TaintedOfferingSkillAddress = "RoR2/DLC2/FalseSonBoss/FalseSonBossTaintedOffering.asset";
        /// <summary>
        /// The first Threefold cast comes after 25 seconds of active phase-three time, and later
        /// casts come 45 seconds apart.
        /// </summary>
        private const float ThreefoldInitialCooldown = 25f;
        private const float ThreefoldCooldown = 45f;

        /// <summary>
        /// These are static, so every controller instance shares them. They stay null after a
        /// failed load, and TryExecuteOriginalSkill then returns false for them.
        /// </summary>
        private static SkillDef corruptedPathsSkill;
        private static SkillDef taintedOfferingSkill;

        private CharacterBody body;
        private EntityStateMachine bodyStateMachine;
        /// <summary>
        /// The first attempts come after 4 and 8 seconds. The timers only tick while FixedUpdate's
        /// guard passes, so time spent before phase three does not count.
        /// </summary>
        private float corruptedPathsTimer = 4f;
        private float taintedOfferingTimer = 8f;
        private float threefoldTimer = ThreefoldInitialCooldown;

        /// <summary>
        /// Loads both SkillDefs synchronously. If either load throws, both are reset to null, so
        /// the restored skills load all-or-nothing.
        /// </summary>
        internal static void InitializeAssets()
        {
            try
            {
                corruptedPathsSkill = Addressables.LoadAssetAsync<SkillDef>(CorruptedPathsSkillAddress).WaitForCompletion();
                taintedOfferingSkill = Addressables.LoadAssetAsync<SkillDef>(TaintedOfferingSkillAddress).WaitForCompletion();
            }
            catch (Exception exception)
            {
                corruptedPathsSkill = null;
                taintedOfferingSkill = null;
                PantheonModule.Log.LogError("Parhelion's restored phase-three skills could not be loaded; " +
                    $"the Pantheon will remain available. {exception}");
            }

            // This sits after the try/catch, so the Threefold content is attempted even when the
            // skill load failed. That method catches its own exceptions.
            ParhelionThreefoldContent.InitializeAssets();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // This may find nothing this early; FixedUpdate repeats the lookup while the field is
            // still missing.
            bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void FixedUpdate()
        {
            // On clients, on a dead body, or outside the Rain fighting phase, the method returns
            // before the timers change, so all three pause instead of running down.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive ||
                !IsActiveParhelionPhaseThree()) return;

            float delta = Time.fixedDeltaTime;
            corruptedPathsTimer -= delta;
            taintedOfferingTimer -= delta;
            threefoldTimer -= delta;
            if (!bodyStateMachine)
                bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");

            // Threefold has priority over the other skills. After a successful cast the method
            // returns, so no other skill starts in the same tick. If the state machine refuses the
            // cast, the timer stays expired and the cast is retried every tick.
            if (threefoldTimer <= 0f && TryCastThreefold())
            {
                threefoldTimer = ThreefoldCooldown;
                return;
            }

            // At most one original skill starts per tick. If Corrupted Paths is due but fails to
            // execute, control falls through to the Tainted Offering check. A failed skill keeps
            // its timer expired, so it is retried next tick.
            if (corruptedPathsTimer <= 0f && TryExecuteOriginalSkill(body.skillLocator?.utility, corruptedPathsSkill))
                corruptedPathsTimer = GetCooldown(corruptedPathsSkill, 10f);
            else if (taintedOfferingTimer <= 0f && TryExecuteOriginalSkill(body.skillLocator?.special, taintedOfferingSkill))
                taintedOfferingTimer = GetCooldown(taintedOfferingSkill, 12f);
        }

        /// <summary>
        /// Re-checks the phase because the cast state calls this 0.75 seconds after the cast began,
        /// and the fight may have changed phase in between.
        /// </summary>
        internal void SpawnThreefoldPair()
        {
            if (!NetworkServer.active || !IsActiveParhelionPhaseThree()) return;
            ParhelionThreefoldContent.SpawnPair(body);
        }

        /// <summary>
        /// Returns false while a state is already queued or the current state cannot be interrupted
        /// at skill priority. The caller then leaves the timer expired.
        /// </summary>
        private bool TryCastThreefold()
        {
            if (!ParhelionThreefoldContent.IsAvailable || !bodyStateMachine ||
                bodyStateMachine.HasPendingState() || !bodyStateMachine.CanInterruptState(InterruptPriority.PrioritySkill))
                return false;
            bodyStateMachine.SetInterruptState(new ParhelionThreefoldState(), InterruptPriority.PrioritySkill);
            return true;
        }

        /// <summary>
        /// The override lasts only around ExecuteIfReady and is removed straight afterwards, so the
        /// slot goes back to its normal skill. Using the same source and priority for Set and Unset
        /// is what pairs the two calls. The result reports whether the skill actually started.
        /// </summary>
        private bool TryExecuteOriginalSkill(GenericSkill slot, SkillDef skill)
        {
            if (!slot || !skill) return false;
            slot.SetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Contextual);
            bool executed = slot.ExecuteIfReady();
            slot.UnsetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Contextual);
            return executed;
        }

        /// <summary>
        /// All of these must hold: a run controller exists, its challenge is Rain, its phase is
        /// Fighting, and this body is the third-phase boss body.
        /// </summary>
        private bool IsActiveParhelionPhaseThree()
        {
            PantheonRunController controller = PantheonRunController.Instance;
            return controller && controller.Challenge == PantheonChallenge.Rain &&
                   controller.Phase == PantheonPhase.Fighting && PantheonModule.IsFalseSonBossThirdPhaseBody(body);
        }

        /// <summary>
        /// Uses the skill's base recharge interval, but never less than 1 second; for example, an
        /// interval of 0.4 gives 1. When the SkillDef is null, the fallback is used.
        /// </summary>
        private static float GetCooldown(SkillDef skill, float fallback) =>
            skill ? Mathf.Max(1f, skill.baseRechargeInterval) : fallback;
    }

    internal sealed class ParhelionThreefoldState : BaseState
    {
        /// <summary>
        /// The cast lasts 1.5 seconds in total, and the orbs appear halfway through.
        /// </summary>
        private const float Duration = 1.5f;
        private const float SpawnTime = 0.75f;
        private bool spawned;

        public override void OnEnter()
        {
            base.OnEnter();
            // Passing Duration scales the animation's playback rate so the swing fits the whole
            // cast.
            PlayAnimation("FullBody, Override", "ChargeSwing", "ChargeSwing.playbackRate", Duration, 0);
            Util.PlaySound("Play_item_void_boss_spawn", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The spawned flag makes sure one cast spawns only one pair, even though FixedUpdate
            // keeps running after SpawnTime.
            if (!spawned && fixedAge >= SpawnTime)
            {
                spawned = true;
                if (NetworkServer.active) GetComponent<ParhelionPhaseThreeController>()?.SpawnThreefoldPair();
            }
            // Only the authority ends the state, by handing the machine back to its main state.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Because the minimum is skill priority, lower-priority requests cannot cut the cast short
        /// before the orbs spawn.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    internal sealed class ParhelionOrbitOrbDeathState : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // The server destroys the orb's network object as soon as the orb dies. Because this
            // state's minimum priority is Death, no other state can replace it first.
            if (NetworkServer.active) NetworkServer.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    internal static class ParhelionThreefoldContent
    {
        private const string OrbBodyAddress = "RoR2/DLC2/FalseSonBoss/LunarRain.prefab";
        private const string LunarShardProjectileAddress = "RoR2/Base/Brother/LunarShardProjectile.prefab";
        private const string GrenadeProjectileAddress = "RoR2/Base/Commando/CommandoGrenadeProjectile.prefab";
        private const string WarningEffectAddress = "RoR2/Base/Meteor/MeteorStrikePredictionEffect.prefab";
        private const string GoldPillarEffectAddress = "RoR2/DLC2/meridian/DisableSkillsLightning/LightningStrikeImpactEffect.prefab";

        /// <summary>
        /// These are filled in by InitializeAssets. IsAvailable is true only when every build step
        /// succeeded.
        /// </summary>
        internal static GameObject OrbPrefab { get; private set; }
        internal static GameObject MoonProjectilePrefab { get; private set; }
        internal static GameObject GoldWarningEffect { get; private set; }
        internal static GameObject GoldPillarEffect { get; private set; }
        internal static bool IsAvailable { get; private set; }

        internal static void InitializeAssets()
        {
            // Cleared first so that a failed run leaves the content unavailable. Anything built
            // before the failure may still stay assigned.
            IsAvailable = false;
            try
            {
                CreateOrbPrefab();
                CreateMoonProjectile();
                GoldWarningEffect = CloneEffect(WarningEffectAddress, "ParhelionGoldPillarWarning",
                    ParhelionOrbKind.Gold);
                GoldPillarEffect = CloneEffect(GoldPillarEffectAddress, "ParhelionGoldPillarImpact",
                    ParhelionOrbKind.Gold);
                IsAvailable = true;
            }
            catch (Exception exception)
            {
                PantheonModule.Log.LogError("Threefold Parhelion content could not be initialized; " +
                    $"the Pantheon will remain available without that skill. {exception}");
            }
        }

        /// <summary>
        /// Orb health is 7% of the owner's full combined health, with a minimum of 1. For example,
        /// 50,000 gives 3,500 per orb. The anchor is raised by half the diameter plus 0.1, so a 6 m
        /// orb is centred 3.1 m above the owner's feet.
        /// </summary>
        internal static void SpawnPair(CharacterBody owner)
        {
            if (!IsAvailable || !NetworkServer.active || !owner || !OrbPrefab) return;
            float diameter = CalculateOrbDiameter(owner);
            float health = Mathf.Max(1f, owner.healthComponent.fullCombinedHealth * 0.07f);
            Vector3 anchor = owner.footPosition + Vector3.up * (diameter * 0.5f + 0.1f);
            // Both orbs share one anchor. The 0 and 180 degree angles given to their controllers
            // place them on opposite sides.
            SpawnOrb(owner, anchor, 0f, diameter, health, ParhelionOrbKind.Gold);
            SpawnOrb(owner, anchor, 180f, diameter, health, ParhelionOrbKind.Moon);
            PantheonModule.Log.LogInfo($"Parhelion cast Threefold Parhelion: orb health {health:F0}, diameter {diameter:F1}m.");
        }

        private static void SpawnOrb(CharacterBody owner, Vector3 anchor, float angle, float diameter,
                                     float health, ParhelionOrbKind kind)
        {
            // ServerInitialize runs before NetworkServer.Spawn, so the orb is fully configured
            // before it is spawned over the network.
            GameObject instance = UnityEngine.Object.Instantiate(OrbPrefab, anchor, Quaternion.identity);
            instance.GetComponent<ParhelionOrbitOrbController>()
                    .ServerInitialize(owner, anchor, angle, diameter, health, kind);
            NetworkServer.Spawn(instance);
        }

        /// <summary>
        /// Clones the LunarRain prefab as a networked prefab. It hides every original renderer,
        /// particle system and light, sets flat stats, and swaps the hurtboxes for one sphere. Then
        /// it adds a face-orb visual, the custom death state and the orbit controller, and
        /// registers the body.
        /// </summary>
        private static void CreateOrbPrefab()
        {
            OrbPrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(OrbBodyAddress).WaitForCompletion(),
                "ParhelionOrbitOrbBody", true);
            OrbPrefab.name = "ParhelionOrbitOrbBody";
            foreach (Renderer renderer in OrbPrefab.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (ParticleSystem particle in OrbPrefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var emission = particle.emission;
                emission.enabled = false;
            }
            foreach (Light light in OrbPrefab.GetComponentsInChildren<Light>(true)) light.enabled = false;

            CharacterBody body = OrbPrefab.GetComponent<CharacterBody>();
            HealthComponent health = OrbPrefab.GetComponent<HealthComponent>();
            body.baseNameToken = "RESONATORS_PANTHEON_PARHELION_ORB_NAME";
            body.subtitleNameToken = string.Empty;
            // Level scaling is zeroed, so the orb keeps the same base health and damage at every
            // level.
            body.baseMaxHealth = 100f;
            body.levelMaxHealth = 0f;
            body.baseRegen = 0f;
            body.levelRegen = 0f;
            body.baseDamage = 1f;
            body.levelDamage = 0f;

            ModelLocator locator = OrbPrefab.GetComponent<ModelLocator>();
            Transform visualParent = locator && locator.modelTransform ? locator.modelTransform : OrbPrefab.transform;
            HurtBoxGroup group = body.hurtBoxGroup;
            // Prefers the body's own group, then a group on the visual parent, and only adds a new
            // one when neither exists.
            if (!group) group = visualParent.GetComponent<HurtBoxGroup>() ??
                                 visualParent.gameObject.AddComponent<HurtBoxGroup>();
            if (group.hurtBoxes != null)
            {
                foreach (HurtBox original in group.hurtBoxes)
                {
                    // The original hurtboxes and their colliders are switched off, so only the new
                    // sphere can be hit.
                    if (!original) continue;
                    original.enabled = false;
                    Collider originalCollider = original.GetComponent<Collider>();
                    if (originalCollider) originalCollider.enabled = false;
                }
            }
            GameObject hurtBoxObject = new GameObject("ParhelionOrbHurtBox");
            // Because the object is inactive, Awake and OnEnable on the added collider and HurtBox
            // only run at SetActive(true), after every field has been set.
            hurtBoxObject.SetActive(false);
            // entityPrecise is the layer RoR2 uses for hurtboxes, so hit detection can find this
            // collider.
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            hurtBoxObject.transform.SetParent(OrbPrefab.transform, false);
            hurtBoxObject.AddComponent<SphereCollider>().radius = 0.5f;
            HurtBox hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            hurtBox.isSniperTarget = true;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;
            // The group now holds exactly this one hurtbox, at index 0, as both its main hurtbox
            // and its only bullseye.
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            hurtBoxObject.SetActive(true);
            if (locator && locator.modelTransform)
            {
                Transform modelTransform = locator.modelTransform;
                CharacterModel original = modelTransform.GetComponent<CharacterModel>();
                // An empty renderer list keeps CharacterModel from managing the renderers that
                // were just disabled.
                if (original) original.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
                // Assigning null and then the same transform passes the model through
                // ModelLocator's modelTransform setter again.
                locator.modelTransform = null;
                locator.modelTransform = modelTransform;
            }
            GameObject visual = ResonatorPrototypeModule.CreateFaceOrbVisual(visualParent,
                "ParhelionOrbitOrbVisual", Vector3.zero, Vector3.zero, 1f);
            visual.SetActive(true);

            CharacterDeathBehavior deathBehavior = OrbPrefab.GetComponent<CharacterDeathBehavior>();
            // This routes the orb's death to ParhelionOrbitOrbDeathState.
            if (deathBehavior) deathBehavior.deathState = new SerializableEntityStateType(typeof(ParhelionOrbitOrbDeathState));
            OrbPrefab.AddComponent<ParhelionOrbitOrbController>();
            // Throwing here ends InitializeAssets' try block, so IsAvailable stays false.
            if (!ContentAddition.AddBody(OrbPrefab))
                throw new InvalidOperationException("R2API rejected Parhelion's orbit-orb body.");
        }

        /// <summary>
        /// Starts from a networked clone of the Commando grenade. It takes the lunar shard's ghost,
        /// recoloured blue, and the shard's explosion effect. The blast is set to a 2 m radius with
        /// coefficients of 1, and the projectile is destroyed when it hits an enemy or the world.
        /// </summary>
        private static void CreateMoonProjectile()
        {
            GameObject grenade = Addressables.LoadAssetAsync<GameObject>(GrenadeProjectileAddress).WaitForCompletion();
            GameObject moonShard = Addressables.LoadAssetAsync<GameObject>(LunarShardProjectileAddress).WaitForCompletion();
            MoonProjectilePrefab = PrefabAPI.InstantiateClone(grenade, "ParhelionMoonBallisticProjectile", true);
            var controller = MoonProjectilePrefab.GetComponent<RoR2.Projectile.ProjectileController>();
            var shardController = moonShard.GetComponent<RoR2.Projectile.ProjectileController>();
            // Without a shard ghost, the grenade keeps its own ghost.
            if (shardController && shardController.ghostPrefab)
            {
                GameObject ghost = PrefabAPI.InstantiateClone(shardController.ghostPrefab,
                    "ParhelionMoonBallisticGhost", false);
                ApplyColor(ghost, ParhelionOrbKind.Moon);
                controller.ghostPrefab = ghost;
            }
            var explosion = MoonProjectilePrefab.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
            var shardExplosion = moonShard.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
            if (explosion)
            {
                explosion.blastDamageCoefficient = 1f;
                explosion.blastProcCoefficient = 1f;
                explosion.blastRadius = 2f;
                explosion.destroyOnEnemy = true;
                explosion.destroyOnWorld = true;
                if (shardExplosion && shardExplosion.explosionEffect)
                    explosion.explosionEffect = shardExplosion.explosionEffect;
            }
            if (!ContentAddition.AddProjectile(MoonProjectilePrefab))
                throw new InvalidOperationException("R2API rejected Parhelion's moon projectile.");
        }

        /// <summary>
        /// Effects are cloned as non-networked prefabs, recoloured, and then registered. A rejected
        /// registration throws, which aborts InitializeAssets.
        /// </summary>
        private static GameObject CloneEffect(string address, string name, ParhelionOrbKind kind)
        {
            GameObject source = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            GameObject effect = PrefabAPI.InstantiateClone(source, name, false);
            ApplyColor(effect, kind);
            if (!ContentAddition.AddEffect(effect))
                throw new InvalidOperationException($"R2API rejected effect {name}.");
            return effect;
        }

        internal static void ApplyColor(GameObject root, ParhelionOrbKind kind)
        {
            // Components above 1 make these HDR colours, so they read as glowing.
            Color primary = kind == ParhelionOrbKind.Gold
                ? new Color(1.25f, 0.62f, 0.08f, 1f)
                : new Color(0.34f, 0.72f, 1.35f, 1f);
            Color emission = kind == ParhelionOrbKind.Gold
                ? new Color(1.0f, 0.86f, 0.28f, 1f)
                : new Color(0.68f, 0.9f, 1.45f, 1f);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back at the end of the loop.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Empty material slots are left as they are.
                    if (!materials[i]) continue;
                    // Each material is cloned and the clone is edited, so the source asset's
                    // materials stay unchanged.
                    Material clone = new Material(materials[i]);
                    clone.name = $"{materials[i].name}_{kind}_Parhelion";
                    SetMaterialColor(clone, "_Color", primary);
                    SetMaterialColor(clone, "_TintColor", primary);
                    SetMaterialColor(clone, "_EmissionColor", emission);
                    SetMaterialColor(clone, "_EmColor", emission);
                    materials[i] = clone;
                }
                renderer.sharedMaterials = materials;
            }
            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                // Each particle starts with a random colour between primary and emission.
                main.startColor = new ParticleSystem.MinMaxGradient(primary, emission);
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                // Lights are switched on here, unlike the orb prefab's, which CreateOrbPrefab
                // disabled.
                light.enabled = true;
                light.color = emission;
            }
            foreach (Projector projector in root.GetComponentsInChildren<Projector>(true))
            {
                if (!projector.material) continue;
                Material clone = new Material(projector.material);
                SetMaterialColor(clone, "_Color", primary);
                SetMaterialColor(clone, "_TintColor", primary);
                SetMaterialColor(clone, "_EmissionColor", emission);
                projector.material = clone;
            }
        }

        /// <summary>
        /// Properties the shader does not have are skipped, so one call list works across different
        /// shaders.
        /// </summary>
        private static void SetMaterialColor(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) material.SetColor(property, color);
        }

        /// <summary>
        /// Combines the bounds of the active, enabled mesh-type renderers on the owner's model,
        /// then takes half the height, clamped to 2.5–8 m. For example, a 12 m height gives 6 m,
        /// and a 3 m height gives 1.5, which clamps to 2.5. With no model renderers, a
        /// bestFitRadius of 4 gives a height of 8 and a diameter of 4.
        /// </summary>
        private static float CalculateOrbDiameter(CharacterBody owner)
        {
            ModelLocator locator = owner.GetComponent<ModelLocator>();
            Renderer[] renderers = locator && locator.modelTransform
                ? locator.modelTransform.GetComponentsInChildren<Renderer>(false)
                : Array.Empty<Renderer>();
            Bounds bounds = default;
            bool found = false;
            foreach (Renderer renderer in renderers)
            {
                // Particle, trail and line renderers are skipped so effects don't stretch the
                // measured height.
                if (!renderer.enabled || renderer is ParticleSystemRenderer ||
                    renderer is TrailRenderer || renderer is LineRenderer)
                    continue;
                // The first renderer's bounds seed the result. Otherwise encapsulating into a
                // default Bounds would pull the origin into the box.
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else bounds.Encapsulate(renderer.bounds);
            }
            float height = found ? bounds.size.y : owner.bestFitRadius * 2f;
            return Mathf.Clamp(height * 0.5f, 2.5f, 8f);
        }
    }
}
