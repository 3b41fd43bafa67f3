/*
 * Plain state for one phase's summon, with no Unity calls. Health below half makes a summon
 * pending, a spawn marks it summoned and clears pending, and ending the phase freezes everything.
 */
namespace HurricaneDifficulty.Pantheon
{
    internal sealed class ForegoneConclusionSummonState
    {
        internal bool IsPending { get; private set; }
        internal bool HasSummoned { get; private set; }
        internal bool IsEnded { get; private set; }
        internal bool SummonDefeated { get; private set; }
        /// <summary>
        /// True from a successful summon until the summon is defeated or the phase ends.
        /// </summary>
        internal bool IsProtected => HasSummoned && !SummonDefeated && !IsEnded;

        /// <summary>
        /// A fraction of 0.49 sets pending and 0.5 does not; only MarkSummoned or EndPhase clear it
        /// again.
        /// </summary>
        internal void ObserveHealth(bool alive, float healthFraction)
        {
            if (!alive)
            {
                EndPhase();
            }
            else if (!IsEnded && !HasSummoned && healthFraction < 0.5f)
            {
                IsPending = true;
            }
        }

        internal void MarkSummoned()
        {
            if (IsEnded) return;
            HasSummoned = true;
            IsPending = false;
        }

        internal void EndPhase()
        {
            IsEnded = true;
            IsPending = false;
        }

        internal void MarkSummonDefeated()
        {
            SummonDefeated = true;
        }
    }
}
