/*
 * Runs Echo's scoped secondary as three entity states that share one base: wind-up fades the scope
 * overlay in and blends the camera, active swaps the primary to the scoped shot while the key is
 * held, and wind-down fades out and returns the machine to main. Each state takes its overlay,
 * crosshair and camera values from a freshly built Railgunner heavy scope state. The base owns the
 * overlay, crosshair request and camera handle and releases all three in OnExit, so each state
 * builds its own set on entry.
 */
using EntityStates;
using EntityStates.Railgunner.Scope;
using R2API;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    public abstract class EchoScopeState : BaseSkillState
    {
        private RoR2.HudOverlay.OverlayController? overlay;
        private RoR2.UI.CrosshairUtils.OverrideRequest? crosshair;
        private CameraTargetParams.CameraParamsOverrideHandle cameraHandle;

        /// <summary>
        /// Transition is the camera blend time in seconds; alpha is the overlay's starting opacity.
        /// </summary>
        protected void EnterScope(BaseScopeState source, float transition, float alpha)
        {
            overlay = RoR2.HudOverlay.HudOverlayManager.AddOverlay(gameObject, new RoR2.HudOverlay.OverlayCreationParams
            {
                prefab = source.scopeOverlayPrefab,
                childLocatorEntry = "ScopeContainer"
            });
            SetAlpha(alpha);
            if (source.crosshairOverridePrefab)
            {
                crosshair = RoR2.UI.CrosshairUtils.RequestOverrideForBody(characterBody, source.crosshairOverridePrefab,
                    RoR2.UI.CrosshairUtils.OverridePriority.Skill);
            }
            cameraHandle = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
            {
                cameraParamsData = source.cameraParams.data,
                priority = source.cameraOverridePriority
            }, transition);
        }

        protected void SetAlpha(float alpha)
        {
            if (overlay != null) overlay.alpha = alpha;
        }

        /// <summary>
        /// Resetting the handle to default turns a later call, such as OnExit after wind-down has
        /// started the blend out, into a no-op.
        /// </summary>
        protected void ExitCamera(float transition)
        {
            if (cameraHandle.isValid) cameraTargetParams.RemoveParamsOverride(cameraHandle, transition);
            cameraHandle = default;
        }

        public override void OnExit()
        {
            ExitCamera(0f);
            if (overlay != null) RoR2.HudOverlay.HudOverlayManager.RemoveOverlay(overlay);
            crosshair?.Dispose();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class EchoScopeWindUp : EchoScopeState
    {
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            var source = new WindUpScopeHeavy();
            duration = source.baseDuration;
            EnterScope(source, duration, 0f);
            Util.PlaySound(source.enterSoundString, gameObject);
        }

        public override void Update()
        {
            base.Update();
            // Fades in linearly: at age 0.1 with a 0.2 s duration, alpha is 0.5, and it is clamped
            // to 1 once age reaches the duration.
            SetAlpha(Mathf.Clamp01(age / duration));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration)
            {
                // The same activator slot is passed on, so the active state's key check reads the
                // button that started the scope.
                outer.SetNextState(new EchoScopeActive { activatorSkillSlot = activatorSkillSlot });
            }
        }
    }

    public sealed class EchoScopeActive : EchoScopeState
    {
        private GenericSkill? overridden;
        private LoopSoundManager.SoundLoopPtr loop;

        public override void OnEnter()
        {
            base.OnEnter();
            var source = new ActiveScopeHeavy();
            // No camera blend here because the wind-up already blended in, and the overlay starts
            // fully opaque.
            EnterScope(source, 0f, 1f);
            characterBody.canAddIncrasePrimaryDamage = true;
            if (skillLocator && skillLocator.primary)
            {
                OverridePrimary(skillLocator.primary);
                // Reapplies the override if the primary's skill changes while scoped; OnExit
                // unsubscribes.
                skillLocator.primary.onSkillChanged += OverridePrimary;
            }
            if (isAuthority)
            {
                loop = LoopSoundManager.PlaySoundLoopLocal(gameObject, source.loopSound);
            }
        }

        private void OverridePrimary(GenericSkill skill)
        {
            // Skips a null skill, any call after one skill has been overridden, and a slot that
            // already holds a contextual override.
            if (!skill || overridden || skill.HasSkillOverrideOfPriority(GenericSkill.SkillOverridePriority.Contextual)) return;
            overridden = skill;
            skill.SetSkillOverride(this, EchoRoundSkill.ScopedPrimary, GenericSkill.SkillOverridePriority.Contextual);
            // The primary's stock is set to the secondary's current stock at the moment of the
            // swap.
            skill.stock = skillLocator.secondary.stock;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Scoping ends when the button is released or the body starts sprinting.
            if (isAuthority && (!IsKeyDownAuthority() || characterBody.isSprinting))
            {
                outer.SetNextState(new EchoScopeWindDown());
            }
        }

        public override void OnExit()
        {
            if (loop.isValid) LoopSoundManager.StopSoundLoopLocal(loop);
            if (skillLocator && skillLocator.primary)
            {
                skillLocator.primary.onSkillChanged -= OverridePrimary;
            }
            // The unset uses the same source, skill and priority as the set, so it removes the
            // matching override.
            if (overridden) overridden.UnsetSkillOverride(this, EchoRoundSkill.ScopedPrimary, GenericSkill.SkillOverridePriority.Contextual);
            characterBody.canAddIncrasePrimaryDamage = false;
            base.OnExit();
        }
    }

    public sealed class EchoScopeWindDown : EchoScopeState
    {
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            var source = new WindDownScopeHeavy();
            duration = source.baseDuration;
            EnterScope(source, 0f, 1f);
            // The override is added with no blend and then removed over the wind-down duration,
            // which blends the camera back out.
            ExitCamera(duration);
            Util.PlaySound(source.enterSoundString, gameObject);
        }

        public override void Update()
        {
            base.Update();
            // Mirror of the wind-up fade: halfway through the duration, alpha is 0.5.
            SetAlpha(1f - Mathf.Clamp01(age / duration));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}
