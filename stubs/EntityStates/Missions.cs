// Stand-in for the game's EntityStates, written from this plugin's calls.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates.Missions.BrotherEncounter
{
    public class BrotherEncounterBaseState : EntityState
    {
    }

    // A boss phase: the child of the encounter's ChildLocator named by phaseControllerChildString
    // carries the phase's ScriptedCombatEncounter and BossGroup.
    public class BrotherEncounterPhaseBaseState : BrotherEncounterBaseState
    {
        public float durationBeforeEnablingCombatEncounter;
        public ScriptedCombatEncounter phaseScriptedCombatEncounter;
        public BossGroup phaseBossGroup;
        private bool encounterBegun;

        public virtual string phaseControllerChildString => null;
        public virtual EntityState nextState => null;

        public override void OnEnter() => On.EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain()
        {
            base.OnEnter();
            ChildLocator locator = GetComponent<ChildLocator>();
            Transform phase = locator && phaseControllerChildString != null ? locator.FindChild(phaseControllerChildString) : null;
            if (!phase) return;
            phaseScriptedCombatEncounter = phase.GetComponent<ScriptedCombatEncounter>();
            phaseBossGroup = phase.GetComponent<BossGroup>();
        }

        /// <summary>
        /// FixedUpdate here only begins the encounter once and never moves to nextState; in the
        /// game, the phase advances to nextState once its boss group is defeated.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (encounterBegun || fixedAge < durationBeforeEnablingCombatEncounter) return;
            encounterBegun = true;
            PreEncounterBegin();
            if (NetworkServer.active && phaseScriptedCombatEncounter) phaseScriptedCombatEncounter.BeginEncounter();
        }

        public virtual void PreEncounterBegin() { }
    }

    public class Phase1 : BrotherEncounterPhaseBaseState
    {
        public override string phaseControllerChildString => "Phase1";
        public override EntityState nextState => new Phase2();

        public override void OnEnter() => On.EntityStates.Missions.BrotherEncounter.Phase1.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class Phase2 : BrotherEncounterPhaseBaseState
    {
        public override string phaseControllerChildString => "Phase2";
        public override EntityState nextState => new Phase3();

        public override void OnEnter() => On.EntityStates.Missions.BrotherEncounter.Phase2.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class Phase3 : BrotherEncounterPhaseBaseState
    {
        public override string phaseControllerChildString => "Phase3";
        public override EntityState nextState => new Phase4();

        public override void OnEnter() => On.EntityStates.Missions.BrotherEncounter.Phase3.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class Phase4 : BrotherEncounterPhaseBaseState
    {
        public override string phaseControllerChildString => "Phase4";
        public override EntityState nextState => new BossDeath();

        public override void OnEnter() => On.EntityStates.Missions.BrotherEncounter.Phase4.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class BossDeath : BrotherEncounterBaseState
    {
    }

    public class EncounterFinished : BrotherEncounterBaseState
    {
    }
}
