/*
 * Provides a boss skill state that holds the character in place, waits out a windup, fires one
 * ring of counter-rotating line projectiles recoloured orange-red, and ends after a recovery
 * delay. InitializeAssets must run once beforehand. It loads the two rotating-line projectile
 * prefabs, clones them with recoloured materials, ghosts and particles, and registers the clones
 * as content. At runtime the state borrows timings, sounds, effect prefabs and damage values from
 * the native ult states. One recolouring path is shared by the projectile prefabs and the per-use
 * channel and muzzle effects, and recoloured materials are kept in a static cache keyed by source
 * material and alpha.
 */
using EntityStates;
using EntityStates.BrotherMonster;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty.Pantheon
{
    // Test-only replacement for the native 9 o'clock wave.
    internal sealed class ParhelionPizzaState : BaseState
    {
        private const string LeftProjectileAddress = "RoR2/Base/Brother/BrotherUltLineProjectileRotateLeft.prefab";
        private const string RightProjectileAddress = "RoR2/Base/Brother/BrotherUltLineProjectileRotateRight.prefab";
        private const float PizzaAlphaMultiplier = 1f;
        /// <summary>
        /// The cache maps a source material plus alpha key to its recoloured clone, so every
        /// renderer that shares one source material also shares one clone.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, Material> OrangeMaterialCache =
            new System.Collections.Generic.Dictionary<long, Material>();
        private static readonly Color OrangeRed = new Color(1.00f, 0.18f, 0.025f, 1f);
        /// <summary>
        /// Components above 1 give an overbright tint, and this colour is used only for the
        /// emission properties.
        /// </summary>
        private static readonly Color HotOrange = new Color(1.65f, 0.48f, 0.045f, 1f);

        /// <summary>
        /// These are set by InitializeAssets. While either is missing, FireSingleWave logs a
        /// warning and fires nothing.
        /// </summary>
        private static GameObject leftProjectilePrefab;
        private static GameObject rightProjectilePrefab;

        private float windupDuration;
        private float recoveryDuration;
        private bool fired;
        private GameObject channelEffectInstance;

        internal static void InitializeAssets()
        {
            // Load throws when an address does not resolve, so initialization fails instead of
            // storing a null prefab.
            GameObject leftSource = Load<GameObject>(LeftProjectileAddress);
            GameObject rightSource = Load<GameObject>(RightProjectileAddress);
            leftProjectilePrefab = CreateOrangeProjectile(leftSource, "ParhelionPizzaProjectileRotateLeft");
            rightProjectilePrefab = CreateOrangeProjectile(rightSource, "ParhelionPizzaProjectileRotateRight");
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // The floors guard against zero or tiny native durations. The shot never fires sooner
            // than 0.1 s after entry, and the state lasts at least 0.25 s after that.
            windupDuration = Mathf.Max(0.1f, UltEnterState.duration);
            recoveryDuration = Mathf.Max(0.25f, UltExitState.duration);
            Util.PlaySound(UltEnterState.soundString, gameObject);

            // The channel effect is parented to the body so it follows it, and OnExit destroys it.
            if (UltChannelState.channelEffectPrefab && characterBody)
            {
                channelEffectInstance = InstantiateOrangeEffect(
                    UltChannelState.channelEffectPrefab,
                    "ParhelionPizzaChannelEffect",
                    characterBody.corePosition,
                    Quaternion.identity,
                    characterBody.gameObject.transform);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                // Horizontal velocity is zeroed on every physics tick and vertical velocity is
                // kept, so the character can still fall but cannot slide.
                Vector3 velocity = characterMotor.velocity;
                velocity.x = 0f;
                velocity.z = 0f;
                characterMotor.velocity = velocity;
            }

            if (!fired && fixedAge >= windupDuration)
            {
                // The flag makes this branch run once. The muzzle effect plays on every instance
                // running the state, while only the authority fires projectiles.
                fired = true;
                SpawnOrangeMuzzleEffect();
                if (isAuthority)
                {
                    FireSingleWave();
                }
            }

            // Only the authority advances the state machine. For example, a 1 s windup and a 0.5 s
            // recovery end the state at fixedAge 1.5.
            if (fixedAge >= windupDuration + recoveryDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            Util.PlaySound(UltChannelState.exitSoundString, gameObject);
            if (channelEffectInstance)
            {
                // Only the per-use effect instance is destroyed here. The cached recoloured
                // materials stay in place.
                Destroy(channelEffectInstance);
            }
            base.OnExit();
        }

        private void SpawnOrangeMuzzleEffect()
        {
            if (!UltChannelState.channelBeginMuzzleflashEffectPrefab || !characterBody)
            {
                return;
            }
            InstantiateOrangeEffect(
                UltChannelState.channelBeginMuzzleflashEffectPrefab,
                "ParhelionPizzaMuzzleEffect",
                characterBody.footPosition,
                Quaternion.identity);
        }

        private void FireSingleWave()
        {
            // All preconditions are checked before anything is spawned, so a failure costs only a
            // warning and never leaves a partial wave.
            if (!leftProjectilePrefab || !rightProjectilePrefab || !characterBody || !ProjectileManager.instance)
            {
                PantheonModule.Log.LogWarning("Parhelion could not fire its orange-red pizza wave because its projectile asset was unavailable.");
                return;
            }

            Util.PlaySound(UltChannelState.enterSoundString, gameObject);

            // Use fewer projectiles than the native wave so this test effect does not become
            // a copy of the original horizontal barrage.
            int count = Mathf.Max(3, UltChannelState.waveProjectileCount - 2);
            PantheonModule.Log.LogInfo(
                "[Parhelion test] Pizza state fired aligned orange-red " +
                $"counter-rotating waves with {count} projectiles each from " +
                $"{characterBody.footPosition}.");
            // Directions are evenly spaced around the vertical axis. If the native wave count is
            // 10, count is 8 and the spacing is 45 degrees, and the floor of 3 keeps the spacing
            // at most 120 degrees.
            float spacing = 360f / count;
            // A random horizontal starting direction turns the whole ring on each cast. A nearly
            // vertical random vector projects to almost nothing and normalizes to zero, so it
            // falls back to world forward.
            Vector3 forward = Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            for (int index = 0; index < count; index++)
            {
                Vector3 direction = Quaternion.AngleAxis(spacing * index, Vector3.up) * forward;
                // Each direction fires one left-rotating and one right-rotating line from the same
                // spot and heading. Crit is rolled separately for each projectile, and damage is
                // body damage times the native coefficient.
                ProjectileManager.instance.FireProjectileWithoutDamageType(
                    leftProjectilePrefab,
                    characterBody.footPosition,
                    Util.QuaternionSafeLookRotation(direction),
                    gameObject,
                    characterBody.damage * UltChannelState.waveProjectileDamageCoefficient,
                    UltChannelState.waveProjectileForce,
                    Util.CheckRoll(characterBody.crit, characterBody.master));
                ProjectileManager.instance.FireProjectileWithoutDamageType(
                    rightProjectilePrefab,
                    characterBody.footPosition,
                    Util.QuaternionSafeLookRotation(direction),
                    gameObject,
                    characterBody.damage * UltChannelState.waveProjectileDamageCoefficient,
                    UltChannelState.waveProjectileForce,
                    Util.CheckRoll(characterBody.crit, characterBody.master));
            }
        }

        private static GameObject CreateOrangeProjectile(GameObject source, string cloneName)
        {
            // The projectile clone is created as a networked prefab, while the ghost clone below
            // is not.
            GameObject clone = PrefabAPI.InstantiateClone(source, cloneName, true);
            ApplyOrangeRedVisuals(clone, PizzaAlphaMultiplier);

            // The method fails fast when the source has no ProjectileController, because the ghost
            // swap below needs it.
            ProjectileController controller = clone.GetComponent<ProjectileController>()
                ?? throw new System.InvalidOperationException(source.name + " has no ProjectileController.");
            // When a ghost is found, it is cloned, recoloured and set back on the clone's
            // controller, so the source prefab keeps its own ghost.
            GameObject ghost = NativeProjectileGhost.Load(controller);
            if (ghost)
            {
                GameObject orangeGhost = PrefabAPI.InstantiateClone(ghost, cloneName + "Ghost", false);
                ApplyOrangeRedVisuals(orangeGhost, PizzaAlphaMultiplier);
                NativeProjectileGhost.Set(controller, orangeGhost);
            }

            // A registration failure throws, so InitializeAssets never stores a prefab that was
            // not accepted as content.
            if (!ContentAddition.AddProjectile(clone))
            {
                throw new System.InvalidOperationException("R2API rejected " + cloneName + ".");
            }
            return clone;
        }

        private static GameObject InstantiateOrangeEffect(
            GameObject source,
            string instanceName,
            Vector3 position,
            Quaternion rotation,
            Transform parent = null)
        {
            // Only the new instance is recoloured, and its materials come from the shared cache.
            GameObject instance = Object.Instantiate(source, position, rotation, parent);
            instance.name = instanceName;
            ApplyOrangeRedVisuals(instance, PizzaAlphaMultiplier);
            return instance;
        }

        private static void ApplyOrangeRedVisuals(GameObject root, float alphaMultiplier)
        {
            // Covers ParticleSystemRenderer, mesh renderers, projectile ghosts, and native trails.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Material[] materials = renderers[index].sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    // Empty material slots stay empty.
                    if (materials[materialIndex])
                    {
                        materials[materialIndex] = GetOrangeMaterial(materials[materialIndex], alphaMultiplier);
                    }
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the swap to take effect.
                renderers[index].sharedMaterials = materials;

                // Trail and line renderers also carry their own colour gradients, which are
                // recoloured with the alpha-scaled orange-red.
                if (renderers[index] is TrailRenderer trail)
                {
                    trail.colorGradient = EffectColorRemap.Recolor(trail.colorGradient, WithAlpha(OrangeRed, alphaMultiplier));
                }
                else if (renderers[index] is LineRenderer line)
                {
                    line.colorGradient = EffectColorRemap.Recolor(line.colorGradient, WithAlpha(OrangeRed, alphaMultiplier));
                }
            }

            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int index = 0; index < systems.Length; index++)
            {
                ParticleSystemRenderer renderer = systems[index].GetComponent<ParticleSystemRenderer>();
                // A particle system that draws with a distortion material is left unchanged,
                // colour modules included.
                if (renderer && EffectColorRemap.IsDistortion(renderer.sharedMaterial))
                {
                    continue; // Preserve air/screen distortion physically.
                }

                Color added = WithAlpha(OrangeRed, alphaMultiplier);
                ParticleSystem.MainModule main = systems[index].main;
                // The start colour takes the alpha-scaled target, while the lifetime and speed
                // gradients use plain OrangeRed. With the multiplier at 1 the two are the same.
                main.startColor = EffectColorRemap.Recolor(main.startColor, added);

                ParticleSystem.ColorOverLifetimeModule overLifetime = systems[index].colorOverLifetime;
                // Disabled modules are skipped, so their unused gradients are not rewritten.
                if (overLifetime.enabled)
                {
                    overLifetime.color = EffectColorRemap.Recolor(overLifetime.color, OrangeRed);
                }

                ParticleSystem.ColorBySpeedModule bySpeed = systems[index].colorBySpeed;
                if (bySpeed.enabled)
                {
                    bySpeed.color = EffectColorRemap.Recolor(bySpeed.color, OrangeRed);
                }
            }

            // Recolor the actual lights as well.
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                // Lights get a fixed orange-red instead of a remap of their existing colour.
                light.color = new Color(1f, 0.24f, 0.035f, 1f);
            }

            // Native shockwave decals use Projector materials through their own code path.
            Projector[] projectors = root.GetComponentsInChildren<Projector>(true);
            for (int index = 0; index < projectors.Length; index++)
            {
                if (projectors[index].material)
                {
                    projectors[index].material = GetOrangeMaterial(projectors[index].material, alphaMultiplier);
                }
            }
        }

        private static Material GetOrangeMaterial(Material source, float alphaMultiplier)
        {
            // Distortion materials are returned as they are and never cached.
            if (EffectColorRemap.IsDistortion(source))
            {
                return source; // Keep air/screen distortion physical; it has no meaningful red hue.
            }
            int sourceId = source.GetInstanceID();
            int alphaKey = Mathf.RoundToInt(alphaMultiplier * 1000f);
            // The instance ID fills the high 32 bits and the alpha key the low 32. Both pass
            // through uint, so a negative ID or key cannot sign-extend over the other half. With a
            // multiplier of 1 the key is 1000.
            long cacheKey = ((long)(uint)sourceId << 32) | (uint)alphaKey;
            // A cached clone that has since been destroyed fails the Unity null check and is
            // rebuilt, which overwrites the stale entry.
            if (OrangeMaterialCache.TryGetValue(cacheKey, out Material cached) && cached)
            {
                return cached;
            }

            // The copy constructor duplicates the shader and properties, so the source material is
            // never altered.
            Material clone = new Material(source)
            {
                name = source.name + "_ParhelionOrange_" + alphaKey
            };
            ShiftMaterialColor(clone, "_Color", OrangeRed, alphaMultiplier);
            ShiftMaterialColor(clone, "_TintColor", OrangeRed, alphaMultiplier);
            // Emission properties shift toward the overbright HotOrange, and the base and tint
            // colours shift toward OrangeRed.
            ShiftMaterialColor(clone, "_EmColor", HotOrange, alphaMultiplier);
            ShiftMaterialColor(clone, "_EmissionColor", HotOrange, alphaMultiplier);
            // A remap ramp texture, when the property exists and is assigned, is replaced by a
            // recoloured one.
            if (clone.HasProperty("_RemapTex") && clone.GetTexture("_RemapTex"))
            {
                clone.SetTexture(
                    "_RemapTex",
                    EffectColorRemap.RecolorRamp(clone.GetTexture("_RemapTex"), WithAlpha(OrangeRed, alphaMultiplier)));
            }
            OrangeMaterialCache[cacheKey] = clone;
            return clone;
        }

        private static void ShiftMaterialColor(Material material, string propertyName, Color target, float alphaMultiplier)
        {
            // Shaders that lack the property are left alone, so one list of calls can cover
            // materials with different shaders.
            if (!material.HasProperty(propertyName))
            {
                return;
            }
            Color source = material.GetColor(propertyName);
            material.SetColor(propertyName, EffectColorRemap.Recolor(source, WithAlpha(target, alphaMultiplier)));
        }

        private static Color WithAlpha(Color color, float alphaMultiplier)
        {
            // Only alpha is scaled and RGB passes through, so a multiplier of 1 returns the colour
            // unchanged.
            return new Color(color.r, color.g, color.b, color.a * alphaMultiplier);
        }

        private static T Load<T>(string address) where T : Object
        {
            // The call blocks until the addressable load finishes, so callers get the asset
            // synchronously.
            T asset = Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
            if (!asset)
            {
                throw new System.InvalidOperationException("Could not load Parhelion asset: " + address);
            }
            return asset;
        }

        // Only death may interrupt this short post-fire state.
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }
}
