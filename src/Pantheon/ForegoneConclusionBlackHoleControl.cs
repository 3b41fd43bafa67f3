/*
 * Stops a boss from using any skill whose activation state derives from BaseVacuumAttackState
 * while its body carries the immunity marker buff. Hooks on GenericSkill.IsReady and CanExecute
 * report false for such skills. CancelBeforeSummon clears a vacuum state that is already running
 * or queued. Install and Uninstall add and remove the same two hooks.
 */
using System.Reflection;
using EntityStates.VoidRaidCrab;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon;

internal static class ForegoneConclusionBlackHoleControl
{
    /// <summary>
    /// Reflects the state machine's private queued-state field. If the lookup finds nothing, this
    /// is null and the queued-state check in CancelBeforeSummon is skipped.
    /// </summary>
    private static readonly FieldInfo PendingStateField = typeof(EntityStateMachine).GetField("nextState", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static void Install()
    {
        On.RoR2.GenericSkill.IsReady += IsReady;
        On.RoR2.GenericSkill.CanExecute += CanExecute;
    }

    internal static void Uninstall()
    {
        On.RoR2.GenericSkill.IsReady -= IsReady;
        On.RoR2.GenericSkill.CanExecute -= CanExecute;
    }

    /// <summary>
    /// The null check on stateType must come before IsAssignableFrom.
    /// </summary>
    private static bool IsBlocked(GenericSkill skill)
        => skill.characterBody
        && skill.characterBody.HasBuff(ForegoneConclusionImmunity.MarkerBuff)
        && skill.skillDef
        && skill.skillDef.activationState.stateType != null
        && typeof(BaseVacuumAttackState).IsAssignableFrom(skill.skillDef.activationState.stateType);

    /// <summary>
    /// When blocked, the original IsReady is never called.
    /// </summary>
    private static bool IsReady(On.RoR2.GenericSkill.orig_IsReady orig, GenericSkill self)
        => !IsBlocked(self) && orig(self);

    private static bool CanExecute(On.RoR2.GenericSkill.orig_CanExecute orig, GenericSkill self)
        => !IsBlocked(self) && orig(self);

    // Cancel only vacuum states, leaving the boss' other skills and phase logic untouched.
    internal static void CancelBeforeSummon(CharacterBody body)
    {
        // Only the server changes entity states.
        if (!NetworkServer.active) return;
        foreach (var machine in body.GetComponents<EntityStateMachine>())
        {
            // A running vacuum state is replaced by a fresh instance of the machine's main state.
            // A queued one is cleared so it does not start on the next transition.
            if (machine.state is BaseVacuumAttackState) machine.SetState(EntityStateCatalog.InstantiateState(ref machine.mainStateType));
            else if (PendingStateField?.GetValue(machine) is BaseVacuumAttackState) PendingStateField.SetValue(machine, null);
        }
    }
}
