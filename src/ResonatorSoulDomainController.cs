/*
 * While enabled on the server, listens for every character death. Once Initialize has named an
 * owner, it passes each non-player enemy that dies within 20 m of this object to
 * TryCreateSoulDomainGhost, together with the owner's current body.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class ResonatorSoulDomainController : MonoBehaviour
    {
        internal const float Radius = 20f;
        internal const float Duration = 12f;

        private CharacterMaster ownerMaster;

        internal void Initialize(CharacterMaster newOwnerMaster)
        {
            ownerMaster = newOwnerMaster;
        }

        private void OnEnable()
        {
            if (NetworkServer.active)
                GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        private void OnDisable()
        {
            // Removal runs even when the handler was never added, which does nothing for a C#
            // event.
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
        }

        private void OnCharacterDeath(DamageReport damageReport)
        {
            CharacterBody ownerBody = ownerMaster ? ownerMaster.GetBody() : null;
            CharacterBody victim = damageReport.victimBody;
            // Distance is compared squared against 400, so a victim exactly 20 m away still
            // counts; a missing owner body or team component drops the death.
            if (!NetworkServer.active || !ownerBody || !victim || victim.isPlayerControlled
                || !victim.teamComponent || !ownerBody.teamComponent
                || !TeamMask.GetEnemyTeams(ownerBody.teamComponent.teamIndex)
                    .HasTeam(victim.teamComponent.teamIndex)
                || (victim.corePosition - transform.position).sqrMagnitude > Radius * Radius)
                return;

            ResonatorSkillModule.TryCreateSoulDomainGhost(ownerBody, victim);
        }
    }
}
