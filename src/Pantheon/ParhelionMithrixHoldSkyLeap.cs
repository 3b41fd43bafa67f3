/*
 * An entity state that keeps Mithrix hidden and untouchable for 11 seconds at the Meridian arena
 * center, then hands off to ExitSkyLeap. OnEnter raises the model's invisibility and
 * hurtbox-deactivation counters, adds HiddenInvincibility on the server, switches to the team's
 * fake layer and teleports. OnExit undoes each of these. Using counters rather than flags lets
 * overlapping effects stack and unwind correctly. A minimum interrupt priority of Death means only
 * death-level interrupts can cut the hold short.
 */
using EntityStates;
using EntityStates.BrotherMonster;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon {
    internal sealed class ParhelionMithrixHoldSkyLeap : BaseState {
        internal const float HoldDuration = 11f;
        private CharacterModel characterModel;
        private HurtBoxGroup hurtBoxGroup;
        private int originalLayer;
        public override void OnEnter() {
            base.OnEnter();
            var model = GetModelTransform();
            if (model) {
                characterModel = model.GetComponent<CharacterModel>();
                hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            }
            if (characterModel) characterModel.invisibilityCount++;
            if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter++;
            if (NetworkServer.active && characterBody) characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            Util.PlaySound("Play_moonBrother_phaseJump_land_preWhoosh", gameObject);
            // The layer is saved before switching so that OnExit can restore it exactly.
            originalLayer = gameObject.layer;
            if (teamComponent) gameObject.layer = LayerIndex.GetAppropriateFakeLayerForTeam(teamComponent.teamIndex).intVal;
            if (characterMotor) {
                // The motor rebuilds its collidable layers so that collision follows the new fake
                // layer.
                characterMotor.Motor.RebuildCollidableLayers();
                var center = MeridianEventTriggerInteraction.instance ? MeridianEventTriggerInteraction.instance.arenaCenter : null;
                // The teleport happens only when a Meridian trigger instance and its arenaCenter
                // exist; otherwise the body stays where it is.
                if (center) characterMotor.Motor.SetPositionAndRotation(center.position, Quaternion.identity, true);
            }
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only the authority leaves the state, once fixedAge reaches 11 seconds measured from
            // entry.
            if (isAuthority && fixedAge >= HoldDuration) outer.SetNextState(new ExitSkyLeap());
        }
        public override void OnExit() {
            if (characterModel) characterModel.invisibilityCount--;
            if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter--;
            if (NetworkServer.active && characterBody) characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            gameObject.layer = originalLayer;
            // Rebuilding again after restoring the layer returns motor collisions to the original
            // layer.
            if (characterMotor) characterMotor.Motor.RebuildCollidableLayers();
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
