/*
 * Hooks GenericSkill and EntityStateMachine so that calls on a skill or machine claimed by a
 * ChimeraLoadout run the game's own method inside a disposable remap scope from that owner.
 * Exceptions raised there go to the owner's Fail or FailSlot and are not rethrown, while unclaimed
 * calls go straight to the original. Install and Uninstall add and remove the same seven hooks
 * plus ChimeraGeometry, so they are meant to be paired. PreparePrefabs gives each catalog body a
 * state machine for every activation machine name used by catalog skills and registers the new
 * ones with the body's network and death components.
 */
using System;
using System.Linq;
using System.Reflection;
using RoR2;
namespace HurricaneDifficulty;

static class ChimeraSkillBridge
{
    internal static void Install()
    {
        ChimeraGeometry.Install();
        On.RoR2.GenericSkill.OnExecute += Execute;
        On.RoR2.GenericSkill.CanExecute += CanExecute;
        On.RoR2.GenericSkill.IsReady += IsReady;
        On.RoR2.GenericSkill.ManagedFixedUpdate += SkillFixedUpdate;
        On.RoR2.EntityStateMachine.ManagedFixedUpdate += FixedUpdate;
        On.RoR2.EntityStateMachine.ManagedUpdate += Update;
        On.RoR2.EntityStateMachine.SetState += SetState;
    }

    internal static void Uninstall()
    {
        ChimeraGeometry.Uninstall();
        On.RoR2.GenericSkill.OnExecute -= Execute;
        On.RoR2.GenericSkill.CanExecute -= CanExecute;
        On.RoR2.GenericSkill.IsReady -= IsReady;
        On.RoR2.GenericSkill.ManagedFixedUpdate -= SkillFixedUpdate;
        On.RoR2.EntityStateMachine.ManagedFixedUpdate -= FixedUpdate;
        On.RoR2.EntityStateMachine.ManagedUpdate -= Update;
        On.RoR2.EntityStateMachine.SetState -= SetState;
    }

    internal static void PreparePrefabs()
    {
        // Names are made distinct and sorted ordinally, so each body appends its missing machines
        // in one fixed order, whatever the catalog order.
        string[] names = ChimeraCatalog.Skills.Select(s => s.Def.activationStateMachineName).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        foreach (var body in ChimeraCatalog.Bodies)
        {
            var network = body.GetComponent<NetworkStateMachine>();
            var machines = ((EntityStateMachine[])Machines.GetValue(network)).ToList();
            var additions = new System.Collections.Generic.List<EntityStateMachine>();
            foreach (string name in names)
            {
                // A name is skipped when any machine on the body already carries it; Distinct
                // already rules out adding the same name twice.
                if (Array.Exists(body.GetComponents<EntityStateMachine>(), m => m.customName == name)) continue;
                // The check runs before adding, so the array can reach 255 entries: a body holding
                // 254 gets one more, while a body at 255 throws.
                if (machines.Count >= byte.MaxValue) throw new InvalidOperationException("Chimera state machine index overflow.");
                var machine = body.AddComponent<EntityStateMachine>();
                machine.customName = name;
                // Added machines start in Idle and fall back to Idle, so they do nothing until a
                // skill sets their state.
                machine.initialStateType = machine.mainStateType = new(typeof(EntityStates.Idle));
                machines.Add(machine);
                additions.Add(machine);
            }

            // The private array is swapped for a new one holding the original machines followed by
            // the added ones.
            Machines.SetValue(network, machines.ToArray());
            var death = body.GetComponent<CharacterDeathBehavior>();
            // A null idle list is treated as empty, so the added machines join the death
            // behavior's idle machines either way.
            if (death) death.idleStateMachine = (death.idleStateMachine ?? []).Concat(additions).ToArray();
        }
    }

