/*
 * Fires one alternating-hand pistol shot per activation, reusing the visuals, sound, recoil and
 * spread bloom of Commando's FirePistol2. The SteppedSkillDef step picks the hand and muzzle. On
 * the authoritative instance, the bullet parameters go to EchoResonanceNetwork.FireTap, unless the
 * body carries an EchoResonancePlayback. The state lasts one shot interval divided by attack
 * speed. The authority then moves to ReloadPistols when the activating skill is out of stock, or
 * back to the main state otherwise. The step is sent over the network as a byte, so remote copies
 * animate the same hand.
 */
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HurricaneDifficulty
{
    public sealed class EchoUncertainTapState : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// Dividing the pistol's base duration by 0.65 stretches each shot interval by about 1.54
        /// times, giving 65% of the base fire rate.
        /// </summary>
        public const float BaseFireRateRatio = 0.65f;
        public const float ProcCoefficient = 0.8f;

        /// <summary>
        /// For example, a base duration of 0.2 s gives 0.2 / 0.65 ≈ 0.31 s between shots at attack
        /// speed 1.
        /// </summary>
        public static float BaseShotInterval => FirePistol2.baseDuration / BaseFireRateRatio;

        /// <summary>
        /// Step index from SteppedSkillDef: even values fire the left pistol and odd values fire
        /// the right.
        /// </summary>
        private int pistol;
        private float duration;

        void SteppedSkillDef.IStepSetter.SetStep(int step) => pistol = step;

        public override void OnEnter()
        {
            base.OnEnter();

            // At attack speed 2 the interval is halved, so the state ends twice as soon.
            duration = BaseShotInterval / attackSpeedStat;

            var aimRay = base.GetAimRay();
            // Keeps the character turned toward the aim direction for 3 seconds after the shot.
            base.StartAimMode(aimRay, 3f, false);

            // Step 0 gives left, step 1 gives right and step 2 gives left again.
            var isLeft = pistol % 2 == 0;
            var muzzle = isLeft ? "MuzzleLeft" : "MuzzleRight";

            base.PlayAnimation(isLeft ? "Gesture Additive, Left" : "Gesture Additive, Right", isLeft ? "FirePistol, Left" : "FirePistol, Right");
            Util.PlaySound(FirePistol2.firePistolSoundString, base.gameObject);

            if (FirePistol2.muzzleEffectPrefab)
            {
                EffectManager.SimpleMuzzleFlash(FirePistol2.muzzleEffectPrefab, base.gameObject, muzzle, false);
            }

            var recoilAmplitude = FirePistol2.recoilAmplitude;
            base.AddRecoil(-0.4f * recoilAmplitude, -0.8f * recoilAmplitude, -0.3f * recoilAmplitude, 0.3f * recoilAmplitude);

            // Only the authority sends the tap, so the shot is not requested once per networked
            // copy. A body with an EchoResonancePlayback component still plays effects and recoil
            // but sends nothing.
            if (base.isAuthority && !base.GetComponent<EchoResonancePlayback>())
            {
                // maxSpread reads the bloom before this shot adds its own at the end of OnEnter,
                // so each shot's spread reflects earlier shots only. The crit roll is made here,
                // once, on the authority.
                EchoResonanceNetwork.FireTap(new()
                {
                    owner = base.gameObject,
                    weapon = base.gameObject,
                    origin = aimRay.origin,
                    aimVector = aimRay.direction,
                    minSpread = 0f,
                    maxSpread = base.characterBody.spreadBloomAngle,
                    damage = FirePistol2.damageCoefficient * damageStat,
                    force = FirePistol2.force,
                    tracerEffectPrefab = FirePistol2.tracerEffectPrefab,
                    muzzleName = muzzle,
                    hitEffectPrefab = FirePistol2.hitEffectPrefab,
                    isCrit = Util.CheckRoll(critStat, base.characterBody.master),
                    radius = 0.1f,
                    smartCollision = true,
                    trajectoryAimAssistMultiplier = FirePistol2.trajectoryAimAssistMultiplier,
                    damageType = new() { damageType = DamageType.Generic, damageSource = DamageSource.Primary },
                    procCoefficient = ProcCoefficient,
                });
            }

            // Bloom is added after the tap is built, so it widens the next shot rather than this
            // one.
            base.characterBody.AddSpreadBloom(FirePistol2.spreadBloomValue);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Non-authority copies never change state themselves; they follow the authority's
            // transition.
            if (base.fixedAge < duration || !base.isAuthority)
            {
                return;
            }

            // If no activating slot is known, the state goes to main instead of reloading.
            if (base.activatorSkillSlot && base.activatorSkillSlot.stock <= 0)
            {
                outer.SetNextState(new ReloadPistols());
            }
            else
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Only the low 8 bits are written. Because 256 is even, a step above 255 keeps its
            // parity, and the receiver still picks the same hand.
            writer.Write((byte)pistol);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            pistol = reader.ReadByte();
        }
    }
}
