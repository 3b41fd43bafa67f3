/*
 * A two-phase Empathic Lock skill. On the authority, the lock state tracks
 * ResonatorTargetTracker's current target while the key is held. On release, it hands that body's
 * network ID, or Invalid, to a fire state. The fire state is serialized with the ID. Every
 * instance that enters it resolves the body locally and calls ExecuteEmpathicLock. After 0.15 s
 * the authority returns to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    public sealed class ResonatorEmpathicLockState : BaseSkillState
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
            targetHurtBox = targetTracker?.CurrentTarget;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
            {
                return;
            }

            // Refreshed each step so the target at release is used.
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

            outer.SetNextState(new ResonatorEmpathicLockFireState(targetNetId));
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public sealed class ResonatorEmpathicLockFireState : BaseSkillState
    {
        private const float ExitDuration = 0.15f;

        private NetworkInstanceId targetBodyNetId = NetworkInstanceId.Invalid;

        public ResonatorEmpathicLockFireState()
        {
        }

        /// <summary>
        /// Used by the lock state. The public constructor leaves the ID Invalid until OnDeserialize
        /// fills it.
        /// </summary>
        internal ResonatorEmpathicLockFireState(NetworkInstanceId targetNetId) => targetBodyNetId = targetNetId;

        public override void OnEnter()
        {
            base.OnEnter();
            // Unlike Echo Soulbind, this runs on clients as well. The server looks up the ID
            // through NetworkServer and clients through ClientScene.
            var targetObject = NetworkServer.active
                ? NetworkServer.FindLocalObject(targetBodyNetId)
                : ClientScene.FindLocalObject(targetBodyNetId);
            var targetBodyComponent = targetObject ? targetObject.GetComponent<CharacterBody>() : null;
            // Receives a null hurt box when the ID is Invalid or the object cannot be found
            // locally.
            ResonatorSkillModule.ExecuteEmpathicLock(base.characterBody, targetBodyComponent?.mainHurtBox);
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
            // Carries the chosen target to the other networked copies of this state.
            writer.Write(targetBodyNetId);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            targetBodyNetId = reader.ReadNetworkId();
        }
    }
}
