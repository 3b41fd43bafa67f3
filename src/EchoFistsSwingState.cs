/*
 * Plays the punch that follows EchoFistsChargeState by reusing the Loader charged-fist swing, with
 * lunge speeds scaled and the muzzle moved to the right hand. The player's copy takes a fresh
 * attack ID and reports each overlap attack to EchoFistsReplayNetwork. A phantom copy only plays
 * the melee effect and never fires its own attack. The reached charge is written into the state's
 * network data so that other peers get the same value.
 */
using EntityStates;
using EntityStates.Loader;
using RoR2;

namespace HurricaneDifficulty
{
    public sealed class EchoFistsSwingState : SwingChargedFist
    {
        bool phantom;
        /// <summary>
        /// Shared by every instance. With pre-increment the first ID is 1, and the counter wraps to
        /// 0 after uint.MaxValue.
        /// </summary>
        static uint nextAttackId;
        uint attackId;

        public override void OnEnter()
        {
            Configure();
            phantom = GetComponent<EchoResonancePlayback>();
            // Assigned before base.OnEnter runs, so RecordPulse always sees this swing's ID rather
            // than zero.
            if (isAuthority && !phantom) attackId = ++nextAttackId;
            base.OnEnter();
            if (phantom) BeginMeleeAttackEffect();
        }

        internal void Configure()
        {
            // Starts from a fresh stock SwingChargedFist, so the scaling below applies to base
            // values and does not compound.
            EchoRoundSkill.CopySettings(new EntityStates.Loader.SwingChargedFist(), this);
            minLungeSpeed *= EchoFistsSkill.LungeSpeedRatio;
            maxLungeSpeed *= EchoFistsSkill.LungeSpeedRatio;
            swingEffectMuzzleString = "MuzzleRight";
        }

        public override void PlayAnimation() => PlayAnimation("Gesture, Additive", "FireFMJ", "FireFMJ.playbackRate", duration, 0.0f);

        public override void AuthorityModifyOverlapAttack(OverlapAttack attack)
        {
            base.AuthorityModifyOverlapAttack(attack);
            attack.damageType.damageSource = DamageSource.Secondary;
            // Only the player's swing is recorded; recording the phantom's replay as well would
            // record the copy again.
            if (!phantom)
                EchoFistsReplayNetwork.RecordPulse(characterBody, attackId, attack);
        }

        public override void AuthorityFireAttack()
        {
            // A phantom fires no attack of its own here.
            if (!phantom) base.AuthorityFireAttack();
        }

        /// <summary>
        /// Empty on purpose: it replaces the base state's reaction to a melee hit, so landing a hit
        /// triggers nothing extra.
        /// </summary>
        public override void OnMeleeHitAuthority()
        {
        }

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Appended after the base data. OnDeserialize must read it in the same position.
            writer.Write(charge);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            charge = reader.ReadSingle();
        }
    }
}