    static readonly FieldInfo Machines = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Runs unchanged when no owner is found or TryBegin refuses. The using scope sits inside the
    /// try block, so it is disposed before the catch runs.
    /// </summary>
    static void Execute(On.RoR2.GenericSkill.orig_OnExecute orig, GenericSkill skill)
    {
        var owner = ChimeraLoadout.Find(skill);
        if (!owner || !owner.TryBegin(skill)) { orig(skill); return; }
        try { using var input = owner.Remap(skill.stateMachine); orig(skill); }
        catch (Exception e) { owner.Fail(skill.stateMachine, e); }
    }

    /// <summary>
    /// SelectedSlot returns -1 for skills the owner did not select. A failure while remapped
    /// reports the slot and makes the skill unusable by returning false.
    /// </summary>
    static bool CanExecute(On.RoR2.GenericSkill.orig_CanExecute orig, GenericSkill skill)
    {
        var owner = ChimeraLoadout.Find(skill);
        int slot = owner ? owner.SelectedSlot(skill) : -1;
        if (slot < 0) return orig(skill);
        try { using var input = owner.RemapSlot(slot); return orig(skill); }
        catch (Exception e) { owner.FailSlot(slot, e); return false; }
    }

    /// <summary>
    /// Same slot handling as CanExecute, so a failing readiness check reads as not ready.
    /// </summary>
    static bool IsReady(On.RoR2.GenericSkill.orig_IsReady orig, GenericSkill skill)
    {
        var owner = ChimeraLoadout.Find(skill);
        int slot = owner ? owner.SelectedSlot(skill) : -1;
        if (slot < 0) return orig(skill);
        try { using var input = owner.RemapSlot(slot); return orig(skill); }
        catch (Exception e) { owner.FailSlot(slot, e); return false; }
    }

    /// <summary>
    /// Per-tick skill update under the slot's remap; errors go to FailSlot and the tick is simply
    /// lost.
    /// </summary>
    static void SkillFixedUpdate(On.RoR2.GenericSkill.orig_ManagedFixedUpdate orig, GenericSkill skill, float deltaTime)
    {
        var owner = ChimeraLoadout.Find(skill);
        int slot = owner ? owner.SelectedSlot(skill) : -1;
        if (slot < 0) { orig(skill, deltaTime); return; }
        try { using var input = owner.RemapSlot(slot); orig(skill, deltaTime); }
        catch (Exception e) { owner.FailSlot(slot, e); }
    }

    /// <summary>
    /// Only machines the owner has borrowed are remapped, and other machines owned by the loadout
    /// update normally.
    /// </summary>
    static void FixedUpdate(On.RoR2.EntityStateMachine.orig_ManagedFixedUpdate orig, EntityStateMachine machine, float deltaTime)
    {
        var owner = ChimeraLoadout.Find(machine);
        if (!owner || !owner.IsBorrowed(machine)) { orig(machine, deltaTime); return; }
        try { using var input = owner.Remap(machine); orig(machine, deltaTime); }
        catch (Exception e) { owner.Fail(machine, e); }
    }

    /// <summary>
    /// Frame update counterpart of FixedUpdate, with the same borrowed-machine rule.
    /// </summary>
    static void Update(On.RoR2.EntityStateMachine.orig_ManagedUpdate orig, EntityStateMachine machine)
    {
        var owner = ChimeraLoadout.Find(machine);
        if (!owner || !owner.IsBorrowed(machine)) { orig(machine); return; }
        try { using var input = owner.Remap(machine); orig(machine); }
        catch (Exception e) { owner.Fail(machine, e); }
    }

    /// <summary>
    /// Identify sees every state change on an owned machine, borrowed or not. Finished runs in
    /// finally on the borrowed path, even when the change failed.
    /// </summary>
    static void SetState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine machine, EntityStates.EntityState state)
    {
        var owner = ChimeraLoadout.Find(machine);
        if (!owner) { orig(machine, state); return; }
        owner.Identify(machine, state);
        if (!owner.IsBorrowed(machine)) { orig(machine, state); return; }
        try { using var input = owner.Remap(machine); orig(machine, state); }
        catch (Exception e) { owner.Fail(machine, e); }
        finally { owner.Finished(machine); }
    }
}
