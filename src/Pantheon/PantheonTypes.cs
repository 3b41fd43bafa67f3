using System;
using EntityStates;

namespace HurricaneDifficulty.Pantheon
{
    /// <summary>
    /// Optional handicaps; the four flags are the low bits saved and sent in one byte.
    /// </summary>
    [Flags]
    internal enum SoulSuppression : byte
    {
        None = 0,
        Armament = 1,
        Might = 2,
        Vitality = 4,
        Recovery = 8,
        All = Armament | Might | Vitality | Recovery,
    }

    internal enum PantheonPhase : byte { Loading, Resting, Fighting, Transitioning, Complete }

    /// <summary>
    /// The order of PantheonModule.Pantheons: GetPantheon indexes by the value.
    /// </summary>
    internal enum PantheonChallenge : byte { Gold, Storm, Void, Alloy, Design, Rain }

    internal enum PantheonGameVariant : byte { Attunement, Elite, Radiance, EliteRadiance }

    internal enum PantheonLoadoutCategory : byte
    {
        White, Green, Lunar, Equipment, Boss, Red, VoidWhite, VoidGreen, VoidRed, DroneWhite, DroneGreen, DroneRed,
    }

    internal enum PantheonLoadoutDefinitionKind : byte { Item, Equipment, Drone }

    internal enum PantheonLobbyContext { None, Pantheon, TrialArchive }

    /// <summary>
    /// Cue names build the speech tokens RESONATORS_NEW_SON_SPEECH_{cue}_{index}.
    /// </summary>
    internal enum NewSonSpeechCue
    {
        None,
        Opening, Ghost, Concord, Transition, Defeat, Purified, Memory, SeeBoth, SeeSon, SeeHeretic, SeeGold, GoldDeath,
        Hit, FinalHit, Kill, FinalKill, KillHeretic, FinalKillHeretic, KillSon, FinalKillSon, Mechanical, Lightning,
    }

    /// <summary>
    /// The Mithrix ghost's jump into the sky leap: after a short wind-up the authority moves to
    /// ParhelionMithrixHoldSkyLeap, which holds it for the eleven seconds.
    /// </summary>
    internal sealed class ParhelionMithrixEnterSkyLeap : BaseState
    {
        internal const float Duration = 0.5f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextState(new ParhelionMithrixHoldSkyLeap());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
