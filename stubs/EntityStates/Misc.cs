// Stand-in for the game's EntityStates, written from this plugin's calls.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates.MeridianEvent
{
    public class FSBFPhaseBaseState : EntityState
    {
        public void OnMemberAddedServer(CharacterMaster master) => On.EntityStates.MeridianEvent.FSBFPhaseBaseState.OnMemberAddedServer_Hooks.Wrap((s, m) => { })(this, master);
    }

    public class MeridianEventCleared : EntityState
    {
        public override void OnEnter() => On.EntityStates.MeridianEvent.MeridianEventCleared.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }
}

namespace EntityStates.PrimeMeridian
{
    public class LunarGazeLaserCharge : BaseState
    {
        public override void OnEnter() => On.EntityStates.PrimeMeridian.LunarGazeLaserCharge.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }
}

namespace EntityStates.FalseSonBoss
{
    public class FissureSlam : BaseSkillState
    {
        public float baseDuration;
    }

    public class SkyJumpDeathState : GenericCharacterDeath
    {
        public static event Action falseSonUnlockEvent;
    }
}

namespace EntityStates.FalseSon
{
    public class MeridiansWillAim : BaseSkillState
    {
    }
}

namespace EntityStates.GameOver
{
    public class LingerShort : EntityState
    {
    }

    public class RoR2MainEndingSetSceneAndWaitForPlayers : EntityState
    {
        public override void FixedUpdate() => On.EntityStates.GameOver.RoR2MainEndingSetSceneAndWaitForPlayers.FixedUpdate_Hooks.Wrap(s => s.FixedUpdatePlain())(this);

        private void FixedUpdatePlain() { base.FixedUpdate(); }
    }

    public class RoR2MainEndingPlayCutscene : EntityState
    {
    }

    public class VoidEndingSetSceneAndWaitForPlayers : EntityState
    {
        public SceneDef desiredSceneDef;

        public override void FixedUpdate() => On.EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers.FixedUpdate_Hooks.Wrap(s => s.FixedUpdatePlain())(this);

        private void FixedUpdatePlain() { base.FixedUpdate(); }
    }

    public class VoidEndingPlayCutscene : EntityState
    {
    }
}

namespace EntityStates.Drifter
{
    public class RepossessExit : BaseSkillState
    {
        public GameObject chosenTarget;

        public void BagObject() => On.EntityStates.Drifter.RepossessExit.BagObject_Hooks.Wrap(s => { })(this);
    }
}

namespace EntityStates.VoidCamp
{
    public class Deactivate : EntityState
    {
        public override void OnEnter() => On.EntityStates.VoidCamp.Deactivate.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }
}

namespace EntityStates.IronHauler.Weapon
{
    public class ShootProjectile : BaseState
    {
        public bool isNonFriendly;

        public override void OnEnter() => On.EntityStates.IronHauler.Weapon.ShootProjectile.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }
}

namespace EntityStates.LunarTeleporter
{
    public class LunarTeleporterBaseState : BaseState
    {
    }

    public class Idle : LunarTeleporterBaseState
    {
    }

    public class Active : LunarTeleporterBaseState
    {
    }
}

namespace EntityStates.Interactables.GoldBeacon
{
    public class NotReady : EntityState
    {
    }
}

namespace EntityStates.ComputationalExchange
{
    public class SolusWebPortalSequence : EntityState
    {
    }
}

namespace EntityStates.SolusVendorShrine
{
    public class Disabled : EntityState
    {
    }
}

namespace EntityStates.ShrineRebirth
{
    public class ShrineRebirthEntityStates : EntityState
    {
    }
}

namespace EntityStates.BrotherHaunt
{
    public class FireRandomProjectiles : BaseState
    {
        public static float projectileVerticalOffset;
        public static float damageCoefficient;
    }
}

// Item and equipment states whose methods the Nadir artifact patches by full name.
namespace EntityStates.GoldGat
{
    /// <summary>
    /// These item states only call the base method, so none of the firing, stomping or detonation
    /// that the game's versions perform happens here.
    /// </summary>
    public class GoldGatFire : BaseState
    {
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}

namespace EntityStates.LaserTurbine
{
    public class FireMainBeamState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Headstompers
{
    public class HeadstompersFall : BaseState
    {
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}

namespace EntityStates.VagrantNovaItem
{
    public class DetonateState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.DroneWeaponsChainGun
{
    public class FireChainGun : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
