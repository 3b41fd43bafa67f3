/*
 * Runs the charge-up half of a charged punch and hands the charge it reached to
 * EchoFistsSwingState. OnEnter starts the sounds, the hand effect and the crosshair override.
 * FixedUpdate turns elapsed time into a 0–1 charge that drives audio, spread and walk speed.
 * OnExit undoes each of these. When the body carries EchoResonancePlayback it is treated as a
 * phantom: it gets no crosshair, no walk penalty and no release check.
 */
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    public sealed class EchoFistsChargeState : BaseSkillState
    {
        /// <summary>
        /// Time in seconds to reach full charge. Example: a base duration of 1 at attack speed 2
        /// gives 0.5.
        /// </summary>
        float chargeDuration;
        /// <summary>
        /// Playing ID of the charge loop sound, which FixedUpdate needs to target the loop's RTPC.
        /// </summary>
        uint sound;
        GameObject effect;
        CrosshairUtils.OverrideRequest crosshair;
        /// <summary>
        /// True when the body carries EchoResonancePlayback, which is the case for a replaying
        /// phantom.
        /// </summary>
        bool phantom;

        public override void OnEnter()
        {
            base.OnEnter();
            phantom = GetComponent<EchoResonancePlayback>();
            // A throwaway Loader ChargeFist supplies the base duration, so the timing follows the
            // stock value.
            chargeDuration = new EntityStates.Loader.ChargeFist().baseChargeDuration / attackSpeedStat;
            Util.PlaySound(EntityStates.Loader.BaseChargeFist.enterSFXString, gameObject);
            sound = Util.PlaySound(EntityStates.Loader.BaseChargeFist.startChargeLoopSFXString, gameObject);
            Transform hand = FindModelChild("MuzzleRight");
            if (hand && EntityStates.Loader.BaseChargeFist.chargeVfxPrefab)
            {
                effect = UnityEngine.Object.Instantiate(EntityStates.Loader.BaseChargeFist.chargeVfxPrefab, hand);
                effect.AddComponent<EchoRoundGhostVisual>();
                // Stretches the particle lifetime to match the scaled charge time. Without it, the
                // effect would run on its own default length.
                ScaleParticleSystemDuration scaler = effect.GetComponent<ScaleParticleSystemDuration>();
                if (scaler)
                    scaler.newDuration = chargeDuration;
            }
            if (!phantom && EntityStates.Loader.BaseChargeFist.crosshairOverridePrefab)
                crosshair = CrosshairUtils.RequestOverrideForBody(characterBody, EntityStates.Loader.BaseChargeFist.crosshairOverridePrefab, CrosshairUtils.OverridePriority.Skill);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Example: at 0.25 s of a 0.5 s charge this gives 0.5; past full charge it stays at 1.
            float charge = Mathf.Clamp01(fixedAge / chargeDuration);
            AkSoundEngine.SetRTPCValueByPlayingID("loaderShift_chargeAmount", charge * 100f, sound);
            characterBody.SetSpreadBloom(charge);
            characterBody.SetAimTimer(3f);
            if (!phantom) characterMotor.walkSpeedPenaltyCoefficient = EntityStates.Loader.BaseChargeFist.walkSpeedCoefficient;
            // Releasing the key ends the charge with whatever fraction was reached. A phantom
            // never leaves this state through this check.
            if (isAuthority && !phantom && !IsKeyDownAuthority()) outer.SetNextState(new EchoFistsSwingState { charge = charge });
        }

        public override void OnExit()
        {
            if (effect) Destroy(effect);
            crosshair?.Dispose();
            // Restores normal walk speed, matching the penalty that FixedUpdate set each tick.
            if (!phantom) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            Util.PlaySound(EntityStates.Loader.BaseChargeFist.endChargeLoopSFXString, gameObject);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
