/*
 * Ends at once: on entry the authority returns the machine to its main state, and any priority may
 * interrupt it.
 */
using EntityStates;
using R2API;

namespace HurricaneDifficulty
{
    public sealed class EchoUncertainPresenceState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
