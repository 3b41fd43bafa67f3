/*
 * A per-body component that places chosen donor skills into the body's four GenericSkill slots as
 * loadout-priority overrides. Apply sets or removes the overrides, and TryBegin or Identify
 * records which slot a state machine is running. Remap and RemapSlot return an InputScope that
 * points the donor's slot at this slot's button and GenericSkill for the scope's lifetime. Any
 * failure disables only that slot: it is logged, reported and returned to the base skill. A static
 * registry lets Find look up the component from any component on the same object.
 */
using EntityStates;
using HG;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty {
    internal sealed class ChimeraLoadout : MonoBehaviour {
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy.
        /// </summary>
        private static readonly Dictionary<GameObject, ChimeraLoadout> Owners = new();

        internal static ChimeraLoadout Find(Component component) {
            // The Count test skips the lookup when no loadout exists, and the Unity bool check
            // drops destroyed entries.
            return Owners.Count != 0 && Owners.TryGetValue(component.gameObject, out ChimeraLoadout loadout) && loadout ? loadout : null;
        }

        private void Awake() {
            Owners[gameObject] = this;
        }

        private void OnDestroy() {
            Owners.Remove(gameObject);
        }

        /// <summary>
        /// Borrowed skill per destination slot, or null where the base skill is used.
        /// </summary>
        private readonly ChimeraCatalog.Skill[] selected = new ChimeraCatalog.Skill[4];
        /// <summary>
        /// The body's GenericSkills, cached by Apply, in GetSlot order.
        /// </summary>
        private readonly GenericSkill[] slots = new GenericSkill[4];
        /// <summary>
        /// Maps each state machine to the slot whose borrowed skill it is running.
        /// </summary>
        private readonly Dictionary<EntityStateMachine, int> executing = new();
        /// <summary>
        /// Slots that Apply no longer changes once listed.
        /// </summary>
        private readonly HashSet<int> failed = new();
        private CharacterBody body;
        /// <summary>
        /// While recovering is set, IsBorrowed reports false and nested Fail calls are ignored.
        /// </summary>
        private bool recovering;
        private bool applying;

        internal void Apply(ChimeraSelection selection) {
            // A re-entrant Apply during Apply is ignored.
            if (applying) return; applying = true; try {
                body = GetComponent<CharacterBody>();
                for (int s = 0; s < 4; s++)
                    slots[s] = ChimeraCatalog.GetSlot(body.skillLocator, s);
                bool any = false;
                for (int slot = 0; slot < 4; slot++) {
                    // Bit n disables slot n; for example, a mask of 5 (binary 101) restores slots
                    // 0 and 2 and marks them failed.
                    if ((selection.DisabledSlots & 1 << slot) != 0) {
                        Restore(slot);
                        failed.Add(slot);
                        continue;
                    }
                    ChimeraCatalog.Skill next = ChimeraCatalog.FindSkill(selection.Skills[slot]);
                    // An unknown or empty key gives null, which removes any current override.
                    if (next == selected[slot] || failed.Contains(slot)) continue;
                    GenericSkill genericSkill = slots[slot];
                    if (!genericSkill) continue;
                    try {
                        any = true;
                        // The old override is removed first, so each slot holds at most one
                        // override from this component.
                        if (selected[slot] != null) genericSkill.UnsetSkillOverride(this, selected[slot].Def, GenericSkill.SkillOverridePriority.Loadout);
                        selected[slot] = next;
                        if (next != null) {
                            ChimeraGeometry.Prepare(body, next);
                            // The override is set while the donor's slot is mapped onto this one.
                            // For example, a donor special placed in slot 1 reads skill2 input and
                            // slot 1's GenericSkill as its special.
                            using var map = new InputScope(body.inputBank, body.skillLocator, next.Slot, slot);
                            genericSkill.SetSkillOverride(this, next.Def, GenericSkill.SkillOverridePriority.Loadout);
                        }
                    } catch (Exception e) {
                        // An exception disables only this slot, and the loop goes on with the
                        // rest.
                        Disable(slot, e);
                    }
                }
                // Stats are recomputed once, and only if some slot changed.
                if (any) body.MarkAllStatsDirty();
            } finally {
                applying = false;
            }
        }

        internal bool TryBegin(GenericSkill skill) {
            for (int slot = 0; slot < 4; slot++) {
                // Matches only while the slot still runs the borrowed def, so an override replaced
                // from elsewhere isn't tracked.
                if (slots[slot] == skill && selected[slot] != null && skill.skillDef == selected[slot].Def && !failed.Contains(slot)) {
                    if (!skill.stateMachine) return false;
                    executing[skill.stateMachine] = slot;
                    return true;
                }
            }
            return false;
        }

        internal void Identify(EntityStateMachine machine, EntityState state) {
            // Used for machines not yet tracked: the entering state's type is compared with each
            // live borrowed skill's activation state on that slot's machine, and the first match
            // wins.
            if (executing.ContainsKey(machine)) return;
            for (int slot = 0; slot < 4; slot++)
                if (selected[slot] != null && !failed.Contains(slot) && selected[slot].Def.activationState.stateType == state.GetType() && slots[slot].stateMachine == machine) {
                    executing[machine] = slot; return;
                }
        }

        internal bool IsBorrowed(EntityStateMachine machine) {
            // False during Fail's recovery, so the reset state isn't treated as borrowed.
            return !recovering && executing.ContainsKey(machine);
        }

        internal int SelectedSlot(GenericSkill skill) {
            for (int slot = 0; slot < 4; slot++)
                if (slots[slot] == skill && selected[slot] != null && skill.skillDef == selected[slot].Def && !failed.Contains(slot)) return slot;
            return -1;
        }

        internal InputScope RemapSlot(int slot) {
            // Assumes selected[slot] is set, as it is after SelectedSlot returns that slot.
            return new InputScope(body.inputBank, body.skillLocator, selected[slot].Slot, slot);
        }

        internal void FailSlot(int slot, Exception error) {
            Disable(slot, error);
        }

        internal void Finished(EntityStateMachine machine) {
            // Tracking lasts until the machine is back in its main state, so follow-up states of
            // the skill stay mapped.
            if (machine.IsInMainState()) executing.Remove(machine);
        }

        internal InputScope Remap(EntityStateMachine machine) {
            // A default scope has no input or locator, so its Dispose does nothing.
            if (!executing.TryGetValue(machine, out int slot) || selected[slot] == null) return default;
            return new InputScope(body.inputBank, body.skillLocator, selected[slot].Slot, slot);
        }

        internal void Fail(EntityStateMachine machine, Exception error) {
            if (recovering || !executing.TryGetValue(machine, out int slot)) return;
            // Removed before recovery so the reset state isn't mapped or failed again.
            executing.Remove(machine);
            recovering = true;
            try {
                Disable(slot, error);
                ChimeraRecovery.ResetState(machine);
            } finally {
                recovering = false;
            }
        }

        private void Disable(int slot, Exception error) {
            // The Add result makes Disable run once per slot; later errors for that slot are
            // neither logged nor reported.
            if (!failed.Add(slot)) return;
            var skill = selected[slot];
            ChimeraModule.Log.LogError($"Chimera incompatible skill: base={body.name}, slot={slot}, skill={skill?.Key}. Reverting slot to its base skill. {error}");
            // The chat notice is shown only where the body has effective authority, naming the
            // skill or else the slot.
            if (body.hasEffectiveAuthority) Chat.AddMessage("<color=#C5A4F5>奇美拉：" + (skill?.Name ?? ChimeraCatalog.SlotNames[slot]) + " 与当前基底不兼容，已恢复基底技能。</color>");
            Restore(slot);
            ChimeraNetwork.ReportFailure(body, slot);
        }

        private void Restore(int slot) {
            ChimeraCatalog.Skill previous = selected[slot];
            if (previous == null) return;
            selected[slot] = null;
            if (previous != null) {
                GenericSkill genericSkill = slots[slot];
                try { genericSkill.UnsetSkillOverride(this, previous.Def, GenericSkill.SkillOverridePriority.Loadout); }
                catch (Exception cleanup) { ChimeraModule.Log.LogError($"Chimera skill cleanup failed: {cleanup}"); }
                // If the def is still the borrowed one after the unset, ChimeraRecovery puts the
                // base skill back.
                if (genericSkill.skillDef == previous.Def) ChimeraRecovery.RestoreBaseSkill(genericSkill);
            }
        }

        /// <summary>
        /// For its lifetime, the source slot's locator entry and button state are replaced with the
        /// destination's; Dispose restores both. For example, source 3 and destination 1 set
        /// special to the secondary GenericSkill and skill4 to skill2's state, and the destination
        /// stays untouched.
        /// </summary>
        internal readonly struct InputScope : System.IDisposable {
            private readonly InputBankTest input;
            private readonly int source;
            private readonly SkillLocator locator;
            private readonly GenericSkill previousSkill;
            private readonly InputBankTest.ButtonState previous;

            internal InputScope(InputBankTest input, SkillLocator locator, int source, int destination) {
                // Equal slots leave input and locator null, making the scope a no-op.
                this.input = source == destination ? null : input;
                this.source = source;
                this.locator = null;
                previousSkill = null;
                previous = default;
                if (!this.input) return;
                this.locator = locator;
                previousSkill = ChimeraCatalog.GetSlot(locator, source);
                SetSlot(locator, source, ChimeraCatalog.GetSlot(locator, destination));
                // Captured before the overwrite so that Dispose can restore it.
                previous = Get(input, source);
                Set(input, source, Get(input, destination));
            }

            public void Dispose() {
                if (input) Set(input, source, previous);
                if (locator) SetSlot(locator, source, previousSkill);
            }

            private static void SetSlot(SkillLocator locator, int slot, GenericSkill value) {
                switch (slot) { case 0: locator.primary = value; break; case 1: locator.secondary = value; break; case 2: locator.utility = value; break; default: locator.special = value; break; }
            }

            private static InputBankTest.ButtonState Get(InputBankTest input, int slot) {
                return slot switch { 0 => input.skill1, 1 => input.skill2, 2 => input.skill3, _ => input.skill4 };
            }

            private static void Set(InputBankTest input, int slot, InputBankTest.ButtonState value) {
                switch (slot) { case 0: input.skill1 = value; break; case 1: input.skill2 = value; break; case 2: input.skill3 = value; break; default: input.skill4 = value; break; }
            }
        }

        /// <summary>
        /// Self-test over all 16 source and destination pairs on an inactive temporary object.
        /// Inside the scope, the source must show the destination's skill and pressed button. A
        /// nested identical scope must leave that in place after it closes. After the outer scope,
        /// the original slot and all buttons must be back, and the first mismatch returns false.
        /// </summary>
        internal static bool AuditInputMappings() {
            var host = new GameObject("ChimeraInputAudit");
            host.SetActive(false);
            try {
                var input = host.AddComponent<InputBankTest>();
                var locator = host.AddComponent<SkillLocator>();
                locator.primary = host.AddComponent<GenericSkill>();
                locator.secondary = host.AddComponent<GenericSkill>();
                locator.utility = host.AddComponent<GenericSkill>();
                locator.special = host.AddComponent<GenericSkill>();
                for (int source = 0; source < 4; source++)
                for (int destination = 0; destination < 4; destination++) {
                    var sourceSkill = ChimeraCatalog.GetSlot(locator, source);
                    var destinationSkill = ChimeraCatalog.GetSlot(locator, destination);
                    // Only the destination button is pressed, so reading the source shows whether
                    // the button state was copied.
                    input.skill1 = new() { down = destination == 0 };
                    input.skill2 = new() { down = destination == 1 };
                    input.skill3 = new() { down = destination == 2 };
                    input.skill4 = new() { down = destination == 3 };
                    bool expected;
                    using (new InputScope(input, locator, source, destination)) {
                        expected = ChimeraCatalog.GetSlot(locator, source) == destinationSkill &&
                            (source == 0 ? input.skill1.down : source == 1 ? input.skill2.down : source == 2 ? input.skill3.down : input.skill4.down);
                        // The nested scope saves the already-remapped values, so its Dispose must
                        // leave the remapping intact.
                        using (new InputScope(input, locator, source, destination)) { }
                        expected &= ChimeraCatalog.GetSlot(locator, source) == destinationSkill;
                    }
                    if (ChimeraCatalog.GetSlot(locator, source) != sourceSkill || input.skill1.down != (destination == 0) || input.skill2.down != (destination == 1) ||
                            input.skill3.down != (destination == 2) || input.skill4.down != (destination == 3)) return false;
                    if (!expected) return false;
                }
                return true;
            } finally {
                // Destroyed on every path, including early false returns.
                UnityEngine.Object.DestroyImmediate(host);
            }
        }
    }
}
