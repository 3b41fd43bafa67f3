// Stand-in for the game's EntityStates, written from this plugin's calls.
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EntityStates.BrotherMonster
{
    /// <summary>
    /// These boss states have empty bodies here, so entering one runs only the EntityState and
    /// BaseState code; the game's versions carry out the leap, slam, spawn and death behavior.
    /// </summary>
    public class EnterSkyLeap : BaseState
    {
    }

    public class ExitSkyLeap : BaseState
    {
    }

    public class SkyLeapDeathState : GenericCharacterDeath
    {
    }

    public class TrueDeathState : GenericCharacterDeath
    {
    }

    public class SkySpawnState : BaseState
    {
    }

    public class ThroneSpawnState : BaseState
    {
    }

    public class WeaponSlam : BaseState
    {
    }

    public class FistSlam : BaseState
    {
        private bool hasAttacked;

        public override void OnExit() => On.EntityStates.BrotherMonster.FistSlam.OnExit_Hooks.Wrap(s => s.OnExitPlain())(this);

        private void OnExitPlain() { base.OnExit(); }
    }

    public class SpellChannelEnterState : BaseState
    {
    }

    public class SpellChannelExitState : BaseState
    {
        public override void OnExit() => On.EntityStates.BrotherMonster.SpellChannelExitState.OnExit_Hooks.Wrap(s => s.OnExitPlain())(this);

        private void OnExitPlain() { base.OnExit(); }
    }

    public class UltEnterState : BaseState
    {
        public static float duration;
        public static string soundString;
        public static int requiredKarmaForPhantom;
    }

    public class UltChannelState : BaseState
    {
        public static SkillDef replacementSkillDef;
        public static int totalWaves;
        public static BrotherUltPattern patternLeft;
        public static BrotherUltPattern patternRight;
        public static BrotherUltPattern patternStatic;
        public static GameObject channelEffectPrefab;
        public static GameObject channelBeginMuzzleflashEffectPrefab;
        public static string enterSoundString;
        public static string exitSoundString;
        public static int waveProjectileCount;
        public static float waveProjectileDamageCoefficient;
        public static float waveProjectileForce;
    }

    public class UltExitState : BaseState
    {
        public static float duration;
        public static GameObject channelFinishEffectPrefab;
    }
}

namespace EntityStates.BrotherMonster.Weapon
{
    public class FireLunarShards : BaseSkillState
    {
        public float baseDuration;
        public float damageCoefficient;
        public float maxSpread;
        public float spreadYawScale;
        public float spreadPitchScale;
    }

    public class FireLunarShardsHurt : FireLunarShards
    {
    }
}
