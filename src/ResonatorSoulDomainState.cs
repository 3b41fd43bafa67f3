/*
 * Skill state that calls DeploySoulDomain for its body on entry and hands control back to the main
 * state after 0.2 s; only the authority makes that change.
 */
using EntityStates;

namespace HurricaneDifficulty
{
    public sealed class ResonatorSoulDomainState : BaseSkillState
    {
        private const float ExitDuration = 0.2f;

        public override void OnEnter()
        {
            base.OnEnter();
            ResonatorSkillModule.DeploySoulDomain(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= ExitDuration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
