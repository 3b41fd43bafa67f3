// Stand-in for MonoMod's generated IL.* hook events, written from this plugin's calls.
namespace IL
{
    /// <summary>
    /// Every event in this file is a plain field-like event. Adding a manipulator only stores it
    /// and nothing here invokes it, so no method's IL is rewritten. MonoMod's generated IL events
    /// differ: adding one hands the manipulator to its hook endpoint manager, which rewrites the
    /// target method, and removing one undoes that.
    /// </summary>
    public static class DroneTechSurvivorUIController
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator UpdateTarget;
    }
    public static class JunkPickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnTriggerStay;
    }
}
namespace IL.EntityStates
{
    public static class BaseState
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnEnter;
    }
    public static class ImmobilizeState
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator FixedUpdate;
    }
}
namespace IL.EntityStates.Bell.BellWeapon
{
    public static class ChargeTrioBomb
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator FixedUpdate;
    }
}
namespace IL.EntityStates.BrotherMonster
{
    public static class ExitSkyLeap
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnEnter;
    }
    public static class WeaponSlam
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator FixedUpdate;
    }
}
namespace IL.EntityStates.FalseSon
{
    public static class MeridiansWillAim
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnEnter;
    }
}
namespace IL.EntityStates.FalseSonBoss
{
    public static class SkyJumpDeathState
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator GiveColossusItem;
    }
}
namespace IL.EntityStates.FlyingVermin.Weapon
{
    public static class Spit
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator FireProjectile;
    }
}
namespace IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence
{
    public static class Death
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnEnter;
    }
    public static class OfferingAccepted
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator AddOverlayToNewMember;
        public static event global::MonoMod.Cil.ILContext.Manipulator FreezeNewMember;
    }
}
namespace IL.RoR2
{
    public static class AffixBeadAttachment
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator FireProjectile;
    }
    public static class AmmoPickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnTriggerStay;
    }
    public static class BarrageOnBossBehaviour
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnEnable;
    }
    public static class BuffPickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnTriggerStay;
    }
    public static class CharacterBody
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator IsCullable;
        public static event global::MonoMod.Cil.ILContext.Manipulator RecalculateStats;
    }
    public static class CharacterMaster
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnBodyDeath;
        public static event global::MonoMod.Cil.ILContext.Manipulator OnBodyStart;
    }
    public static class CombatDirector
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator AttemptSpawnOnTarget;
    }
    public static class ConvertPlayerMoneyToExperience
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator FixedUpdate;
    }
    public static class ElusiveAntlersPickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnTriggerStay;
    }
    public static class EscapeSequenceExtractionZone
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator ReportObjectives;
    }
    public static class GlobalEventManager
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnCharacterDeath;
        public static event global::MonoMod.Cil.ILContext.Manipulator OnCharacterHitGroundServer;
        public static event global::MonoMod.Cil.ILContext.Manipulator OnHitEnemy;
    }
    public static class GoldSiphonNearbyBodyController
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator DrainGold;
    }
    public static class GoldTitanManager
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator TryStartChannelingTitansServer;
    }
    public static class GravitatePickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator StartGravitate;
    }
    public static class HealthComponent
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator GetHealthBarValues;
        public static event global::MonoMod.Cil.ILContext.Manipulator Heal;
        public static event global::MonoMod.Cil.ILContext.Manipulator ServerFixedUpdate;
        public static event global::MonoMod.Cil.ILContext.Manipulator TakeDamageProcess;
    }
    public static class HealthPickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnTriggerStay;
    }
    public static class HoldoutZoneController
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnCollectObjectiveSources;
    }
    public static class InfiniteTowerRun
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator RecalculateDifficultyCoefficentInternal;
    }
    public static class InfiniteTowerWaveController
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnFinishedServer;
    }
    public static class MapZone
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator TryZoneStart;
    }
    public static class MoneyPickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnTriggerStay;
    }
    public static class PreGameController
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator ResolveChoiceMask;
    }
    public static class PurchaseInteraction
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnInteractionBegin;
    }
    public static class Run
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator RecalculateDifficultyCoefficentInternal;
        public static event global::MonoMod.Cil.ILContext.Manipulator SetupUserCharacterMaster;
    }
    public static class SceneDirector
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator PopulateScene;
    }
    public static class SeekerController
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator CmdTriggerHealPulse;
        public static event global::MonoMod.Cil.ILContext.Manipulator UnlockGateEffects;
    }
    public static class SetStateOnHurt
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator SetCustomStateInternal;
    }
    public static class ShrineRebirthController
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator StoreRebirthItem;
        public static event global::MonoMod.Cil.ILContext.Manipulator StoreRebirthItemChoice;
    }
    public static class TeamManager
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator GiveTeamExperience;
        public static event global::MonoMod.Cil.ILContext.Manipulator SetTeamExperience;
    }
    public static class UnlockPickup
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnTriggerStay;
    }
}
namespace IL.RoR2.Artifacts
{
    public static class DoppelgangerInvasionManager
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator PerformInvasion;
    }
    public static class SwarmsArtifactManager
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator OnSpawnCardOnSpawnedServerGlobal;
    }
}
namespace IL.RoR2.UI
{
    public static class ItemIcon
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator Awake;
        public static event global::MonoMod.Cil.ILContext.Manipulator ItemClicked;
    }
    public static class RuleBookViewerStrip
    {
        public static event global::MonoMod.Cil.ILContext.Manipulator SetData;
    }
}
