// Stand-in for the game's EntityStates, written from this plugin's calls.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates.SolusHeart
{
    public class SolusHeartBossBaseState : BaseState
    {
        public override void OnEnter() => On.EntityStates.SolusHeart.SolusHeartBossBaseState.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }

    // Fires from the muzzles of the heart's target silhouette.
    public class DDOS : SolusHeartBossBaseState
    {
        private Transform[] _spawnPoints;

        public override void OnEnter()
        {
            base.OnEnter();
            GameObject body = gameObject;
            RoR2.SolusWeb.ChipAnimator animator = body ? body.GetComponentInChildren<RoR2.SolusWeb.ChipAnimator>(true) : null;
            _spawnPoints = animator && animator.targetSilhouette && animator.targetSilhouette.projectileMuzzleTransforms != null
                ? animator.targetSilhouette.projectileMuzzleTransforms
                : Array.Empty<Transform>();
        }

        public class DDOS_3Fires : DDOS
        {
        }
    }

    public class ProjectileGridAttackPatternBaseState : SolusHeartBossBaseState
    {
    }

    public class BaseNodePathfindingState : SolusHeartBossBaseState
    {
    }

    public class DDOSGridAttack : ProjectileGridAttackPatternBaseState
    {
    }

    public class TerrainShift : SolusHeartBossBaseState
    {
    }

    public class GroundSlamState : SolusHeartBossBaseState
    {
    }
}

namespace EntityStates.SolusHeart.Underclock
{
    public class QuickCast : ProjectileGridAttackPatternBaseState
    {
    }
}

namespace EntityStates.SolusHeart.Giant
{
    public class SolusHeartGiant : SolusHeartBossBaseState
    {
        public override void OnEnter() => On.EntityStates.SolusHeart.Giant.SolusHeartGiant.OnEnter_Hooks.Wrap(s => s.OnEnterPlain())(this);

        private void OnEnterPlain() { base.OnEnter(); }
    }
}

namespace EntityStates.SolusHeart.Death.SolusHeartFinaleSequence
{
    public class Death : EntityState
    {
        [SerializeField] public BasicPickupDropTable dropTable;
    }

    public class OfferingAccepted : EntityState
    {
        [SerializeField] public GameEndingDef GameEnding;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (UnityEngine.Networking.NetworkServer.active) FixedUpdateServer();
        }

        public void FixedUpdateServer() => On.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted.FixedUpdateServer_Hooks.Wrap(s => { })(this);
    }
}

namespace EntityStates.SolusWing
{
    public class DeathState : GenericCharacterDeath
    {
        public bool shouldCreatePostfight = true;
    }
}

namespace EntityStates.SolusWing2
{
    public class Mission5Death : EntityState
    {
    }
}
