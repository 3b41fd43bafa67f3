/*
 * A two-phase Echo Soulbind skill. On the authority, the lock state reads ResonatorTargetTracker's
 * current target each physics step while the key is held. On release, it stores that target body's
 * network ID, or Invalid if there is none, in a fire state. The fire state is serialized with that
 * ID. On the server, it resolves the body and calls ExecuteEchoSoulbind with the body's main hurt
 * box, or null. After 0.15 s the authority returns to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    public sealed class ResonatorEchoSoulLockState : BaseSkillState
    {
        private HurtBox targetHurtBox;
        private ResonatorTargetTracker targetTracker;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority)
            {
                return;
            }

            targetTracker = GetComponent<ResonatorTargetTracker>();
            // Only the authority needs the tracker; other copies just follow its state changes.
            targetHurtBox = targetTracker?.CurrentTarget;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
            {
                return;
            }

            // Re-read every step, so the target at the moment of release is the one used.
            targetHurtBox = targetTracker?.CurrentTarget;
            if (IsKeyDownAuthority())
            {
                return;
            }

            var targetNetId = NetworkInstanceId.Invalid;
            // A missing hurt box, health component, body or identity leaves the ID as Invalid.
            var targetNetworkIdentity = targetHurtBox?.healthComponent?.body?.networkIdentity;
            if (targetNetworkIdentity)
            {
                targetNetId = targetNetworkIdentity.netId;
            }

            outer.SetNextState(new ResonatorEchoSoulFireState(targetNetId));
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public sealed class ResonatorEchoSoulFireState : BaseSkillState
    {
        private const float ExitDuration = 0.15f;

        private NetworkInstanceId targetBodyNetId = NetworkInstanceId.Invalid;

        public ResonatorEchoSoulFireState()
        {
        }

        /// <summary>
        /// Used by the lock state. The public constructor leaves the ID Invalid until OnDeserialize
        /// sets it.
        /// </summary>
        internal ResonatorEchoSoulFireState(NetworkInstanceId targetNetId) => targetBodyNetId = targetNetId;

        public override void OnEnter()
        {
            base.OnEnter();
            // The soulbind runs only on the server; clients enter the state without executing it.
            if (!NetworkServer.active)
            {
                return;
            }

            var targetObject = NetworkServer.FindLocalObject(targetBodyNetId);
            var targetBodyComponent = targetObject ? targetObject.GetComponent<CharacterBody>() : null;
            // Receives a null hurt box when the ID is Invalid or the object no longer exists on
            // the server.
            ResonatorSkillModule.ExecuteEchoSoulbind(base.characterBody, targetBodyComponent?.mainHurtBox);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= ExitDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Carries the chosen target to the other copies of this state, including the server's.
            writer.Write(targetBodyNetId);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            targetBodyNetId = reader.ReadNetworkId();
        }
    }
}
