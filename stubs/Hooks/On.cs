// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
namespace On.EntityStates.BrotherMonster
{
    public static class FistSlam
    {
        public delegate void orig_OnExit(global::EntityStates.BrotherMonster.FistSlam self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.BrotherMonster.FistSlam self);
        /// <summary>
        /// Every class in this file keeps its hooks in a public static HookList field, which
        /// MonoMod's generated On classes do not have. The event's add and remove pass the hook to
        /// that list, while MonoMod's add detours the game method itself. The VoidRaidCrab stub
        /// states read such a list back through Wrap in their OnEnter.
        /// </summary>
        public static readonly StandIn.HookList<orig_OnExit> OnExit_Hooks = new StandIn.HookList<orig_OnExit>();
        public static event hook_OnExit OnExit { add => OnExit_Hooks.Add(value); remove => OnExit_Hooks.Remove(value); }
    }
    public static class SpellChannelExitState
    {
        public delegate void orig_OnExit(global::EntityStates.BrotherMonster.SpellChannelExitState self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.BrotherMonster.SpellChannelExitState self);
        public static readonly StandIn.HookList<orig_OnExit> OnExit_Hooks = new StandIn.HookList<orig_OnExit>();
        public static event hook_OnExit OnExit { add => OnExit_Hooks.Add(value); remove => OnExit_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.Drifter
{
    public static class RepossessExit
    {
        public delegate void orig_BagObject(global::EntityStates.Drifter.RepossessExit self);
        public delegate void hook_BagObject(orig_BagObject orig, global::EntityStates.Drifter.RepossessExit self);
        public static readonly StandIn.HookList<orig_BagObject> BagObject_Hooks = new StandIn.HookList<orig_BagObject>();
        public static event hook_BagObject BagObject { add => BagObject_Hooks.Add(value); remove => BagObject_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.GameOver
{
    public static class RoR2MainEndingSetSceneAndWaitForPlayers
    {
        public delegate void orig_FixedUpdate(global::EntityStates.GameOver.RoR2MainEndingSetSceneAndWaitForPlayers self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.GameOver.RoR2MainEndingSetSceneAndWaitForPlayers self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
    }
    public static class VoidEndingSetSceneAndWaitForPlayers
    {
        public delegate void orig_FixedUpdate(global::EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.IronHauler.Weapon
{
    public static class ShootProjectile
    {
        public delegate void orig_OnEnter(global::EntityStates.IronHauler.Weapon.ShootProjectile state);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.IronHauler.Weapon.ShootProjectile state);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.MeridianEvent
{
    public static class FSBFPhaseBaseState
    {
        public delegate void orig_OnMemberAddedServer(global::EntityStates.MeridianEvent.FSBFPhaseBaseState self, global::RoR2.CharacterMaster master);
        public delegate void hook_OnMemberAddedServer(orig_OnMemberAddedServer orig, global::EntityStates.MeridianEvent.FSBFPhaseBaseState self, global::RoR2.CharacterMaster master);
        public static readonly StandIn.HookList<orig_OnMemberAddedServer> OnMemberAddedServer_Hooks = new StandIn.HookList<orig_OnMemberAddedServer>();
        public static event hook_OnMemberAddedServer OnMemberAddedServer { add => OnMemberAddedServer_Hooks.Add(value); remove => OnMemberAddedServer_Hooks.Remove(value); }
    }
    public static class MeridianEventCleared
    {
        public delegate void orig_OnEnter(global::EntityStates.MeridianEvent.MeridianEventCleared self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.MeridianEvent.MeridianEventCleared self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.Missions.BrotherEncounter
{
    public static class BrotherEncounterPhaseBaseState
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class Phase1
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.Phase1 self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.Phase1 self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class Phase2
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.Phase2 self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.Phase2 self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class Phase3
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.Phase3 self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.Phase3 self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class Phase4
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.Phase4 self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.Phase4 self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.PrimeMeridian
{
    public static class LunarGazeLaserCharge
    {
        public delegate void orig_OnEnter(global::EntityStates.PrimeMeridian.LunarGazeLaserCharge self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.PrimeMeridian.LunarGazeLaserCharge self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.Railgunner.Reload
{
    public static class BoostConfirm
    {
        public delegate void orig_OnEnter(global::EntityStates.Railgunner.Reload.BoostConfirm self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Railgunner.Reload.BoostConfirm self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class Reloading
    {
        public delegate void orig_OnEnter(global::EntityStates.Railgunner.Reload.Reloading self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Railgunner.Reload.Reloading self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.Seeker
{
    public static class SojournBase
    {
        public delegate void orig_OnEnter(global::EntityStates.Seeker.SojournBase self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Seeker.SojournBase self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class SpiritPunch
    {
        public delegate void orig_OnEnter(global::EntityStates.Seeker.SpiritPunch self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Seeker.SpiritPunch self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.SolusHeart
{
    public static class SolusHeartBossBaseState
    {
        public delegate void orig_OnEnter(global::EntityStates.SolusHeart.SolusHeartBossBaseState state);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.SolusHeart.SolusHeartBossBaseState state);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence
{
    public static class OfferingAccepted
    {
        public delegate void orig_FixedUpdateServer(global::EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted self);
        public delegate void hook_FixedUpdateServer(orig_FixedUpdateServer orig, global::EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted self);
        public static readonly StandIn.HookList<orig_FixedUpdateServer> FixedUpdateServer_Hooks = new StandIn.HookList<orig_FixedUpdateServer>();
        public static event hook_FixedUpdateServer FixedUpdateServer { add => FixedUpdateServer_Hooks.Add(value); remove => FixedUpdateServer_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.SolusHeart.Giant
{
    public static class SolusHeartGiant
    {
        public delegate void orig_OnEnter(global::EntityStates.SolusHeart.Giant.SolusHeartGiant self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.SolusHeart.Giant.SolusHeartGiant self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.TitanMonster
{
    public static class ChargeMegaLaser
    {
        public delegate void orig_OnEnter(global::EntityStates.TitanMonster.ChargeMegaLaser self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.TitanMonster.ChargeMegaLaser self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class FireFist
    {
        public delegate void orig_OnEnter(global::EntityStates.TitanMonster.FireFist self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.TitanMonster.FireFist self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class FireMegaLaser
    {
        public delegate void orig_OnEnter(global::EntityStates.TitanMonster.FireMegaLaser self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.TitanMonster.FireMegaLaser self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class RechargeRocks
    {
        public delegate void orig_OnEnter(global::EntityStates.TitanMonster.RechargeRocks self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.TitanMonster.RechargeRocks self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.VoidCamp
{
    public static class Deactivate
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidCamp.Deactivate self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidCamp.Deactivate self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.VoidRaidCrab
{
    public static class BaseVacuumAttackState
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidRaidCrab.BaseVacuumAttackState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidRaidCrab.BaseVacuumAttackState self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.EntityStates.VoidRaidCrab.Weapon
{
    public static class BaseFireMultiBeam
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
    public static class BaseMultiBeamState
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
namespace On.RoR2
{
    public static class ArenaMissionController
    {
        public delegate void orig_EndRound(global::RoR2.ArenaMissionController self);
        public delegate void hook_EndRound(orig_EndRound orig, global::RoR2.ArenaMissionController self);
        public static readonly StandIn.HookList<orig_EndRound> EndRound_Hooks = new StandIn.HookList<orig_EndRound>();
        public static event hook_EndRound EndRound { add => EndRound_Hooks.Add(value); remove => EndRound_Hooks.Remove(value); }
    }
    public static class BarrelInteraction
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.BarrelInteraction self, global::RoR2.Interactor who);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.BarrelInteraction self, global::RoR2.Interactor who);
        public static readonly StandIn.HookList<orig_OnInteractionBegin> OnInteractionBegin_Hooks = new StandIn.HookList<orig_OnInteractionBegin>();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => OnInteractionBegin_Hooks.Add(value); remove => OnInteractionBegin_Hooks.Remove(value); }
    }
    public static class BazaarController
    {
        public delegate void orig_Start(global::RoR2.BazaarController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.BazaarController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
    public static class BlastAttack
    {
        public delegate global::RoR2.BlastAttack.Result orig_Fire(global::RoR2.BlastAttack self);
        public delegate global::RoR2.BlastAttack.Result hook_Fire(orig_Fire orig, global::RoR2.BlastAttack self);
        public static readonly StandIn.HookList<orig_Fire> Fire_Hooks = new StandIn.HookList<orig_Fire>();
        public static event hook_Fire Fire { add => Fire_Hooks.Add(value); remove => Fire_Hooks.Remove(value); }
        public delegate global::RoR2.BlastAttack.Result orig_FireNoDamage(global::RoR2.BlastAttack self);
        public delegate global::RoR2.BlastAttack.Result hook_FireNoDamage(orig_FireNoDamage orig, global::RoR2.BlastAttack self);
        public static readonly StandIn.HookList<orig_FireNoDamage> FireNoDamage_Hooks = new StandIn.HookList<orig_FireNoDamage>();
        public static event hook_FireNoDamage FireNoDamage { add => FireNoDamage_Hooks.Add(value); remove => FireNoDamage_Hooks.Remove(value); }
    }
    public static class BossGroup
    {
        public delegate void orig_DropRewards(global::RoR2.BossGroup boss);
        public delegate void hook_DropRewards(orig_DropRewards orig, global::RoR2.BossGroup boss);
        public static readonly StandIn.HookList<orig_DropRewards> DropRewards_Hooks = new StandIn.HookList<orig_DropRewards>();
        public static event hook_DropRewards DropRewards { add => DropRewards_Hooks.Add(value); remove => DropRewards_Hooks.Remove(value); }
    }
    public static class CameraRigController
    {
        public delegate void orig_EarlyUpdate(global::RoR2.CameraRigController self);
        public delegate void hook_EarlyUpdate(orig_EarlyUpdate orig, global::RoR2.CameraRigController self);
        public static readonly StandIn.HookList<orig_EarlyUpdate> EarlyUpdate_Hooks = new StandIn.HookList<orig_EarlyUpdate>();
        public static event hook_EarlyUpdate EarlyUpdate { add => EarlyUpdate_Hooks.Add(value); remove => EarlyUpdate_Hooks.Remove(value); }
        public delegate void orig_GenerateCameraModeContext(global::RoR2.CameraRigController self, out global::RoR2.CameraModes.CameraModeBase.CameraModeContext result);
        public delegate void hook_GenerateCameraModeContext(orig_GenerateCameraModeContext orig, global::RoR2.CameraRigController self, out global::RoR2.CameraModes.CameraModeBase.CameraModeContext result);
        public static readonly StandIn.HookList<orig_GenerateCameraModeContext> GenerateCameraModeContext_Hooks = new StandIn.HookList<orig_GenerateCameraModeContext>();
        public static event hook_GenerateCameraModeContext GenerateCameraModeContext { add => GenerateCameraModeContext_Hooks.Add(value); remove => GenerateCameraModeContext_Hooks.Remove(value); }
    }
    public static class CameraTargetParams
    {
        public delegate void orig_CalcParams(global::RoR2.CameraTargetParams self, out global::RoR2.CharacterCameraParamsData dest);
        public delegate void hook_CalcParams(orig_CalcParams orig, global::RoR2.CameraTargetParams self, out global::RoR2.CharacterCameraParamsData dest);
        public static readonly StandIn.HookList<orig_CalcParams> CalcParams_Hooks = new StandIn.HookList<orig_CalcParams>();
        public static event hook_CalcParams CalcParams { add => CalcParams_Hooks.Add(value); remove => CalcParams_Hooks.Remove(value); }
    }
    public static class CharacterBody
    {
        public delegate void orig_Start(global::RoR2.CharacterBody body);
        public delegate void hook_Start(orig_Start orig, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static readonly StandIn.HookList<orig_RecalculateStats> RecalculateStats_Hooks = new StandIn.HookList<orig_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => RecalculateStats_Hooks.Add(value); remove => RecalculateStats_Hooks.Remove(value); }
    }
    public static class CharacterMaster
    {
        public delegate void orig_SpawnRemoteOperationDrone(global::RoR2.CharacterMaster self, string droneBodyToSpawn, uint moneyToUse);
        public delegate void hook_SpawnRemoteOperationDrone(orig_SpawnRemoteOperationDrone orig, global::RoR2.CharacterMaster self, string droneBodyToSpawn, uint moneyToUse);
        public static readonly StandIn.HookList<orig_SpawnRemoteOperationDrone> SpawnRemoteOperationDrone_Hooks = new StandIn.HookList<orig_SpawnRemoteOperationDrone>();
        public static event hook_SpawnRemoteOperationDrone SpawnRemoteOperationDrone { add => SpawnRemoteOperationDrone_Hooks.Add(value); remove => SpawnRemoteOperationDrone_Hooks.Remove(value); }
        public delegate void orig_GiveMoney_uint_bool(global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);
        public delegate void hook_GiveMoney_uint_bool(orig_GiveMoney_uint_bool orig, global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);
        public static readonly StandIn.HookList<orig_GiveMoney_uint_bool> GiveMoney_uint_bool_Hooks = new StandIn.HookList<orig_GiveMoney_uint_bool>();
        public static event hook_GiveMoney_uint_bool GiveMoney_uint_bool { add => GiveMoney_uint_bool_Hooks.Add(value); remove => GiveMoney_uint_bool_Hooks.Remove(value); }
        public delegate void orig_GiveExperience(global::RoR2.CharacterMaster self, ulong amount);
        public delegate void hook_GiveExperience(orig_GiveExperience orig, global::RoR2.CharacterMaster self, ulong amount);
        public static readonly StandIn.HookList<orig_GiveExperience> GiveExperience_Hooks = new StandIn.HookList<orig_GiveExperience>();
        public static event hook_GiveExperience GiveExperience { add => GiveExperience_Hooks.Add(value); remove => GiveExperience_Hooks.Remove(value); }
        public delegate global::RoR2.CharacterBody orig_SpawnBody_SpawnBodyArgs(global::RoR2.CharacterMaster self, global::RoR2.CharacterMaster.SpawnBodyArgs args);
        public delegate global::RoR2.CharacterBody hook_SpawnBody_SpawnBodyArgs(orig_SpawnBody_SpawnBodyArgs orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterMaster.SpawnBodyArgs args);
        public static readonly StandIn.HookList<orig_SpawnBody_SpawnBodyArgs> SpawnBody_SpawnBodyArgs_Hooks = new StandIn.HookList<orig_SpawnBody_SpawnBodyArgs>();
        public static event hook_SpawnBody_SpawnBodyArgs SpawnBody_SpawnBodyArgs { add => SpawnBody_SpawnBodyArgs_Hooks.Add(value); remove => SpawnBody_SpawnBodyArgs_Hooks.Remove(value); }
        public delegate void orig_OnDestroy(global::RoR2.CharacterMaster self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::RoR2.CharacterMaster self);
        public static readonly StandIn.HookList<orig_OnDestroy> OnDestroy_Hooks = new StandIn.HookList<orig_OnDestroy>();
        public static event hook_OnDestroy OnDestroy { add => OnDestroy_Hooks.Add(value); remove => OnDestroy_Hooks.Remove(value); }
        public delegate void orig_OnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyDeath(orig_OnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_OnBodyDeath> OnBodyDeath_Hooks = new StandIn.HookList<orig_OnBodyDeath>();
        public static event hook_OnBodyDeath OnBodyDeath { add => OnBodyDeath_Hooks.Add(value); remove => OnBodyDeath_Hooks.Remove(value); }
        public delegate void orig_OnBodyStart(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyStart(orig_OnBodyStart orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_OnBodyStart> OnBodyStart_Hooks = new StandIn.HookList<orig_OnBodyStart>();
        public static event hook_OnBodyStart OnBodyStart { add => OnBodyStart_Hooks.Add(value); remove => OnBodyStart_Hooks.Remove(value); }
        public delegate bool orig_GetInRemoteOp(global::RoR2.CharacterMaster master);
        public delegate bool hook_GetInRemoteOp(orig_GetInRemoteOp orig, global::RoR2.CharacterMaster master);
        public static readonly StandIn.HookList<orig_GetInRemoteOp> GetInRemoteOp_Hooks = new StandIn.HookList<orig_GetInRemoteOp>();
        public static event hook_GetInRemoteOp GetInRemoteOp { add => GetInRemoteOp_Hooks.Add(value); remove => GetInRemoteOp_Hooks.Remove(value); }
    }
    public static class CharacterMasterNotificationQueue
    {
        public delegate void orig_PushItemNotificationCustom(global::RoR2.CharacterMaster master, global::RoR2.ItemIndex item, global::RoR2.CharacterMasterNotificationQueue.CustomOverrideInfo info);
        public delegate void hook_PushItemNotificationCustom(orig_PushItemNotificationCustom orig, global::RoR2.CharacterMaster master, global::RoR2.ItemIndex item, global::RoR2.CharacterMasterNotificationQueue.CustomOverrideInfo info);
        public static readonly StandIn.HookList<orig_PushItemNotificationCustom> PushItemNotificationCustom_Hooks = new StandIn.HookList<orig_PushItemNotificationCustom>();
        public static event hook_PushItemNotificationCustom PushItemNotificationCustom { add => PushItemNotificationCustom_Hooks.Add(value); remove => PushItemNotificationCustom_Hooks.Remove(value); }
        public delegate void orig_PushNotification(global::RoR2.CharacterMasterNotificationQueue self, global::RoR2.CharacterMasterNotificationQueue.NotificationInfo info, float duration);
        public delegate void hook_PushNotification(orig_PushNotification orig, global::RoR2.CharacterMasterNotificationQueue self, global::RoR2.CharacterMasterNotificationQueue.NotificationInfo info, float duration);
        public static readonly StandIn.HookList<orig_PushNotification> PushNotification_Hooks = new StandIn.HookList<orig_PushNotification>();
        public static event hook_PushNotification PushNotification { add => PushNotification_Hooks.Add(value); remove => PushNotification_Hooks.Remove(value); }
    }
    public static class Chat
    {
        public delegate void orig_CCSay(global::RoR2.ConCommandArgs args);
        public delegate void hook_CCSay(orig_CCSay orig, global::RoR2.ConCommandArgs args);
        public static readonly StandIn.HookList<orig_CCSay> CCSay_Hooks = new StandIn.HookList<orig_CCSay>();
        public static event hook_CCSay CCSay { add => CCSay_Hooks.Add(value); remove => CCSay_Hooks.Remove(value); }
    }
    public static class ChestRevealer
    {
        public delegate void orig_Pulse(global::RoR2.ChestRevealer self);
        public delegate void hook_Pulse(orig_Pulse orig, global::RoR2.ChestRevealer self);
        public static readonly StandIn.HookList<orig_Pulse> Pulse_Hooks = new StandIn.HookList<orig_Pulse>();
        public static event hook_Pulse Pulse { add => Pulse_Hooks.Add(value); remove => Pulse_Hooks.Remove(value); }
    }
    public static class CombatDirector
    {
        public delegate void orig_PrepareNewMonsterWave(global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public delegate void hook_PrepareNewMonsterWave(orig_PrepareNewMonsterWave orig, global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public static readonly StandIn.HookList<orig_PrepareNewMonsterWave> PrepareNewMonsterWave_Hooks = new StandIn.HookList<orig_PrepareNewMonsterWave>();
        public static event hook_PrepareNewMonsterWave PrepareNewMonsterWave { add => PrepareNewMonsterWave_Hooks.Add(value); remove => PrepareNewMonsterWave_Hooks.Remove(value); }
        public delegate void orig_ResetEliteType(global::RoR2.CombatDirector self);
        public delegate void hook_ResetEliteType(orig_ResetEliteType orig, global::RoR2.CombatDirector self);
        public static readonly StandIn.HookList<orig_ResetEliteType> ResetEliteType_Hooks = new StandIn.HookList<orig_ResetEliteType>();
        public static event hook_ResetEliteType ResetEliteType { add => ResetEliteType_Hooks.Add(value); remove => ResetEliteType_Hooks.Remove(value); }
        public static class EliteTierDef
        {
            public delegate bool orig_CanSelect(global::RoR2.CombatDirector.EliteTierDef self, global::RoR2.SpawnCard.EliteRules rules);
            public delegate bool hook_CanSelect(orig_CanSelect orig, global::RoR2.CombatDirector.EliteTierDef self, global::RoR2.SpawnCard.EliteRules rules);
            public static readonly StandIn.HookList<orig_CanSelect> CanSelect_Hooks = new StandIn.HookList<orig_CanSelect>();
            public static event hook_CanSelect CanSelect { add => CanSelect_Hooks.Add(value); remove => CanSelect_Hooks.Remove(value); }
            public delegate global::RoR2.EliteDef orig_GetRandomAvailableEliteDef(global::RoR2.CombatDirector.EliteTierDef self, global::RoR2.Xoroshiro128Plus rng);
            public delegate global::RoR2.EliteDef hook_GetRandomAvailableEliteDef(orig_GetRandomAvailableEliteDef orig, global::RoR2.CombatDirector.EliteTierDef self, global::RoR2.Xoroshiro128Plus rng);
            public static readonly StandIn.HookList<orig_GetRandomAvailableEliteDef> GetRandomAvailableEliteDef_Hooks = new StandIn.HookList<orig_GetRandomAvailableEliteDef>();
            public static event hook_GetRandomAvailableEliteDef GetRandomAvailableEliteDef { add => GetRandomAvailableEliteDef_Hooks.Add(value); remove => GetRandomAvailableEliteDef_Hooks.Remove(value); }
        }
    }
    public static class Console
    {
        public delegate void orig_SaveArchiveConVars(global::RoR2.Console self);
        public delegate void hook_SaveArchiveConVars(orig_SaveArchiveConVars orig, global::RoR2.Console self);
        public static readonly StandIn.HookList<orig_SaveArchiveConVars> SaveArchiveConVars_Hooks = new StandIn.HookList<orig_SaveArchiveConVars>();
        public static event hook_SaveArchiveConVars SaveArchiveConVars { add => SaveArchiveConVars_Hooks.Add(value); remove => SaveArchiveConVars_Hooks.Remove(value); }
    }
    public static class ConvertPlayerMoneyToExperience
    {
        public delegate void orig_FixedUpdate(global::RoR2.ConvertPlayerMoneyToExperience self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.ConvertPlayerMoneyToExperience self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
    }
    public static class CostTypeDef
    {
        public delegate bool orig_IsAffordable(global::RoR2.CostTypeDef self, int cost, global::RoR2.Interactor activator);
        public delegate bool hook_IsAffordable(orig_IsAffordable orig, global::RoR2.CostTypeDef self, int cost, global::RoR2.Interactor activator);
        public static readonly StandIn.HookList<orig_IsAffordable> IsAffordable_Hooks = new StandIn.HookList<orig_IsAffordable>();
        public static event hook_IsAffordable IsAffordable { add => IsAffordable_Hooks.Add(value); remove => IsAffordable_Hooks.Remove(value); }
        public delegate void orig_PayCost_PayCostContext_PayCostResults(global::RoR2.CostTypeDef self, global::RoR2.CostTypeDef.PayCostContext context, global::RoR2.CostTypeDef.PayCostResults result);
        public delegate void hook_PayCost_PayCostContext_PayCostResults(orig_PayCost_PayCostContext_PayCostResults orig, global::RoR2.CostTypeDef self, global::RoR2.CostTypeDef.PayCostContext context, global::RoR2.CostTypeDef.PayCostResults result);
        public static readonly StandIn.HookList<orig_PayCost_PayCostContext_PayCostResults> PayCost_PayCostContext_PayCostResults_Hooks = new StandIn.HookList<orig_PayCost_PayCostContext_PayCostResults>();
        public static event hook_PayCost_PayCostContext_PayCostResults PayCost_PayCostContext_PayCostResults { add => PayCost_PayCostContext_PayCostResults_Hooks.Add(value); remove => PayCost_PayCostContext_PayCostResults_Hooks.Remove(value); }
    }
    public static class DeathRewards
    {
        public delegate void orig_OnKilledServer(global::RoR2.DeathRewards self, global::RoR2.DamageReport report);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.DeathRewards self, global::RoR2.DamageReport report);
        public static readonly StandIn.HookList<orig_OnKilledServer> OnKilledServer_Hooks = new StandIn.HookList<orig_OnKilledServer>();
        public static event hook_OnKilledServer OnKilledServer { add => OnKilledServer_Hooks.Add(value); remove => OnKilledServer_Hooks.Remove(value); }
    }
    public static class DelayBlast
    {
        public delegate void orig_Detonate(global::RoR2.DelayBlast self);
        public delegate void hook_Detonate(orig_Detonate orig, global::RoR2.DelayBlast self);
        public static readonly StandIn.HookList<orig_Detonate> Detonate_Hooks = new StandIn.HookList<orig_Detonate>();
        public static event hook_Detonate Detonate { add => Detonate_Hooks.Add(value); remove => Detonate_Hooks.Remove(value); }
    }
    public static class DirectorCard
    {
        public delegate bool orig_IsAvailable(global::RoR2.DirectorCard self);
        public delegate bool hook_IsAvailable(orig_IsAvailable orig, global::RoR2.DirectorCard self);
        public static readonly StandIn.HookList<orig_IsAvailable> IsAvailable_Hooks = new StandIn.HookList<orig_IsAvailable>();
        public static event hook_IsAvailable IsAvailable { add => IsAvailable_Hooks.Add(value); remove => IsAvailable_Hooks.Remove(value); }
    }
    public static class DirectorCore
    {
        public delegate global::UnityEngine.GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest request);
        public delegate global::UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest request);
        public static readonly StandIn.HookList<orig_TrySpawnObject> TrySpawnObject_Hooks = new StandIn.HookList<orig_TrySpawnObject>();
        public static event hook_TrySpawnObject TrySpawnObject { add => TrySpawnObject_Hooks.Add(value); remove => TrySpawnObject_Hooks.Remove(value); }
    }
    public static class DrifterBagController
    {
        public delegate void orig_AssignPassenger(global::RoR2.DrifterBagController self, global::UnityEngine.GameObject passenger);
        public delegate void hook_AssignPassenger(orig_AssignPassenger orig, global::RoR2.DrifterBagController self, global::UnityEngine.GameObject passenger);
        public static readonly StandIn.HookList<orig_AssignPassenger> AssignPassenger_Hooks = new StandIn.HookList<orig_AssignPassenger>();
        public static event hook_AssignPassenger AssignPassenger { add => AssignPassenger_Hooks.Add(value); remove => AssignPassenger_Hooks.Remove(value); }
    }
    public static class EclipseRun
    {
        public delegate void orig_OverrideRuleChoices(global::RoR2.EclipseRun self, global::RoR2.RuleChoiceMask mustInclude, global::RoR2.RuleChoiceMask mustExclude, ulong runSeed);
        public delegate void hook_OverrideRuleChoices(orig_OverrideRuleChoices orig, global::RoR2.EclipseRun self, global::RoR2.RuleChoiceMask mustInclude, global::RoR2.RuleChoiceMask mustExclude, ulong runSeed);
        public static readonly StandIn.HookList<orig_OverrideRuleChoices> OverrideRuleChoices_Hooks = new StandIn.HookList<orig_OverrideRuleChoices>();
        public static event hook_OverrideRuleChoices OverrideRuleChoices { add => OverrideRuleChoices_Hooks.Add(value); remove => OverrideRuleChoices_Hooks.Remove(value); }
    }
    public static class EntityStateMachine
    {
        public delegate void orig_ManagedFixedUpdate(global::RoR2.EntityStateMachine machine, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.EntityStateMachine machine, float deltaTime);
        public static readonly StandIn.HookList<orig_ManagedFixedUpdate> ManagedFixedUpdate_Hooks = new StandIn.HookList<orig_ManagedFixedUpdate>();
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate { add => ManagedFixedUpdate_Hooks.Add(value); remove => ManagedFixedUpdate_Hooks.Remove(value); }
        public delegate void orig_ManagedUpdate(global::RoR2.EntityStateMachine machine);
        public delegate void hook_ManagedUpdate(orig_ManagedUpdate orig, global::RoR2.EntityStateMachine machine);
        public static readonly StandIn.HookList<orig_ManagedUpdate> ManagedUpdate_Hooks = new StandIn.HookList<orig_ManagedUpdate>();
        public static event hook_ManagedUpdate ManagedUpdate { add => ManagedUpdate_Hooks.Add(value); remove => ManagedUpdate_Hooks.Remove(value); }
        public delegate void orig_SetState(global::RoR2.EntityStateMachine machine, global::EntityStates.EntityState state);
        public delegate void hook_SetState(orig_SetState orig, global::RoR2.EntityStateMachine machine, global::EntityStates.EntityState state);
        public static readonly StandIn.HookList<orig_SetState> SetState_Hooks = new StandIn.HookList<orig_SetState>();
        public static event hook_SetState SetState { add => SetState_Hooks.Add(value); remove => SetState_Hooks.Remove(value); }
    }
    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot slot, global::RoR2.EquipmentDef definition);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot slot, global::RoR2.EquipmentDef definition);
        public static readonly StandIn.HookList<orig_PerformEquipmentAction> PerformEquipmentAction_Hooks = new StandIn.HookList<orig_PerformEquipmentAction>();
        public static event hook_PerformEquipmentAction PerformEquipmentAction { add => PerformEquipmentAction_Hooks.Add(value); remove => PerformEquipmentAction_Hooks.Remove(value); }
        public delegate bool orig_FireScanner(global::RoR2.EquipmentSlot slot);
        public delegate bool hook_FireScanner(orig_FireScanner orig, global::RoR2.EquipmentSlot slot);
        public static readonly StandIn.HookList<orig_FireScanner> FireScanner_Hooks = new StandIn.HookList<orig_FireScanner>();
        public static event hook_FireScanner FireScanner { add => FireScanner_Hooks.Add(value); remove => FireScanner_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.EquipmentSlot slot);
        public delegate void hook_Start(orig_Start orig, global::RoR2.EquipmentSlot slot);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_MyFixedUpdate(global::RoR2.EquipmentSlot slot, float deltaTime);
        public delegate void hook_MyFixedUpdate(orig_MyFixedUpdate orig, global::RoR2.EquipmentSlot slot, float deltaTime);
        public static readonly StandIn.HookList<orig_MyFixedUpdate> MyFixedUpdate_Hooks = new StandIn.HookList<orig_MyFixedUpdate>();
        public static event hook_MyFixedUpdate MyFixedUpdate { add => MyFixedUpdate_Hooks.Add(value); remove => MyFixedUpdate_Hooks.Remove(value); }
    }
    public static class EscapeSequenceController
    {
        public delegate void orig_BeginEscapeSequence(global::RoR2.EscapeSequenceController self);
        public delegate void hook_BeginEscapeSequence(orig_BeginEscapeSequence orig, global::RoR2.EscapeSequenceController self);
        public static readonly StandIn.HookList<orig_BeginEscapeSequence> BeginEscapeSequence_Hooks = new StandIn.HookList<orig_BeginEscapeSequence>();
        public static event hook_BeginEscapeSequence BeginEscapeSequence { add => BeginEscapeSequence_Hooks.Add(value); remove => BeginEscapeSequence_Hooks.Remove(value); }
    }
    public static class ExperienceManager
    {
        public delegate void orig_AwardExperience(global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public delegate void hook_AwardExperience(orig_AwardExperience orig, global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public static readonly StandIn.HookList<orig_AwardExperience> AwardExperience_Hooks = new StandIn.HookList<orig_AwardExperience>();
        public static event hook_AwardExperience AwardExperience { add => AwardExperience_Hooks.Add(value); remove => AwardExperience_Hooks.Remove(value); }
        public delegate void orig_AddPendingAward(global::RoR2.ExperienceManager self, float time, global::RoR2.TeamIndex team, ulong amount);
        public delegate void hook_AddPendingAward(orig_AddPendingAward orig, global::RoR2.ExperienceManager self, float time, global::RoR2.TeamIndex team, ulong amount);
        public static readonly StandIn.HookList<orig_AddPendingAward> AddPendingAward_Hooks = new StandIn.HookList<orig_AddPendingAward>();
        public static event hook_AddPendingAward AddPendingAward { add => AddPendingAward_Hooks.Add(value); remove => AddPendingAward_Hooks.Remove(value); }
    }
    public static class GenericPickupController
    {
        public delegate bool orig_BodyHasPickupPermission(global::RoR2.CharacterBody body, global::RoR2.UniquePickup pickupState);
        public delegate bool hook_BodyHasPickupPermission(orig_BodyHasPickupPermission orig, global::RoR2.CharacterBody body, global::RoR2.UniquePickup pickupState);
        public static readonly StandIn.HookList<orig_BodyHasPickupPermission> BodyHasPickupPermission_Hooks = new StandIn.HookList<orig_BodyHasPickupPermission>();
        public static event hook_BodyHasPickupPermission BodyHasPickupPermission { add => BodyHasPickupPermission_Hooks.Add(value); remove => BodyHasPickupPermission_Hooks.Remove(value); }
        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_AttemptGrant> AttemptGrant_Hooks = new StandIn.HookList<orig_AttemptGrant>();
        public static event hook_AttemptGrant AttemptGrant { add => AttemptGrant_Hooks.Add(value); remove => AttemptGrant_Hooks.Remove(value); }
    }
    public static class GenericSkill
    {
        public delegate void orig_OnExecute(global::RoR2.GenericSkill skill);
        public delegate void hook_OnExecute(orig_OnExecute orig, global::RoR2.GenericSkill skill);
        public static readonly StandIn.HookList<orig_OnExecute> OnExecute_Hooks = new StandIn.HookList<orig_OnExecute>();
        public static event hook_OnExecute OnExecute { add => OnExecute_Hooks.Add(value); remove => OnExecute_Hooks.Remove(value); }
        public delegate bool orig_CanExecute(global::RoR2.GenericSkill skill);
        public delegate bool hook_CanExecute(orig_CanExecute orig, global::RoR2.GenericSkill skill);
        public static readonly StandIn.HookList<orig_CanExecute> CanExecute_Hooks = new StandIn.HookList<orig_CanExecute>();
        public static event hook_CanExecute CanExecute { add => CanExecute_Hooks.Add(value); remove => CanExecute_Hooks.Remove(value); }
        public delegate bool orig_IsReady(global::RoR2.GenericSkill skill);
        public delegate bool hook_IsReady(orig_IsReady orig, global::RoR2.GenericSkill skill);
        public static readonly StandIn.HookList<orig_IsReady> IsReady_Hooks = new StandIn.HookList<orig_IsReady>();
        public static event hook_IsReady IsReady { add => IsReady_Hooks.Add(value); remove => IsReady_Hooks.Remove(value); }
        public delegate void orig_ManagedFixedUpdate(global::RoR2.GenericSkill skill, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.GenericSkill skill, float deltaTime);
        public static readonly StandIn.HookList<orig_ManagedFixedUpdate> ManagedFixedUpdate_Hooks = new StandIn.HookList<orig_ManagedFixedUpdate>();
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate { add => ManagedFixedUpdate_Hooks.Add(value); remove => ManagedFixedUpdate_Hooks.Remove(value); }
        public delegate float orig_CalculateFinalRechargeInterval(global::RoR2.GenericSkill self);
        public delegate float hook_CalculateFinalRechargeInterval(orig_CalculateFinalRechargeInterval orig, global::RoR2.GenericSkill self);
        public static readonly StandIn.HookList<orig_CalculateFinalRechargeInterval> CalculateFinalRechargeInterval_Hooks = new StandIn.HookList<orig_CalculateFinalRechargeInterval>();
        public static event hook_CalculateFinalRechargeInterval CalculateFinalRechargeInterval { add => CalculateFinalRechargeInterval_Hooks.Add(value); remove => CalculateFinalRechargeInterval_Hooks.Remove(value); }
    }
    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo info, global::UnityEngine.GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo info, global::UnityEngine.GameObject victim);
        public static readonly StandIn.HookList<orig_OnHitEnemy> OnHitEnemy_Hooks = new StandIn.HookList<orig_OnHitEnemy>();
        public static event hook_OnHitEnemy OnHitEnemy { add => OnHitEnemy_Hooks.Add(value); remove => OnHitEnemy_Hooks.Remove(value); }
    }
    public static class GoldTitanManager
    {
        public delegate void orig_CalcTitanPowerAndBestTeam(out int totalItemCount, out global::RoR2.TeamIndex teamIndex);
        public delegate void hook_CalcTitanPowerAndBestTeam(orig_CalcTitanPowerAndBestTeam orig, out int totalItemCount, out global::RoR2.TeamIndex teamIndex);
        public static readonly StandIn.HookList<orig_CalcTitanPowerAndBestTeam> CalcTitanPowerAndBestTeam_Hooks = new StandIn.HookList<orig_CalcTitanPowerAndBestTeam>();
        public static event hook_CalcTitanPowerAndBestTeam CalcTitanPowerAndBestTeam { add => CalcTitanPowerAndBestTeam_Hooks.Add(value); remove => CalcTitanPowerAndBestTeam_Hooks.Remove(value); }
    }
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static readonly StandIn.HookList<orig_TakeDamageProcess> TakeDamageProcess_Hooks = new StandIn.HookList<orig_TakeDamageProcess>();
        public static event hook_TakeDamageProcess TakeDamageProcess { add => TakeDamageProcess_Hooks.Add(value); remove => TakeDamageProcess_Hooks.Remove(value); }
        public delegate void orig_Suicide(global::RoR2.HealthComponent self, global::UnityEngine.GameObject killerOverride, global::UnityEngine.GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageType);
        public delegate void hook_Suicide(orig_Suicide orig, global::RoR2.HealthComponent self, global::UnityEngine.GameObject killerOverride, global::UnityEngine.GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageType);
        public static readonly StandIn.HookList<orig_Suicide> Suicide_Hooks = new StandIn.HookList<orig_Suicide>();
        public static event hook_Suicide Suicide { add => Suicide_Hooks.Add(value); remove => Suicide_Hooks.Remove(value); }
        public delegate void orig_Die(global::RoR2.HealthComponent self, bool noCorpse);
        public delegate void hook_Die(orig_Die orig, global::RoR2.HealthComponent self, bool noCorpse);
        public static readonly StandIn.HookList<orig_Die> Die_Hooks = new StandIn.HookList<orig_Die>();
        public static event hook_Die Die { add => Die_Hooks.Add(value); remove => Die_Hooks.Remove(value); }
        public delegate global::RoR2.HealthComponent.HealthBarValues orig_GetHealthBarValues(global::RoR2.HealthComponent self);
        public delegate global::RoR2.HealthComponent.HealthBarValues hook_GetHealthBarValues(orig_GetHealthBarValues orig, global::RoR2.HealthComponent self);
        public static readonly StandIn.HookList<orig_GetHealthBarValues> GetHealthBarValues_Hooks = new StandIn.HookList<orig_GetHealthBarValues>();
        public static event hook_GetHealthBarValues GetHealthBarValues { add => GetHealthBarValues_Hooks.Add(value); remove => GetHealthBarValues_Hooks.Remove(value); }
        public delegate void orig_ReviveCharacterInvisibly(global::RoR2.HealthComponent self);
        public delegate void hook_ReviveCharacterInvisibly(orig_ReviveCharacterInvisibly orig, global::RoR2.HealthComponent self);
        public static readonly StandIn.HookList<orig_ReviveCharacterInvisibly> ReviveCharacterInvisibly_Hooks = new StandIn.HookList<orig_ReviveCharacterInvisibly>();
        public static event hook_ReviveCharacterInvisibly ReviveCharacterInvisibly { add => ReviveCharacterInvisibly_Hooks.Add(value); remove => ReviveCharacterInvisibly_Hooks.Remove(value); }
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static readonly StandIn.HookList<orig_TakeDamage> TakeDamage_Hooks = new StandIn.HookList<orig_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => TakeDamage_Hooks.Add(value); remove => TakeDamage_Hooks.Remove(value); }
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public static readonly StandIn.HookList<orig_Heal> Heal_Hooks = new StandIn.HookList<orig_Heal>();
        public static event hook_Heal Heal { add => Heal_Hooks.Add(value); remove => Heal_Hooks.Remove(value); }
        public delegate void orig_AddBarrier(global::RoR2.HealthComponent self, float amount);
        public delegate void hook_AddBarrier(orig_AddBarrier orig, global::RoR2.HealthComponent self, float amount);
        public static readonly StandIn.HookList<orig_AddBarrier> AddBarrier_Hooks = new StandIn.HookList<orig_AddBarrier>();
        public static event hook_AddBarrier AddBarrier { add => AddBarrier_Hooks.Add(value); remove => AddBarrier_Hooks.Remove(value); }
    }
    public static class InstantiatePrefabBehavior
    {
        public delegate void orig_InstantiatePrefab(global::RoR2.InstantiatePrefabBehavior self);
        public delegate void hook_InstantiatePrefab(orig_InstantiatePrefab orig, global::RoR2.InstantiatePrefabBehavior self);
        public static readonly StandIn.HookList<orig_InstantiatePrefab> InstantiatePrefab_Hooks = new StandIn.HookList<orig_InstantiatePrefab>();
        public static event hook_InstantiatePrefab InstantiatePrefab { add => InstantiatePrefab_Hooks.Add(value); remove => InstantiatePrefab_Hooks.Remove(value); }
    }
    public static class Inventory
    {
        public delegate bool orig_TryTransformRandomItem(global::RoR2.Inventory self, global::RoR2.Inventory.TryTransformRandomItemArgs args, out global::RoR2.Inventory.TryTransformRandomItemsResult result);
        public delegate bool hook_TryTransformRandomItem(orig_TryTransformRandomItem orig, global::RoR2.Inventory self, global::RoR2.Inventory.TryTransformRandomItemArgs args, out global::RoR2.Inventory.TryTransformRandomItemsResult result);
        public static readonly StandIn.HookList<orig_TryTransformRandomItem> TryTransformRandomItem_Hooks = new StandIn.HookList<orig_TryTransformRandomItem>();
        public static event hook_TryTransformRandomItem TryTransformRandomItem { add => TryTransformRandomItem_Hooks.Add(value); remove => TryTransformRandomItem_Hooks.Remove(value); }
        public static class ItemTransformation
        {
            public delegate bool orig_TryTransform(ref global::RoR2.Inventory.ItemTransformation self, global::RoR2.Inventory inventory, out global::RoR2.Inventory.ItemTransformation.TryTransformResult result);
            public delegate bool hook_TryTransform(orig_TryTransform orig, ref global::RoR2.Inventory.ItemTransformation self, global::RoR2.Inventory inventory, out global::RoR2.Inventory.ItemTransformation.TryTransformResult result);
            public static readonly StandIn.HookList<orig_TryTransform> TryTransform_Hooks = new StandIn.HookList<orig_TryTransform>();
            public static event hook_TryTransform TryTransform { add => TryTransform_Hooks.Add(value); remove => TryTransform_Hooks.Remove(value); }
        }
    }
    public static class ItemStealController
    {
        public delegate void orig_StartSteal(global::RoR2.ItemStealController self, global::System.Func<global::RoR2.CharacterMaster, bool> filter);
        public delegate void hook_StartSteal(orig_StartSteal orig, global::RoR2.ItemStealController self, global::System.Func<global::RoR2.CharacterMaster, bool> filter);
        public static readonly StandIn.HookList<orig_StartSteal> StartSteal_Hooks = new StandIn.HookList<orig_StartSteal>();
        public static event hook_StartSteal StartSteal { add => StartSteal_Hooks.Add(value); remove => StartSteal_Hooks.Remove(value); }
    }
    public static class MeridianEventTriggerInteraction
    {
        public delegate void orig_HandleFSBFPhase2State(global::RoR2.MeridianEventTriggerInteraction self);
        public delegate void hook_HandleFSBFPhase2State(orig_HandleFSBFPhase2State orig, global::RoR2.MeridianEventTriggerInteraction self);
        public static readonly StandIn.HookList<orig_HandleFSBFPhase2State> HandleFSBFPhase2State_Hooks = new StandIn.HookList<orig_HandleFSBFPhase2State>();
        public static event hook_HandleFSBFPhase2State HandleFSBFPhase2State { add => HandleFSBFPhase2State_Hooks.Add(value); remove => HandleFSBFPhase2State_Hooks.Remove(value); }
    }
    public static class MoneyPickup
    {
        public delegate void orig_OnTriggerStay(global::RoR2.MoneyPickup self, global::UnityEngine.Collider other);
        public delegate void hook_OnTriggerStay(orig_OnTriggerStay orig, global::RoR2.MoneyPickup self, global::UnityEngine.Collider other);
        public static readonly StandIn.HookList<orig_OnTriggerStay> OnTriggerStay_Hooks = new StandIn.HookList<orig_OnTriggerStay>();
        public static event hook_OnTriggerStay OnTriggerStay { add => OnTriggerStay_Hooks.Add(value); remove => OnTriggerStay_Hooks.Remove(value); }
    }
    public static class NetworkUser
    {
        public delegate void orig_CmdReportAchievement(global::RoR2.NetworkUser self, string achievementNameToken);
        public delegate void hook_CmdReportAchievement(orig_CmdReportAchievement orig, global::RoR2.NetworkUser self, string achievementNameToken);
        public static readonly StandIn.HookList<orig_CmdReportAchievement> CmdReportAchievement_Hooks = new StandIn.HookList<orig_CmdReportAchievement>();
        public static event hook_CmdReportAchievement CmdReportAchievement { add => CmdReportAchievement_Hooks.Add(value); remove => CmdReportAchievement_Hooks.Remove(value); }
    }
    public static class PickupDropletController
    {
        public delegate void orig_CreatePickup(global::RoR2.PickupDropletController droplet);
        public delegate void hook_CreatePickup(orig_CreatePickup orig, global::RoR2.PickupDropletController droplet);
        public static readonly StandIn.HookList<orig_CreatePickup> CreatePickup_Hooks = new StandIn.HookList<orig_CreatePickup>();
        public static event hook_CreatePickup CreatePickup { add => CreatePickup_Hooks.Add(value); remove => CreatePickup_Hooks.Remove(value); }
    }
    public static class PickupPickerController
    {
        public delegate string orig_GetContextString(global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);
        public delegate string hook_GetContextString(orig_GetContextString orig, global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);
        public static readonly StandIn.HookList<orig_GetContextString> GetContextString_Hooks = new StandIn.HookList<orig_GetContextString>();
        public static event hook_GetContextString GetContextString { add => GetContextString_Hooks.Add(value); remove => GetContextString_Hooks.Remove(value); }
        public delegate global::RoR2.PickupPickerController.Option[] orig_GetOptionsFromPickupState(global::RoR2.UniquePickup pickup);
        public delegate global::RoR2.PickupPickerController.Option[] hook_GetOptionsFromPickupState(orig_GetOptionsFromPickupState orig, global::RoR2.UniquePickup pickup);
        public static readonly StandIn.HookList<orig_GetOptionsFromPickupState> GetOptionsFromPickupState_Hooks = new StandIn.HookList<orig_GetOptionsFromPickupState>();
        public static event hook_GetOptionsFromPickupState GetOptionsFromPickupState { add => GetOptionsFromPickupState_Hooks.Add(value); remove => GetOptionsFromPickupState_Hooks.Remove(value); }
        public delegate void orig_FixedUpdateServer(global::RoR2.PickupPickerController picker);
        public delegate void hook_FixedUpdateServer(orig_FixedUpdateServer orig, global::RoR2.PickupPickerController picker);
        public static readonly StandIn.HookList<orig_FixedUpdateServer> FixedUpdateServer_Hooks = new StandIn.HookList<orig_FixedUpdateServer>();
        public static event hook_FixedUpdateServer FixedUpdateServer { add => FixedUpdateServer_Hooks.Add(value); remove => FixedUpdateServer_Hooks.Remove(value); }
    }
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_SetBody(global::RoR2.PlayerCharacterMasterController self, global::UnityEngine.GameObject newBody);
        public delegate void hook_SetBody(orig_SetBody orig, global::RoR2.PlayerCharacterMasterController self, global::UnityEngine.GameObject newBody);
        public static readonly StandIn.HookList<orig_SetBody> SetBody_Hooks = new StandIn.HookList<orig_SetBody>();
        public static event hook_SetBody SetBody { add => SetBody_Hooks.Add(value); remove => SetBody_Hooks.Remove(value); }
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
        public delegate void orig_PollButtonInput(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_PollButtonInput(orig_PollButtonInput orig, global::RoR2.PlayerCharacterMasterController self);
        public static readonly StandIn.HookList<orig_PollButtonInput> PollButtonInput_Hooks = new StandIn.HookList<orig_PollButtonInput>();
        public static event hook_PollButtonInput PollButtonInput { add => PollButtonInput_Hooks.Add(value); remove => PollButtonInput_Hooks.Remove(value); }
    }
    public static class PreGameController
    {
        public delegate void orig_StartRun(global::RoR2.PreGameController self);
        public delegate void hook_StartRun(orig_StartRun orig, global::RoR2.PreGameController self);
        public static readonly StandIn.HookList<orig_StartRun> StartRun_Hooks = new StandIn.HookList<orig_StartRun>();
        public static event hook_StartRun StartRun { add => StartRun_Hooks.Add(value); remove => StartRun_Hooks.Remove(value); }
        public delegate void orig_StartLaunch(global::RoR2.PreGameController self);
        public delegate void hook_StartLaunch(orig_StartLaunch orig, global::RoR2.PreGameController self);
        public static readonly StandIn.HookList<orig_StartLaunch> StartLaunch_Hooks = new StandIn.HookList<orig_StartLaunch>();
        public static event hook_StartLaunch StartLaunch { add => StartLaunch_Hooks.Add(value); remove => StartLaunch_Hooks.Remove(value); }
    }
    public static class PurchaseInteraction
    {
        public delegate bool orig_CanBeAffordedByInteractor(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate bool hook_CanBeAffordedByInteractor(orig_CanBeAffordedByInteractor orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public static readonly StandIn.HookList<orig_CanBeAffordedByInteractor> CanBeAffordedByInteractor_Hooks = new StandIn.HookList<orig_CanBeAffordedByInteractor>();
        public static event hook_CanBeAffordedByInteractor CanBeAffordedByInteractor { add => CanBeAffordedByInteractor_Hooks.Add(value); remove => CanBeAffordedByInteractor_Hooks.Remove(value); }
        public delegate string orig_GetContextString(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate string hook_GetContextString(orig_GetContextString orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public static readonly StandIn.HookList<orig_GetContextString> GetContextString_Hooks = new StandIn.HookList<orig_GetContextString>();
        public static event hook_GetContextString GetContextString { add => GetContextString_Hooks.Add(value); remove => GetContextString_Hooks.Remove(value); }
        public delegate void orig_UpdateHologramContent(global::RoR2.PurchaseInteraction self, global::UnityEngine.GameObject hologramContentObject, global::UnityEngine.Transform viewer);
        public delegate void hook_UpdateHologramContent(orig_UpdateHologramContent orig, global::RoR2.PurchaseInteraction self, global::UnityEngine.GameObject hologramContentObject, global::UnityEngine.Transform viewer);
        public static readonly StandIn.HookList<orig_UpdateHologramContent> UpdateHologramContent_Hooks = new StandIn.HookList<orig_UpdateHologramContent>();
        public static event hook_UpdateHologramContent UpdateHologramContent { add => UpdateHologramContent_Hooks.Add(value); remove => UpdateHologramContent_Hooks.Remove(value); }
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction purchase, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction purchase, global::RoR2.Interactor activator);
        public static readonly StandIn.HookList<orig_OnInteractionBegin> OnInteractionBegin_Hooks = new StandIn.HookList<orig_OnInteractionBegin>();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => OnInteractionBegin_Hooks.Add(value); remove => OnInteractionBegin_Hooks.Remove(value); }
    }
    public static class RepossessBullseyeSearch
    {
        public delegate bool orig_HurtBoxPassesRequirements(global::RoR2.RepossessBullseyeSearch self, global::RoR2.HurtBox hurtBox);
        public delegate bool hook_HurtBoxPassesRequirements(orig_HurtBoxPassesRequirements orig, global::RoR2.RepossessBullseyeSearch self, global::RoR2.HurtBox hurtBox);
        public static readonly StandIn.HookList<orig_HurtBoxPassesRequirements> HurtBoxPassesRequirements_Hooks = new StandIn.HookList<orig_HurtBoxPassesRequirements>();
        public static event hook_HurtBoxPassesRequirements HurtBoxPassesRequirements { add => HurtBoxPassesRequirements_Hooks.Add(value); remove => HurtBoxPassesRequirements_Hooks.Remove(value); }
    }
    public static class ReturnStolenItemsOnGettingHit
    {
        public delegate void orig_OnTakeDamageServer(global::RoR2.ReturnStolenItemsOnGettingHit self, global::RoR2.DamageReport report);
        public delegate void hook_OnTakeDamageServer(orig_OnTakeDamageServer orig, global::RoR2.ReturnStolenItemsOnGettingHit self, global::RoR2.DamageReport report);
        public static readonly StandIn.HookList<orig_OnTakeDamageServer> OnTakeDamageServer_Hooks = new StandIn.HookList<orig_OnTakeDamageServer>();
        public static event hook_OnTakeDamageServer OnTakeDamageServer { add => OnTakeDamageServer_Hooks.Add(value); remove => OnTakeDamageServer_Hooks.Remove(value); }
        public delegate void orig_Update(global::RoR2.ReturnStolenItemsOnGettingHit self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.ReturnStolenItemsOnGettingHit self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
        public delegate void orig_OnKilledServer(global::RoR2.ReturnStolenItemsOnGettingHit self, global::RoR2.DamageReport report);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.ReturnStolenItemsOnGettingHit self, global::RoR2.DamageReport report);
        public static readonly StandIn.HookList<orig_OnKilledServer> OnKilledServer_Hooks = new StandIn.HookList<orig_OnKilledServer>();
        public static event hook_OnKilledServer OnKilledServer { add => OnKilledServer_Hooks.Add(value); remove => OnKilledServer_Hooks.Remove(value); }
    }
    public static class Run
    {
        public delegate void orig_RecalculateDifficultyCoefficent(global::RoR2.Run self);
        public delegate void hook_RecalculateDifficultyCoefficent(orig_RecalculateDifficultyCoefficent orig, global::RoR2.Run self);
        public static readonly StandIn.HookList<orig_RecalculateDifficultyCoefficent> RecalculateDifficultyCoefficent_Hooks = new StandIn.HookList<orig_RecalculateDifficultyCoefficent>();
        public static event hook_RecalculateDifficultyCoefficent RecalculateDifficultyCoefficent { add => RecalculateDifficultyCoefficent_Hooks.Add(value); remove => RecalculateDifficultyCoefficent_Hooks.Remove(value); }
        public delegate void orig_OnServerSceneChanged(global::RoR2.Run self, string sceneName);
        public delegate void hook_OnServerSceneChanged(orig_OnServerSceneChanged orig, global::RoR2.Run self, string sceneName);
        public static readonly StandIn.HookList<orig_OnServerSceneChanged> OnServerSceneChanged_Hooks = new StandIn.HookList<orig_OnServerSceneChanged>();
        public static event hook_OnServerSceneChanged OnServerSceneChanged { add => OnServerSceneChanged_Hooks.Add(value); remove => OnServerSceneChanged_Hooks.Remove(value); }
        public delegate void orig_OnPlayerSpawnPointsPlaced(global::RoR2.Run self, global::RoR2.SceneDirector sceneDirector);
        public delegate void hook_OnPlayerSpawnPointsPlaced(orig_OnPlayerSpawnPointsPlaced orig, global::RoR2.Run self, global::RoR2.SceneDirector sceneDirector);
        public static readonly StandIn.HookList<orig_OnPlayerSpawnPointsPlaced> OnPlayerSpawnPointsPlaced_Hooks = new StandIn.HookList<orig_OnPlayerSpawnPointsPlaced>();
        public static event hook_OnPlayerSpawnPointsPlaced OnPlayerSpawnPointsPlaced { add => OnPlayerSpawnPointsPlaced_Hooks.Add(value); remove => OnPlayerSpawnPointsPlaced_Hooks.Remove(value); }
        public delegate void orig_BeginGameOver(global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public delegate void hook_BeginGameOver(orig_BeginGameOver orig, global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public static readonly StandIn.HookList<orig_BeginGameOver> BeginGameOver_Hooks = new StandIn.HookList<orig_BeginGameOver>();
        public static event hook_BeginGameOver BeginGameOver { add => BeginGameOver_Hooks.Add(value); remove => BeginGameOver_Hooks.Remove(value); }
        public delegate void orig_AdvanceStage(global::RoR2.Run run, global::RoR2.SceneDef nextScene);
        public delegate void hook_AdvanceStage(orig_AdvanceStage orig, global::RoR2.Run run, global::RoR2.SceneDef nextScene);
        public static readonly StandIn.HookList<orig_AdvanceStage> AdvanceStage_Hooks = new StandIn.HookList<orig_AdvanceStage>();
        public static event hook_AdvanceStage AdvanceStage { add => AdvanceStage_Hooks.Add(value); remove => AdvanceStage_Hooks.Remove(value); }
        public delegate void orig_PickNextStageScene(global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public static readonly StandIn.HookList<orig_PickNextStageScene> PickNextStageScene_Hooks = new StandIn.HookList<orig_PickNextStageScene>();
        public static event hook_PickNextStageScene PickNextStageScene { add => PickNextStageScene_Hooks.Add(value); remove => PickNextStageScene_Hooks.Remove(value); }
        public delegate void orig_OverrideRuleChoices(global::RoR2.Run self, global::RoR2.RuleChoiceMask include, global::RoR2.RuleChoiceMask exclude, ulong seed);
        public delegate void hook_OverrideRuleChoices(orig_OverrideRuleChoices orig, global::RoR2.Run self, global::RoR2.RuleChoiceMask include, global::RoR2.RuleChoiceMask exclude, ulong seed);
        public static readonly StandIn.HookList<orig_OverrideRuleChoices> OverrideRuleChoices_Hooks = new StandIn.HookList<orig_OverrideRuleChoices>();
        public static event hook_OverrideRuleChoices OverrideRuleChoices { add => OverrideRuleChoices_Hooks.Add(value); remove => OverrideRuleChoices_Hooks.Remove(value); }
    }
    public static class RunReport
    {
        public static class PlayerInfo
        {
            public delegate global::RoR2.RunReport.PlayerInfo orig_Generate(global::RoR2.PlayerCharacterMasterController player, global::RoR2.GameEndingDef ending);
            public delegate global::RoR2.RunReport.PlayerInfo hook_Generate(orig_Generate orig, global::RoR2.PlayerCharacterMasterController player, global::RoR2.GameEndingDef ending);
            public static readonly StandIn.HookList<orig_Generate> Generate_Hooks = new StandIn.HookList<orig_Generate>();
            public static event hook_Generate Generate { add => Generate_Hooks.Add(value); remove => Generate_Hooks.Remove(value); }
        }
    }
    public static class SceneDirector
    {
        public delegate void orig_PopulateScene(global::RoR2.SceneDirector self);
        public delegate void hook_PopulateScene(orig_PopulateScene orig, global::RoR2.SceneDirector self);
        public static readonly StandIn.HookList<orig_PopulateScene> PopulateScene_Hooks = new StandIn.HookList<orig_PopulateScene>();
        public static event hook_PopulateScene PopulateScene { add => PopulateScene_Hooks.Add(value); remove => PopulateScene_Hooks.Remove(value); }
        public delegate global::RoR2.WeightedSelection<global::RoR2.DirectorCard> orig_GenerateInteractableCardSelection(global::RoR2.SceneDirector self);
        public delegate global::RoR2.WeightedSelection<global::RoR2.DirectorCard> hook_GenerateInteractableCardSelection(orig_GenerateInteractableCardSelection orig, global::RoR2.SceneDirector self);
        public static readonly StandIn.HookList<orig_GenerateInteractableCardSelection> GenerateInteractableCardSelection_Hooks = new StandIn.HookList<orig_GenerateInteractableCardSelection>();
        public static event hook_GenerateInteractableCardSelection GenerateInteractableCardSelection { add => GenerateInteractableCardSelection_Hooks.Add(value); remove => GenerateInteractableCardSelection_Hooks.Remove(value); }
        public delegate global::RoR2.DirectorCard orig_SelectCard(global::RoR2.SceneDirector self, global::RoR2.WeightedSelection<global::RoR2.DirectorCard> deck, int maxCost);
        public delegate global::RoR2.DirectorCard hook_SelectCard(orig_SelectCard orig, global::RoR2.SceneDirector self, global::RoR2.WeightedSelection<global::RoR2.DirectorCard> deck, int maxCost);
        public static readonly StandIn.HookList<orig_SelectCard> SelectCard_Hooks = new StandIn.HookList<orig_SelectCard>();
        public static event hook_SelectCard SelectCard { add => SelectCard_Hooks.Add(value); remove => SelectCard_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.SceneDirector self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.SceneDirector self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
    public static class SceneObjectSpawnGroup
    {
        public delegate void orig_DoSpawns(global::RoR2.SceneObjectSpawnGroup self);
        public delegate void hook_DoSpawns(orig_DoSpawns orig, global::RoR2.SceneObjectSpawnGroup self);
        public static readonly StandIn.HookList<orig_DoSpawns> DoSpawns_Hooks = new StandIn.HookList<orig_DoSpawns>();
        public static event hook_DoSpawns DoSpawns { add => DoSpawns_Hooks.Add(value); remove => DoSpawns_Hooks.Remove(value); }
    }
    public static class SceneObjectToggleGroup
    {
        public delegate void orig_Generate(global::RoR2.SceneObjectToggleGroup self);
        public delegate void hook_Generate(orig_Generate orig, global::RoR2.SceneObjectToggleGroup self);
        public static readonly StandIn.HookList<orig_Generate> Generate_Hooks = new StandIn.HookList<orig_Generate>();
        public static event hook_Generate Generate { add => Generate_Hooks.Add(value); remove => Generate_Hooks.Remove(value); }
    }
    public static class ScriptedCombatEncounter
    {
        public delegate void orig_BeginEncounter(global::RoR2.ScriptedCombatEncounter self);
        public delegate void hook_BeginEncounter(orig_BeginEncounter orig, global::RoR2.ScriptedCombatEncounter self);
        public static readonly StandIn.HookList<orig_BeginEncounter> BeginEncounter_Hooks = new StandIn.HookList<orig_BeginEncounter>();
        public static event hook_BeginEncounter BeginEncounter { add => BeginEncounter_Hooks.Add(value); remove => BeginEncounter_Hooks.Remove(value); }
    }
    public static class SeekerController
    {
        public delegate void orig_OnEnable(global::RoR2.SeekerController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.SeekerController self);
        public static readonly StandIn.HookList<orig_OnEnable> OnEnable_Hooks = new StandIn.HookList<orig_OnEnable>();
        public static event hook_OnEnable OnEnable { add => OnEnable_Hooks.Add(value); remove => OnEnable_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.SeekerController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.SeekerController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_FixedUpdate(global::RoR2.SeekerController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.SeekerController self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
    }
    public static class SeerStationController
    {
        public delegate void orig_SetRunNextStageToTarget(global::RoR2.SeerStationController self);
        public delegate void hook_SetRunNextStageToTarget(orig_SetRunNextStageToTarget orig, global::RoR2.SeerStationController self);
        public static readonly StandIn.HookList<orig_SetRunNextStageToTarget> SetRunNextStageToTarget_Hooks = new StandIn.HookList<orig_SetRunNextStageToTarget>();
        public static event hook_SetRunNextStageToTarget SetRunNextStageToTarget { add => SetRunNextStageToTarget_Hooks.Add(value); remove => SetRunNextStageToTarget_Hooks.Remove(value); }
    }
    public static class SetStateOnHurt
    {
        public delegate void orig_SetImmobilize(global::RoR2.SetStateOnHurt self, global::UnityEngine.GameObject attacker, global::UnityEngine.GameObject inflictor);
        public delegate void hook_SetImmobilize(orig_SetImmobilize orig, global::RoR2.SetStateOnHurt self, global::UnityEngine.GameObject attacker, global::UnityEngine.GameObject inflictor);
        public static readonly StandIn.HookList<orig_SetImmobilize> SetImmobilize_Hooks = new StandIn.HookList<orig_SetImmobilize>();
        public static event hook_SetImmobilize SetImmobilize { add => SetImmobilize_Hooks.Add(value); remove => SetImmobilize_Hooks.Remove(value); }
        public delegate void orig_SetStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetStun(orig_SetStun orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_SetStun> SetStun_Hooks = new StandIn.HookList<orig_SetStun>();
        public static event hook_SetStun SetStun { add => SetStun_Hooks.Add(value); remove => SetStun_Hooks.Remove(value); }
        public delegate void orig_OverrideStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_OverrideStun(orig_OverrideStun orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_OverrideStun> OverrideStun_Hooks = new StandIn.HookList<orig_OverrideStun>();
        public static event hook_OverrideStun OverrideStun { add => OverrideStun_Hooks.Add(value); remove => OverrideStun_Hooks.Remove(value); }
        public delegate void orig_SetFrozen(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetFrozen(orig_SetFrozen orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_SetFrozen> SetFrozen_Hooks = new StandIn.HookList<orig_SetFrozen>();
        public static event hook_SetFrozen SetFrozen { add => SetFrozen_Hooks.Add(value); remove => SetFrozen_Hooks.Remove(value); }
        public delegate void orig_SetShock(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetShock(orig_SetShock orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_SetShock> SetShock_Hooks = new StandIn.HookList<orig_SetShock>();
        public static event hook_SetShock SetShock { add => SetShock_Hooks.Add(value); remove => SetShock_Hooks.Remove(value); }
        public delegate void orig_SetCustomState(global::RoR2.SetStateOnHurt self, global::RoR2.EntityStateIndex stateIndex, global::EntityStates.InterruptPriority interruptPriority, global::RoR2.SetStateOnHurt.CustomStateInfo info);
        public delegate void hook_SetCustomState(orig_SetCustomState orig, global::RoR2.SetStateOnHurt self, global::RoR2.EntityStateIndex stateIndex, global::EntityStates.InterruptPriority interruptPriority, global::RoR2.SetStateOnHurt.CustomStateInfo info);
        public static readonly StandIn.HookList<orig_SetCustomState> SetCustomState_Hooks = new StandIn.HookList<orig_SetCustomState>();
        public static event hook_SetCustomState SetCustomState { add => SetCustomState_Hooks.Add(value); remove => SetCustomState_Hooks.Remove(value); }
    }
    public static class ShrineChanceBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineChanceBehavior shrine, global::RoR2.Interactor buyer);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineChanceBehavior shrine, global::RoR2.Interactor buyer);
        public static readonly StandIn.HookList<orig_AddShrineStack> AddShrineStack_Hooks = new StandIn.HookList<orig_AddShrineStack>();
        public static event hook_AddShrineStack AddShrineStack { add => AddShrineStack_Hooks.Add(value); remove => AddShrineStack_Hooks.Remove(value); }
    }
    public static class ShrineRebirthController
    {
        public delegate string orig_GetDisplayName(global::RoR2.ShrineRebirthController self);
        public delegate string hook_GetDisplayName(orig_GetDisplayName orig, global::RoR2.ShrineRebirthController self);
        public static readonly StandIn.HookList<orig_GetDisplayName> GetDisplayName_Hooks = new StandIn.HookList<orig_GetDisplayName>();
        public static event hook_GetDisplayName GetDisplayName { add => GetDisplayName_Hooks.Add(value); remove => GetDisplayName_Hooks.Remove(value); }
    }
    public static class SojournVehicle
    {
        public delegate void orig_OnFixedUpdateForTenthSecond(global::RoR2.SojournVehicle self);
        public delegate void hook_OnFixedUpdateForTenthSecond(orig_OnFixedUpdateForTenthSecond orig, global::RoR2.SojournVehicle self);
        public static readonly StandIn.HookList<orig_OnFixedUpdateForTenthSecond> OnFixedUpdateForTenthSecond_Hooks = new StandIn.HookList<orig_OnFixedUpdateForTenthSecond>();
        public static event hook_OnFixedUpdateForTenthSecond OnFixedUpdateForTenthSecond { add => OnFixedUpdateForTenthSecond_Hooks.Add(value); remove => OnFixedUpdateForTenthSecond_Hooks.Remove(value); }
        public delegate void orig_EndSojournVehicle(global::RoR2.SojournVehicle self);
        public delegate void hook_EndSojournVehicle(orig_EndSojournVehicle orig, global::RoR2.SojournVehicle self);
        public static readonly StandIn.HookList<orig_EndSojournVehicle> EndSojournVehicle_Hooks = new StandIn.HookList<orig_EndSojournVehicle>();
        public static event hook_EndSojournVehicle EndSojournVehicle { add => EndSojournVehicle_Hooks.Add(value); remove => EndSojournVehicle_Hooks.Remove(value); }
    }
    public static class SojournVehicleBase
    {
        public delegate void orig_FixedUpdate(global::RoR2.SojournVehicleBase self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.SojournVehicleBase self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
        public delegate void orig_FixedUpdateOverlapAttack(global::RoR2.SojournVehicleBase self);
        public delegate void hook_FixedUpdateOverlapAttack(orig_FixedUpdateOverlapAttack orig, global::RoR2.SojournVehicleBase self);
        public static readonly StandIn.HookList<orig_FixedUpdateOverlapAttack> FixedUpdateOverlapAttack_Hooks = new StandIn.HookList<orig_FixedUpdateOverlapAttack>();
        public static event hook_FixedUpdateOverlapAttack FixedUpdateOverlapAttack { add => FixedUpdateOverlapAttack_Hooks.Add(value); remove => FixedUpdateOverlapAttack_Hooks.Remove(value); }
        public delegate void orig_OnCollisionEnter(global::RoR2.SojournVehicleBase self, global::UnityEngine.Collision collision);
        public delegate void hook_OnCollisionEnter(orig_OnCollisionEnter orig, global::RoR2.SojournVehicleBase self, global::UnityEngine.Collision collision);
        public static readonly StandIn.HookList<orig_OnCollisionEnter> OnCollisionEnter_Hooks = new StandIn.HookList<orig_OnCollisionEnter>();
        public static event hook_OnCollisionEnter OnCollisionEnter { add => OnCollisionEnter_Hooks.Add(value); remove => OnCollisionEnter_Hooks.Remove(value); }
    }
    public static class SolusVendorShrineController
    {
        public delegate void orig_StartInteractionServer(global::RoR2.SolusVendorShrineController self, global::RoR2.Interactor interactor);
        public delegate void hook_StartInteractionServer(orig_StartInteractionServer orig, global::RoR2.SolusVendorShrineController self, global::RoR2.Interactor interactor);
        public static readonly StandIn.HookList<orig_StartInteractionServer> StartInteractionServer_Hooks = new StandIn.HookList<orig_StartInteractionServer>();
        public static event hook_StartInteractionServer StartInteractionServer { add => StartInteractionServer_Hooks.Add(value); remove => StartInteractionServer_Hooks.Remove(value); }
        public delegate bool orig_HasKeyItem(global::RoR2.SolusVendorShrineController self);
        public delegate bool hook_HasKeyItem(orig_HasKeyItem orig, global::RoR2.SolusVendorShrineController self);
        public static readonly StandIn.HookList<orig_HasKeyItem> HasKeyItem_Hooks = new StandIn.HookList<orig_HasKeyItem>();
        public static event hook_HasKeyItem HasKeyItem { add => HasKeyItem_Hooks.Add(value); remove => HasKeyItem_Hooks.Remove(value); }
        public delegate void orig_HandleGivenItem(global::RoR2.SolusVendorShrineController self, int pickup);
        public delegate void hook_HandleGivenItem(orig_HandleGivenItem orig, global::RoR2.SolusVendorShrineController self, int pickup);
        public static readonly StandIn.HookList<orig_HandleGivenItem> HandleGivenItem_Hooks = new StandIn.HookList<orig_HandleGivenItem>();
        public static event hook_HandleGivenItem HandleGivenItem { add => HandleGivenItem_Hooks.Add(value); remove => HandleGivenItem_Hooks.Remove(value); }
    }
    public static class Stage
    {
        public delegate void orig_RespawnCharacter(global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public delegate void hook_RespawnCharacter(orig_RespawnCharacter orig, global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public static readonly StandIn.HookList<orig_RespawnCharacter> RespawnCharacter_Hooks = new StandIn.HookList<orig_RespawnCharacter>();
        public static event hook_RespawnCharacter RespawnCharacter { add => RespawnCharacter_Hooks.Add(value); remove => RespawnCharacter_Hooks.Remove(value); }
        public delegate global::UnityEngine.Transform orig_GetPlayerSpawnTransform(global::RoR2.Stage self);
        public delegate global::UnityEngine.Transform hook_GetPlayerSpawnTransform(orig_GetPlayerSpawnTransform orig, global::RoR2.Stage self);
        public static readonly StandIn.HookList<orig_GetPlayerSpawnTransform> GetPlayerSpawnTransform_Hooks = new StandIn.HookList<orig_GetPlayerSpawnTransform>();
        public static event hook_GetPlayerSpawnTransform GetPlayerSpawnTransform { add => GetPlayerSpawnTransform_Hooks.Add(value); remove => GetPlayerSpawnTransform_Hooks.Remove(value); }
        public delegate global::System.Collections.IEnumerator orig_Start(global::RoR2.Stage self);
        public delegate global::System.Collections.IEnumerator hook_Start(orig_Start orig, global::RoR2.Stage self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
    public static class TeamComponent
    {
        public delegate global::System.Collections.ObjectModel.ReadOnlyCollection<global::RoR2.TeamComponent> orig_GetTeamMembers(global::RoR2.TeamIndex teamIndex);
        public delegate global::System.Collections.ObjectModel.ReadOnlyCollection<global::RoR2.TeamComponent> hook_GetTeamMembers(orig_GetTeamMembers orig, global::RoR2.TeamIndex teamIndex);
        public static readonly StandIn.HookList<orig_GetTeamMembers> GetTeamMembers_Hooks = new StandIn.HookList<orig_GetTeamMembers>();
        public static event hook_GetTeamMembers GetTeamMembers { add => GetTeamMembers_Hooks.Add(value); remove => GetTeamMembers_Hooks.Remove(value); }
        public delegate void orig_OnChangeTeam(global::RoR2.TeamComponent self, global::RoR2.TeamIndex newTeamIndex);
        public delegate void hook_OnChangeTeam(orig_OnChangeTeam orig, global::RoR2.TeamComponent self, global::RoR2.TeamIndex newTeamIndex);
        public static readonly StandIn.HookList<orig_OnChangeTeam> OnChangeTeam_Hooks = new StandIn.HookList<orig_OnChangeTeam>();
        public static event hook_OnChangeTeam OnChangeTeam { add => OnChangeTeam_Hooks.Add(value); remove => OnChangeTeam_Hooks.Remove(value); }
    }
    public static class TeamManager
    {
        public delegate void orig_GiveTeamMoney_TeamIndex_uint(global::RoR2.TeamManager self, global::RoR2.TeamIndex team, uint amount);
        public delegate void hook_GiveTeamMoney_TeamIndex_uint(orig_GiveTeamMoney_TeamIndex_uint orig, global::RoR2.TeamManager self, global::RoR2.TeamIndex team, uint amount);
        public static readonly StandIn.HookList<orig_GiveTeamMoney_TeamIndex_uint> GiveTeamMoney_TeamIndex_uint_Hooks = new StandIn.HookList<orig_GiveTeamMoney_TeamIndex_uint>();
        public static event hook_GiveTeamMoney_TeamIndex_uint GiveTeamMoney_TeamIndex_uint { add => GiveTeamMoney_TeamIndex_uint_Hooks.Add(value); remove => GiveTeamMoney_TeamIndex_uint_Hooks.Remove(value); }
        public delegate void orig_GiveTeamExperience(global::RoR2.TeamManager self, global::RoR2.TeamIndex team, ulong amount);
        public delegate void hook_GiveTeamExperience(orig_GiveTeamExperience orig, global::RoR2.TeamManager self, global::RoR2.TeamIndex team, ulong amount);
        public static readonly StandIn.HookList<orig_GiveTeamExperience> GiveTeamExperience_Hooks = new StandIn.HookList<orig_GiveTeamExperience>();
        public static event hook_GiveTeamExperience GiveTeamExperience { add => GiveTeamExperience_Hooks.Add(value); remove => GiveTeamExperience_Hooks.Remove(value); }
        public delegate uint orig_GetTeamLevel(global::RoR2.TeamManager self, global::RoR2.TeamIndex team);
        public delegate uint hook_GetTeamLevel(orig_GetTeamLevel orig, global::RoR2.TeamManager self, global::RoR2.TeamIndex team);
        public static readonly StandIn.HookList<orig_GetTeamLevel> GetTeamLevel_Hooks = new StandIn.HookList<orig_GetTeamLevel>();
        public static event hook_GetTeamLevel GetTeamLevel { add => GetTeamLevel_Hooks.Add(value); remove => GetTeamLevel_Hooks.Remove(value); }
        public delegate void orig_SetTeamExperience(global::RoR2.TeamManager manager, global::RoR2.TeamIndex team, ulong amount);
        public delegate void hook_SetTeamExperience(orig_SetTeamExperience orig, global::RoR2.TeamManager manager, global::RoR2.TeamIndex team, ulong amount);
        public static readonly StandIn.HookList<orig_SetTeamExperience> SetTeamExperience_Hooks = new StandIn.HookList<orig_SetTeamExperience>();
        public static event hook_SetTeamExperience SetTeamExperience { add => SetTeamExperience_Hooks.Add(value); remove => SetTeamExperience_Hooks.Remove(value); }
        public delegate void orig_SetTeamLevel(global::RoR2.TeamManager manager, global::RoR2.TeamIndex team, uint level);
        public delegate void hook_SetTeamLevel(orig_SetTeamLevel orig, global::RoR2.TeamManager manager, global::RoR2.TeamIndex team, uint level);
        public static readonly StandIn.HookList<orig_SetTeamLevel> SetTeamLevel_Hooks = new StandIn.HookList<orig_SetTeamLevel>();
        public static event hook_SetTeamLevel SetTeamLevel { add => SetTeamLevel_Hooks.Add(value); remove => SetTeamLevel_Hooks.Remove(value); }
    }
    public static class TeamMask
    {
        public delegate void orig_AddTeam(ref global::RoR2.TeamMask self, global::RoR2.TeamIndex teamIndex);
        public delegate void hook_AddTeam(orig_AddTeam orig, ref global::RoR2.TeamMask self, global::RoR2.TeamIndex teamIndex);
        public static readonly StandIn.HookList<orig_AddTeam> AddTeam_Hooks = new StandIn.HookList<orig_AddTeam>();
        public static event hook_AddTeam AddTeam { add => AddTeam_Hooks.Add(value); remove => AddTeam_Hooks.Remove(value); }
    }
    public static class TeleporterInteraction
    {
        public delegate void orig_Start(global::RoR2.TeleporterInteraction self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.TeleporterInteraction self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate bool orig_TrySetTeleporterIndicatorDiscovered(global::RoR2.TeleporterInteraction self, bool newDiscoveredState);
        public delegate bool hook_TrySetTeleporterIndicatorDiscovered(orig_TrySetTeleporterIndicatorDiscovered orig, global::RoR2.TeleporterInteraction self, bool newDiscoveredState);
        public static readonly StandIn.HookList<orig_TrySetTeleporterIndicatorDiscovered> TrySetTeleporterIndicatorDiscovered_Hooks = new StandIn.HookList<orig_TrySetTeleporterIndicatorDiscovered>();
        public static event hook_TrySetTeleporterIndicatorDiscovered TrySetTeleporterIndicatorDiscovered { add => TrySetTeleporterIndicatorDiscovered_Hooks.Add(value); remove => TrySetTeleporterIndicatorDiscovered_Hooks.Remove(value); }
        public delegate void orig_OnInteractionBegin(global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);
        public static readonly StandIn.HookList<orig_OnInteractionBegin> OnInteractionBegin_Hooks = new StandIn.HookList<orig_OnInteractionBegin>();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => OnInteractionBegin_Hooks.Add(value); remove => OnInteractionBegin_Hooks.Remove(value); }
    }
    public static class TitanRockController
    {
        public delegate void orig_Start(global::RoR2.TitanRockController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.TitanRockController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
    public static class Util
    {
        public delegate int orig_GetItemCountForTeam(global::RoR2.TeamIndex teamIndex, global::RoR2.ItemIndex itemIndex, bool requiresAlive, bool requiresConnected);
        public delegate int hook_GetItemCountForTeam(orig_GetItemCountForTeam orig, global::RoR2.TeamIndex teamIndex, global::RoR2.ItemIndex itemIndex, bool requiresAlive, bool requiresConnected);
        public static readonly StandIn.HookList<orig_GetItemCountForTeam> GetItemCountForTeam_Hooks = new StandIn.HookList<orig_GetItemCountForTeam>();
        public static event hook_GetItemCountForTeam GetItemCountForTeam { add => GetItemCountForTeam_Hooks.Add(value); remove => GetItemCountForTeam_Hooks.Remove(value); }
    }
    public static class VoidRaidGauntletController
    {
        public delegate void orig_SpawnOutroPortal(global::RoR2.VoidRaidGauntletController self);
        public delegate void hook_SpawnOutroPortal(orig_SpawnOutroPortal orig, global::RoR2.VoidRaidGauntletController self);
        public static readonly StandIn.HookList<orig_SpawnOutroPortal> SpawnOutroPortal_Hooks = new StandIn.HookList<orig_SpawnOutroPortal>();
        public static event hook_SpawnOutroPortal SpawnOutroPortal { add => SpawnOutroPortal_Hooks.Add(value); remove => SpawnOutroPortal_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.VoidRaidGauntletController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.VoidRaidGauntletController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_TryShuffleData(global::RoR2.VoidRaidGauntletController self, ulong seed);
        public delegate void hook_TryShuffleData(orig_TryShuffleData orig, global::RoR2.VoidRaidGauntletController self, ulong seed);
        public static readonly StandIn.HookList<orig_TryShuffleData> TryShuffleData_Hooks = new StandIn.HookList<orig_TryShuffleData>();
        public static event hook_TryShuffleData TryShuffleData { add => TryShuffleData_Hooks.Add(value); remove => TryShuffleData_Hooks.Remove(value); }
    }
}
namespace On.RoR2.Artifacts
{
    public static class TeamDeathArtifactManager
    {
        public delegate void orig_OnServerCharacterDeathGlobal(global::RoR2.DamageReport damageReport);
        public delegate void hook_OnServerCharacterDeathGlobal(orig_OnServerCharacterDeathGlobal orig, global::RoR2.DamageReport damageReport);
        public static readonly StandIn.HookList<orig_OnServerCharacterDeathGlobal> OnServerCharacterDeathGlobal_Hooks = new StandIn.HookList<orig_OnServerCharacterDeathGlobal>();
        public static event hook_OnServerCharacterDeathGlobal OnServerCharacterDeathGlobal { add => OnServerCharacterDeathGlobal_Hooks.Add(value); remove => OnServerCharacterDeathGlobal_Hooks.Remove(value); }
    }
}
namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_OnBodyStart(global::RoR2.CharacterAI.BaseAI self, global::RoR2.CharacterBody newBody);
        public delegate void hook_OnBodyStart(orig_OnBodyStart orig, global::RoR2.CharacterAI.BaseAI self, global::RoR2.CharacterBody newBody);
        public static readonly StandIn.HookList<orig_OnBodyStart> OnBodyStart_Hooks = new StandIn.HookList<orig_OnBodyStart>();
        public static event hook_OnBodyStart OnBodyStart { add => OnBodyStart_Hooks.Add(value); remove => OnBodyStart_Hooks.Remove(value); }
    }
}
namespace On.RoR2.CharacterSpeech
{
    public static class CharacterSpeechController
    {
        public delegate void orig_SpeakNow(global::RoR2.CharacterSpeech.CharacterSpeechController self, ref global::RoR2.CharacterSpeech.CharacterSpeechController.SpeechInfo speechInfo);
        public delegate void hook_SpeakNow(orig_SpeakNow orig, global::RoR2.CharacterSpeech.CharacterSpeechController self, ref global::RoR2.CharacterSpeech.CharacterSpeechController.SpeechInfo speechInfo);
        public static readonly StandIn.HookList<orig_SpeakNow> SpeakNow_Hooks = new StandIn.HookList<orig_SpeakNow>();
        public static event hook_SpeakNow SpeakNow { add => SpeakNow_Hooks.Add(value); remove => SpeakNow_Hooks.Remove(value); }
    }
}
namespace On.RoR2.ExpansionManagement
{
    public static class ExpansionCatalog
    {
        public delegate void orig_SetExpansions(global::RoR2.ExpansionManagement.ExpansionDef[] expansionDefs);
        public delegate void hook_SetExpansions(orig_SetExpansions orig, global::RoR2.ExpansionManagement.ExpansionDef[] expansionDefs);
        public static readonly StandIn.HookList<orig_SetExpansions> SetExpansions_Hooks = new StandIn.HookList<orig_SetExpansions>();
        public static event hook_SetExpansions SetExpansions { add => SetExpansions_Hooks.Add(value); remove => SetExpansions_Hooks.Remove(value); }
    }
}
namespace On.RoR2.Orbs
{
    public static class OrbManager
    {
        public delegate void orig_AddOrb(global::RoR2.Orbs.OrbManager self, global::RoR2.Orbs.Orb orb);
        public delegate void hook_AddOrb(orig_AddOrb orig, global::RoR2.Orbs.OrbManager self, global::RoR2.Orbs.Orb orb);
        public static readonly StandIn.HookList<orig_AddOrb> AddOrb_Hooks = new StandIn.HookList<orig_AddOrb>();
        public static event hook_AddOrb AddOrb { add => AddOrb_Hooks.Add(value); remove => AddOrb_Hooks.Remove(value); }
    }
}
namespace On.RoR2.Projectile
{
    public static class ProjectileController
    {
        public delegate void orig_Start(global::RoR2.Projectile.ProjectileController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
    public static class ProjectileImpactExplosion
    {
        public delegate void orig_OnProjectileImpact(global::RoR2.Projectile.ProjectileImpactExplosion self, global::RoR2.Projectile.ProjectileImpactInfo impactInfo);
        public delegate void hook_OnProjectileImpact(orig_OnProjectileImpact orig, global::RoR2.Projectile.ProjectileImpactExplosion self, global::RoR2.Projectile.ProjectileImpactInfo impactInfo);
        public static readonly StandIn.HookList<orig_OnProjectileImpact> OnProjectileImpact_Hooks = new StandIn.HookList<orig_OnProjectileImpact>();
        public static event hook_OnProjectileImpact OnProjectileImpact { add => OnProjectileImpact_Hooks.Add(value); remove => OnProjectileImpact_Hooks.Remove(value); }
    }
    public static class ProjectileManager
    {
        public delegate void orig_InitializeProjectile(global::RoR2.Projectile.ProjectileController projectile, global::RoR2.Projectile.FireProjectileInfo info);
        public delegate void hook_InitializeProjectile(orig_InitializeProjectile orig, global::RoR2.Projectile.ProjectileController projectile, global::RoR2.Projectile.FireProjectileInfo info);
        public static readonly StandIn.HookList<orig_InitializeProjectile> InitializeProjectile_Hooks = new StandIn.HookList<orig_InitializeProjectile>();
        public static event hook_InitializeProjectile InitializeProjectile { add => InitializeProjectile_Hooks.Add(value); remove => InitializeProjectile_Hooks.Remove(value); }
        public delegate void orig_FireProjectileServer(global::RoR2.Projectile.ProjectileManager manager, global::RoR2.Projectile.FireProjectileInfo info, global::UnityEngine.Networking.NetworkConnection connection, ushort prediction, double fastForward);
        public delegate void hook_FireProjectileServer(orig_FireProjectileServer orig, global::RoR2.Projectile.ProjectileManager manager, global::RoR2.Projectile.FireProjectileInfo info, global::UnityEngine.Networking.NetworkConnection connection, ushort prediction, double fastForward);
        public static readonly StandIn.HookList<orig_FireProjectileServer> FireProjectileServer_Hooks = new StandIn.HookList<orig_FireProjectileServer>();
        public static event hook_FireProjectileServer FireProjectileServer { add => FireProjectileServer_Hooks.Add(value); remove => FireProjectileServer_Hooks.Remove(value); }
    }
}
namespace On.RoR2.UI
{
    public static class CharacterSelectController
    {
        public delegate void orig_Awake(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.CharacterSelectController self);
        public static readonly StandIn.HookList<orig_Awake> Awake_Hooks = new StandIn.HookList<orig_Awake>();
        public static event hook_Awake Awake { add => Awake_Hooks.Add(value); remove => Awake_Hooks.Remove(value); }
    }
    public static class EclipseRunScreenController
    {
        public delegate void orig_UpdateDisplayedSurvivor(global::RoR2.UI.EclipseRunScreenController self);
        public delegate void hook_UpdateDisplayedSurvivor(orig_UpdateDisplayedSurvivor orig, global::RoR2.UI.EclipseRunScreenController self);
        public static readonly StandIn.HookList<orig_UpdateDisplayedSurvivor> UpdateDisplayedSurvivor_Hooks = new StandIn.HookList<orig_UpdateDisplayedSurvivor>();
        public static event hook_UpdateDisplayedSurvivor UpdateDisplayedSurvivor { add => UpdateDisplayedSurvivor_Hooks.Add(value); remove => UpdateDisplayedSurvivor_Hooks.Remove(value); }
        public delegate void orig_BeginGamemode(global::RoR2.UI.EclipseRunScreenController self);
        public delegate void hook_BeginGamemode(orig_BeginGamemode orig, global::RoR2.UI.EclipseRunScreenController self);
        public static readonly StandIn.HookList<orig_BeginGamemode> BeginGamemode_Hooks = new StandIn.HookList<orig_BeginGamemode>();
        public static event hook_BeginGamemode BeginGamemode { add => BeginGamemode_Hooks.Add(value); remove => BeginGamemode_Hooks.Remove(value); }
    }
    public static class EquipmentIcon
    {
        public delegate bool orig_TrySelect(global::RoR2.UI.EquipmentIcon self);
        public delegate bool hook_TrySelect(orig_TrySelect orig, global::RoR2.UI.EquipmentIcon self);
        public static readonly StandIn.HookList<orig_TrySelect> TrySelect_Hooks = new StandIn.HookList<orig_TrySelect>();
        public static event hook_TrySelect TrySelect { add => TrySelect_Hooks.Add(value); remove => TrySelect_Hooks.Remove(value); }
        public delegate void orig_ItemClicked(global::RoR2.UI.EquipmentIcon self);
        public delegate void hook_ItemClicked(orig_ItemClicked orig, global::RoR2.UI.EquipmentIcon self);
        public static readonly StandIn.HookList<orig_ItemClicked> ItemClicked_Hooks = new StandIn.HookList<orig_ItemClicked>();
        public static event hook_ItemClicked ItemClicked { add => ItemClicked_Hooks.Add(value); remove => ItemClicked_Hooks.Remove(value); }
    }
    public static class ExpBar
    {
        public delegate void orig_Update(global::RoR2.UI.ExpBar self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ExpBar self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
    }
    public static class GameEndReportPanelController
    {
        public delegate void orig_SetPlayerInfo(global::RoR2.UI.GameEndReportPanelController self, global::RoR2.RunReport.PlayerInfo info, int index);
        public delegate void hook_SetPlayerInfo(orig_SetPlayerInfo orig, global::RoR2.UI.GameEndReportPanelController self, global::RoR2.RunReport.PlayerInfo info, int index);
        public static readonly StandIn.HookList<orig_SetPlayerInfo> SetPlayerInfo_Hooks = new StandIn.HookList<orig_SetPlayerInfo>();
        public static event hook_SetPlayerInfo SetPlayerInfo { add => SetPlayerInfo_Hooks.Add(value); remove => SetPlayerInfo_Hooks.Remove(value); }
    }
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        public static readonly StandIn.HookList<orig_Awake> Awake_Hooks = new StandIn.HookList<orig_Awake>();
        public static event hook_Awake Awake { add => Awake_Hooks.Add(value); remove => Awake_Hooks.Remove(value); }
    }
    public static class ItemIcon
    {
        public delegate void orig_ItemClicked(global::RoR2.UI.ItemIcon self);
        public delegate void hook_ItemClicked(orig_ItemClicked orig, global::RoR2.UI.ItemIcon self);
        public static readonly StandIn.HookList<orig_ItemClicked> ItemClicked_Hooks = new StandIn.HookList<orig_ItemClicked>();
        public static event hook_ItemClicked ItemClicked { add => ItemClicked_Hooks.Add(value); remove => ItemClicked_Hooks.Remove(value); }
    }
    public static class PickupPickerPanel
    {
        public delegate void orig_SetPickupOptions(global::RoR2.UI.PickupPickerPanel self, global::RoR2.PickupPickerController.Option[] options);
        public delegate void hook_SetPickupOptions(orig_SetPickupOptions orig, global::RoR2.UI.PickupPickerPanel self, global::RoR2.PickupPickerController.Option[] options);
        public static readonly StandIn.HookList<orig_SetPickupOptions> SetPickupOptions_Hooks = new StandIn.HookList<orig_SetPickupOptions>();
        public static event hook_SetPickupOptions SetPickupOptions { add => SetPickupOptions_Hooks.Add(value); remove => SetPickupOptions_Hooks.Remove(value); }
    }
    public static class RemoteOperationDronePickerPanel
    {
        public delegate int orig_GetDroneCost(global::RoR2.UI.RemoteOperationDronePickerPanel self, global::RoR2.DroneDef drone);
        public delegate int hook_GetDroneCost(orig_GetDroneCost orig, global::RoR2.UI.RemoteOperationDronePickerPanel self, global::RoR2.DroneDef drone);
        public static readonly StandIn.HookList<orig_GetDroneCost> GetDroneCost_Hooks = new StandIn.HookList<orig_GetDroneCost>();
        public static event hook_GetDroneCost GetDroneCost { add => GetDroneCost_Hooks.Add(value); remove => GetDroneCost_Hooks.Remove(value); }
    }
    public static class RuleBookViewerStrip
    {
        public delegate void orig_SetData(global::RoR2.UI.RuleBookViewerStrip self, global::System.Collections.Generic.List<global::RoR2.RuleChoiceDef> choices, int selected);
        public delegate void hook_SetData(orig_SetData orig, global::RoR2.UI.RuleBookViewerStrip self, global::System.Collections.Generic.List<global::RoR2.RuleChoiceDef> choices, int selected);
        public static readonly StandIn.HookList<orig_SetData> SetData_Hooks = new StandIn.HookList<orig_SetData>();
        public static event hook_SetData SetData { add => SetData_Hooks.Add(value); remove => SetData_Hooks.Remove(value); }
    }
    public static class RuleChoiceController
    {
        public delegate void orig_UpdateChoiceDisplay(global::RoR2.UI.RuleChoiceController self, global::RoR2.RuleChoiceDef choice);
        public delegate void hook_UpdateChoiceDisplay(orig_UpdateChoiceDisplay orig, global::RoR2.UI.RuleChoiceController self, global::RoR2.RuleChoiceDef choice);
        public static readonly StandIn.HookList<orig_UpdateChoiceDisplay> UpdateChoiceDisplay_Hooks = new StandIn.HookList<orig_UpdateChoiceDisplay>();
        public static event hook_UpdateChoiceDisplay UpdateChoiceDisplay { add => UpdateChoiceDisplay_Hooks.Add(value); remove => UpdateChoiceDisplay_Hooks.Remove(value); }
    }
    public static class ScoreboardStrip
    {
        public delegate void orig_SetMaster(global::RoR2.UI.ScoreboardStrip self, global::RoR2.CharacterMaster newMaster);
        public delegate void hook_SetMaster(orig_SetMaster orig, global::RoR2.UI.ScoreboardStrip self, global::RoR2.CharacterMaster newMaster);
        public static readonly StandIn.HookList<orig_SetMaster> SetMaster_Hooks = new StandIn.HookList<orig_SetMaster>();
        public static event hook_SetMaster SetMaster { add => SetMaster_Hooks.Add(value); remove => SetMaster_Hooks.Remove(value); }
        public delegate void orig_Update(global::RoR2.UI.ScoreboardStrip self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ScoreboardStrip self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
        public delegate void orig_SelectFirstItem(global::RoR2.UI.ScoreboardStrip self);
        public delegate void hook_SelectFirstItem(orig_SelectFirstItem orig, global::RoR2.UI.ScoreboardStrip self);
        public static readonly StandIn.HookList<orig_SelectFirstItem> SelectFirstItem_Hooks = new StandIn.HookList<orig_SelectFirstItem>();
        public static event hook_SelectFirstItem SelectFirstItem { add => SelectFirstItem_Hooks.Add(value); remove => SelectFirstItem_Hooks.Remove(value); }
    }
    public static class TooltipController
    {
        public delegate void orig_SetTooltip(global::RoR2.UI.MPEventSystem eventSystem, global::RoR2.UI.TooltipProvider provider, global::UnityEngine.Vector2 position, global::UnityEngine.RectTransform target);
        public delegate void hook_SetTooltip(orig_SetTooltip orig, global::RoR2.UI.MPEventSystem eventSystem, global::RoR2.UI.TooltipProvider provider, global::UnityEngine.Vector2 position, global::UnityEngine.RectTransform target);
        public static readonly StandIn.HookList<orig_SetTooltip> SetTooltip_Hooks = new StandIn.HookList<orig_SetTooltip>();
        public static event hook_SetTooltip SetTooltip { add => SetTooltip_Hooks.Add(value); remove => SetTooltip_Hooks.Remove(value); }
        public delegate global::UnityEngine.Vector2 orig_GetScreenspaceTooltipPositionFromTransform(global::RoR2.UI.TooltipController self, global::UnityEngine.RectTransform target);
        public delegate global::UnityEngine.Vector2 hook_GetScreenspaceTooltipPositionFromTransform(orig_GetScreenspaceTooltipPositionFromTransform orig, global::RoR2.UI.TooltipController self, global::UnityEngine.RectTransform target);
        public static readonly StandIn.HookList<orig_GetScreenspaceTooltipPositionFromTransform> GetScreenspaceTooltipPositionFromTransform_Hooks = new StandIn.HookList<orig_GetScreenspaceTooltipPositionFromTransform>();
        public static event hook_GetScreenspaceTooltipPositionFromTransform GetScreenspaceTooltipPositionFromTransform { add => GetScreenspaceTooltipPositionFromTransform_Hooks.Add(value); remove => GetScreenspaceTooltipPositionFromTransform_Hooks.Remove(value); }
    }
}
namespace On.RoR2.UI.LogBook
{
    public static class LogBookController
    {
        public delegate bool orig_CanSelectAchievementEntry(global::RoR2.AchievementDef achievement, global::System.Collections.Generic.Dictionary<global::RoR2.ExpansionManagement.ExpansionDef, bool> expansions);
        public delegate bool hook_CanSelectAchievementEntry(orig_CanSelectAchievementEntry orig, global::RoR2.AchievementDef achievement, global::System.Collections.Generic.Dictionary<global::RoR2.ExpansionManagement.ExpansionDef, bool> expansions);
        public static readonly StandIn.HookList<orig_CanSelectAchievementEntry> CanSelectAchievementEntry_Hooks = new StandIn.HookList<orig_CanSelectAchievementEntry>();
        public static event hook_CanSelectAchievementEntry CanSelectAchievementEntry { add => CanSelectAchievementEntry_Hooks.Add(value); remove => CanSelectAchievementEntry_Hooks.Remove(value); }
    }
}
namespace On.RoR2.UI.MainMenu
{
    public static class BaseMainMenuScreen
    {
        public delegate void orig_OnEnter(global::RoR2.UI.MainMenu.BaseMainMenuScreen self, global::RoR2.UI.MainMenu.MainMenuController mainMenuController);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::RoR2.UI.MainMenu.BaseMainMenuScreen self, global::RoR2.UI.MainMenu.MainMenuController mainMenuController);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
