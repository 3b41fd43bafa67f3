/*
 * Four duel results; None, the zero value, is the default.
 */
namespace HurricaneDifficulty.DuelPantheon
{
    internal enum DuelOutcome { None, Challengers, Boss, Draw }
}
