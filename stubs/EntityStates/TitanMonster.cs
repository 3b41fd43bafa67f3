// Stand-in for the game's EntityStates, written from this plugin's calls.
using UnityEngine;

namespace EntityStates.TitanMonster
{
    public class ChargeMegaLaser : BaseState
    {
        public GameObject effectPrefab;
        public GameObject laserPrefab;

        /// <summary>
        /// Unhooked, OnEnter only runs base.OnEnter; the game's version creates the charge effect
        /// and laser line here.
        /// </summary>
        public override void OnEnter() => On.EntityStates.TitanMonster.ChargeMegaLaser.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class FireMegaLaser : BaseState
    {
        public GameObject effectPrefab;
        public GameObject hitEffectPrefab;
        public GameObject laserPrefab;

        public override void OnEnter() => On.EntityStates.TitanMonster.FireMegaLaser.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class FireFist : BaseState
    {
        public GameObject chargeEffectPrefab;
        public GameObject fistEffectPrefab;
        public GameObject fireEffectPrefab;

        public override void OnEnter() => On.EntityStates.TitanMonster.FireFist.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class RechargeRocks : BaseState
    {
        public static GameObject effectPrefab;

        public override void OnEnter() => On.EntityStates.TitanMonster.RechargeRocks.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }
}
