// Stand-in for the game's EntityStates, written from this plugin's calls.
using RoR2.Skills;
using UnityEngine;

namespace EntityStates.VoidRaidCrab
{
    public class BaseVacuumAttackState : BaseState
    {
        public string animLayerName;
        public string animStateName;
        public string animPlaybackRateParamName;

        protected Transform vacuumOrigin { get; set; }

        /// <summary>
        /// Entering runs only BaseState.OnEnter, through the hook wrapper, in this stub; the game's
        /// state also plays the animation named by these fields, which this stub never does.
        /// </summary>
        public override void OnEnter() => On.EntityStates.VoidRaidCrab.BaseVacuumAttackState.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class VacuumEnter : BaseVacuumAttackState
    {
    }

    public class VacuumAttack : BaseVacuumAttackState
    {
        public static GameObject killSphereVfxPrefab;

        public float baseDuration;
    }

    public class VacuumExit : BaseVacuumAttackState
    {
    }

    public class DeathState : GenericCharacterDeath
    {
    }
}

namespace EntityStates.VoidRaidCrab.Weapon
{
    public class BaseMultiBeamState : BaseSkillState
    {
        public static string muzzleName;

        public string animationLayerName;
        public string animationStateName;
        public string animationPlaybackRateParam;

        public override void OnEnter() => On.EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class ChargeMultiBeam : BaseMultiBeamState
    {
    }

    public class BaseFireMultiBeam : BaseMultiBeamState
    {
        public override void OnEnter() => On.EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    public class FireMultiBeamSmall : BaseFireMultiBeam
    {
        public int numFireBeforeFinale;
        public float blastRadius;
        public float blastDamageCoefficient;
    }

    public class FireMultiBeamFinale : BaseFireMultiBeam
    {
        public SkillDef nextSkillDef;
        public GameObject projectilePrefab;
    }
}
