/*
 * Empty state that the phantom's Body state machine uses as its main state; it is ticked directly
 * during replay.
 */
using EntityStates;
using RoR2;

namespace HurricaneDifficulty
{
    public sealed class EchoReplayMainState : BaseCharacterMain
    {
    }
}
