/*
 * Makes money purchases free for players while the Bounty artifact is enabled, and blocks some
 * pickups for players under New Moon, Flaw and Desolation. Install subscribes each hook and
 * Uninstall removes the same set. Most On hooks either answer early (free, affordable, blocked) or
 * call the original with the cost set to 0 and restore the real cost in a finally block. The two
 * IL patches insert delegate calls into game methods and record whether they matched the expected
 * number of sites; the inserted delegates change nothing unless that flag is set. A load-time
 * audit checks the pickup rules against a scratch drone body and known catalog entries and logs
 * one summary line.
 */
namespace HurricaneDifficulty;

using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Logging;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Items;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

internal static class EconomyPickupArtifactHooks {
    /// <summary>
    /// Items carrying any one of these four tags are exempt from the Desolation pickup block; see
    /// IsDesolationException.
    /// </summary>
    private const ItemTag DesolationExemptTag1=(ItemTag)32;
    private const ItemTag DesolationExemptTag2=(ItemTag)26;
    private const ItemTag DesolationExemptTag3=(ItemTag)9;
    private const ItemTag DesolationExemptTag4=(ItemTag)21;
    private static ManualLogSource log;
    /// <summary>
    /// Set by the DrainGold IL patch only when every expected site matched; while false, the
    /// inserted delegates read and write money exactly as the game did.
    /// </summary>
    private static bool goldSiphonPatchSucceeded;
    /// <summary>
    /// Set by the OnInteractionBegin IL patch; while false, GetFreeUnlockCountForPurchase passes
    /// the real buff count through unchanged.
    /// </summary>
    private static bool freeUnlockPatchSucceeded;
    /// <summary>
    /// Hooks are registered whatever artifacts are enabled; each handler checks ArtifactRegistry on
    /// every call, so enabling or disabling an artifact takes effect without reinstalling.
    /// </summary>
    internal static void Install(ManualLogSource logger) {
        log=logger;
        On.RoR2.CostTypeDef.IsAffordable+=CostTypeDef_IsAffordable;
        On.RoR2.CostTypeDef.PayCost_PayCostContext_PayCostResults+=CostTypeDef_PayCost;
        On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor+=PurchaseInteraction_CanBeAffordedByInteractor;
        On.RoR2.PurchaseInteraction.GetContextString+=PurchaseInteraction_GetContextString;
        On.RoR2.PurchaseInteraction.UpdateHologramContent+=PurchaseInteraction_UpdateHologramContent;
        IL.RoR2.PurchaseInteraction.OnInteractionBegin+=PurchaseInteraction_OnInteractionBegin_IL;
        On.RoR2.UI.RemoteOperationDronePickerPanel.GetDroneCost+=RemoteOperationDronePickerPanel_GetDroneCost;
        On.RoR2.CharacterMaster.SpawnRemoteOperationDrone+=CharacterMaster_SpawnRemoteOperationDrone;
        IL.RoR2.GoldSiphonNearbyBodyController.DrainGold+=GoldSiphonNearbyBodyController_DrainGold_IL;

        On.RoR2.GenericPickupController.BodyHasPickupPermission+=GenericPickupController_BodyHasPickupPermission;
        On.RoR2.GenericPickupController.AttemptGrant+=GenericPickupController_AttemptGrant;
        // Deferred to onLoad because the audit reads the body, pickup, item and equipment
        // catalogs.
        RoR2Application.onLoad+=AuditPickupRestrictions;
    }
    internal static void Uninstall() {
        On.RoR2.CostTypeDef.IsAffordable-=CostTypeDef_IsAffordable;
        On.RoR2.CostTypeDef.PayCost_PayCostContext_PayCostResults-=CostTypeDef_PayCost;
        On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor-=PurchaseInteraction_CanBeAffordedByInteractor;
        On.RoR2.PurchaseInteraction.GetContextString-=PurchaseInteraction_GetContextString;
        On.RoR2.PurchaseInteraction.UpdateHologramContent-=PurchaseInteraction_UpdateHologramContent;
        IL.RoR2.PurchaseInteraction.OnInteractionBegin-=PurchaseInteraction_OnInteractionBegin_IL;
        On.RoR2.UI.RemoteOperationDronePickerPanel.GetDroneCost-=RemoteOperationDronePickerPanel_GetDroneCost;
        On.RoR2.CharacterMaster.SpawnRemoteOperationDrone-=CharacterMaster_SpawnRemoteOperationDrone;
        IL.RoR2.GoldSiphonNearbyBodyController.DrainGold-=GoldSiphonNearbyBodyController_DrainGold_IL;
        On.RoR2.GenericPickupController.BodyHasPickupPermission-=GenericPickupController_BodyHasPickupPermission;
        On.RoR2.GenericPickupController.AttemptGrant-=GenericPickupController_AttemptGrant;

        RoR2Application.onLoad-=AuditPickupRestrictions;
    }

    /// <summary>
    /// Under Bounty a player can always afford a money cost; other cost types and non-player
    /// activators defer to the game's own check.
    /// </summary>
    private static bool CostTypeDef_IsAffordable(On.RoR2.CostTypeDef.orig_IsAffordable orig,
                                                 CostTypeDef self, int cost, Interactor activator) =>
        IsMoneyCost(self)&&IsPlayerInteractor(activator) || orig(self,cost,activator);

    private static void CostTypeDef_PayCost(On.RoR2.CostTypeDef.orig_PayCost_PayCostContext_PayCostResults orig,
                                            CostTypeDef self, CostTypeDef.PayCostContext context,
                                            CostTypeDef.PayCostResults result) {
        // Non-money costs, or payers without a player controller, pay the normal price.
        if(!IsMoneyCost(self)||!IsPlayerMaster(context.activatorMaster)){orig(self,context,result);return;}
        // The original payment path runs with a cost of 0, and the real cost is put back even if
        // it throws, so code reading the context afterwards still sees the actual price.
        int originalCost=context.cost;
        context.cost=0;
        try{orig(self,context,result);}
        finally{context.cost=originalCost;}
    }

    /// <summary>
    /// Player money purchases under Bounty are always affordable; anything else asks the game.
    /// </summary>
    private static bool PurchaseInteraction_CanBeAffordedByInteractor(
        On.RoR2.PurchaseInteraction.orig_CanBeAffordedByInteractor orig,
        PurchaseInteraction self, Interactor activator) =>
        IsFreePlayerMoneyPurchase(self,activator) || orig(self,activator);

    // Under Bounty, money purchases read a Free Unlock buff count of zero so the buff is not consumed.
    private static void PurchaseInteraction_OnInteractionBegin_IL(ILContext il) {
        // The result of each GetBuffCount call is passed, together with the PurchaseInteraction
        // loaded by ldarg.0, through GetFreeUnlockCountForPurchase, which leaves one int on the
        // stack just as the original call did.
        ILCursor cursor=new ILCursor(il);
        int matches=0;
        while(cursor.TryGotoNext(MoveType.After,instruction=>
            instruction.MatchCallOrCallvirt<CharacterBody>("GetBuffCount"))){
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<int,PurchaseInteraction,int>>(GetFreeUnlockCountForPurchase);
            matches++;
            cursor.Index++;
        }
        // Exactly one match is required; zero or several calls mean the intended check cannot be
        // singled out, so the flag stays false and the inserted delegates return the real count.
        freeUnlockPatchSucceeded=matches==1;
        if(!freeUnlockPatchSucceeded)
            log.LogError($"Bounty: failed to isolate PurchaseInteraction's Free Unlock check (matches={matches}). The purchase remains free, but a Free Unlock buff may be consumed.");
    }

    /// <summary>
    /// Example: with Bounty on and a Money purchase, a real count of 2 is reported as 0, so the
    /// buff branch is not taken; for any other cost type the 2 is returned unchanged.
    /// </summary>
    private static int GetFreeUnlockCountForPurchase(int actualCount,PurchaseInteraction purchase)=>
        freeUnlockPatchSucceeded&&ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty)&&
        purchase.costType==CostTypeIndex.Money ? 0 : actualCount;

    private static string PurchaseInteraction_GetContextString(
        On.RoR2.PurchaseInteraction.orig_GetContextString orig,
        PurchaseInteraction self, Interactor activator) {
        // Bounty off, a non-Money cost, or a non-player activator leaves the text unchanged.
        if(!IsFreePlayerMoneyPurchase(self,activator))return orig(self,activator);
        // The prompt is built as if the cost were 0, and the real cost is restored afterwards so
        // later purchase logic still reads it.
        int originalCost=self.cost;
        self.cost=0;
        try{return orig(self,activator);}
        finally{self.cost=originalCost;}
    }

    private static void PurchaseInteraction_UpdateHologramContent(
        On.RoR2.PurchaseInteraction.orig_UpdateHologramContent orig,
        PurchaseInteraction self, GameObject hologramContentObject, Transform viewer) {
        // The viewer is not checked here, so under Bounty every Money hologram is drawn with a
        // cost of 0 for whoever views it.
        if(!ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty)||self.costType!=CostTypeIndex.Money){
            orig(self,hologramContentObject,viewer);return;}
        int originalCost=self.cost;
        self.cost=0;
        try{orig(self,hologramContentObject,viewer);}
        finally{self.cost=originalCost;}
    }

    /// <summary>
    /// Under Bounty the picker reports every drone's cost as 0.
    /// </summary>
    private static int RemoteOperationDronePickerPanel_GetDroneCost(
        On.RoR2.UI.RemoteOperationDronePickerPanel.orig_GetDroneCost orig,
        RemoteOperationDronePickerPanel self, DroneDef drone) =>
        ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty) ? 0 : orig(self,drone);

    private static void CharacterMaster_SpawnRemoteOperationDrone(
        On.RoR2.CharacterMaster.orig_SpawnRemoteOperationDrone orig,
        CharacterMaster self, string droneBodyToSpawn, uint moneyToUse) {
        // Only player masters get the zero amount; the original still runs, receiving 0 as the
        // money to use.
        if(ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty)&&IsPlayerMaster(self))moneyToUse=0;
        orig(self,droneBodyToSpawn,moneyToUse);
    }

    // Under Bounty the Halcyonite Shrine sees a full wallet and leaves the real one untouched.
    private static void GoldSiphonNearbyBodyController_DrainGold_IL(ILContext il) {
        // Each get_money read is followed by GetHalcyoniteShrineVisibleMoney, which replaces the
        // value on the stack with the value the shrine should see.
        ILCursor readCursor=new ILCursor(il);
        int readMatches=0;
        while(readCursor.TryGotoNext(MoveType.After,instruction=>
            instruction.MatchCallOrCallvirt<CharacterMaster>("get_money"))){
            readCursor.EmitDelegate<Func<uint,uint>>(GetHalcyoniteShrineVisibleMoney);
            readMatches++;
            readCursor.Index++;
        }
        // The set_money call is removed and a static delegate with the same (master, value) stack
        // shape is put in its place, so PayHalcyoniteShrineMoney decides whether the write
        // happens.
        ILCursor moneyWriteCursor=new ILCursor(il);
        int moneyWriteMatches=0;
        while(moneyWriteCursor.TryGotoNext(MoveType.Before,instruction=>
            instruction.MatchCallOrCallvirt<CharacterMaster>("set_money"))){
            moneyWriteCursor.Remove();
            moneyWriteCursor.EmitDelegate<Action<CharacterMaster,uint>>(PayHalcyoniteShrineMoney);
            moneyWriteMatches++;
        }
        // Both counts must match exactly (three reads, one write); otherwise the flag stays false
        // and both delegates reproduce the original read and write.
        goldSiphonPatchSucceeded=readMatches==3&&moneyWriteMatches==1;
        if(goldSiphonPatchSucceeded)
            log.LogDebug($"Bounty patched Halcyonite Shrine gold siphon ({readMatches} reads, {moneyWriteMatches} write).");
        else
            log.LogError($"Bounty: failed to patch Halcyonite Shrine gold siphon safely (reads={readMatches}, writes={moneyWriteMatches}).");
    }

    /// <summary>
    /// While active, every read returns 1000000 whatever the real balance; a player holding 40 gold
    /// is seen as holding 1000000.
    /// </summary>
    private static uint GetHalcyoniteShrineVisibleMoney(uint actualMoney) =>
        goldSiphonPatchSucceeded&&ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty) ? 1000000u : actualMoney;

    /// <summary>
    /// With the patch active under Bounty the write is dropped, so the real balance keeps its value
    /// from before the drain; otherwise it assigns just as the removed set_money call did.
    /// </summary>
    private static void PayHalcyoniteShrineMoney(CharacterMaster master, uint newMoney) {
        if(goldSiphonPatchSucceeded&&ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty))return;
        master.money=newMoney;
    }

    /// <summary>
    /// A blocked pickup reports no permission without consulting the game; otherwise the original
    /// decides.
    /// </summary>
    private static bool GenericPickupController_BodyHasPickupPermission(
        On.RoR2.GenericPickupController.orig_BodyHasPickupPermission orig,
        CharacterBody body, UniquePickup pickupState) =>
        !ShouldBlockPickup(body,pickupState.pickupIndex)&&orig(body,pickupState);

    private static void GenericPickupController_AttemptGrant(
        On.RoR2.GenericPickupController.orig_AttemptGrant orig,
        GenericPickupController self, CharacterBody body) {
        // Checked again at grant time; for a blocked body the original is never called, so nothing
        // is granted.
        if(ShouldBlockPickup(body,self.pickup.pickupIndex))return;
        orig(self,body);
    }

    /// <summary>
    /// Compared by reference with the catalog's Money definition, so only that exact CostTypeDef
    /// instance counts, and only while Bounty is enabled.
    /// </summary>
    private static bool IsMoneyCost(CostTypeDef costTypeDef) =>
        ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty)&&ReferenceEquals(costTypeDef,CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Money));

    private static bool IsFreePlayerMoneyPurchase(PurchaseInteraction purchase,Interactor activator) =>
        ArtifactRegistry.IsEnabled(ArtifactRegistry.Bounty)&&purchase.costType==CostTypeIndex.Money&&IsPlayerInteractor(activator);

    /// <summary>
    /// A null interactor, one without a CharacterBody, or a body without a master counts as a
    /// non-player.
    /// </summary>
    private static bool IsPlayerInteractor(Interactor interactor) =>
        interactor is not null&&IsPlayerMaster(interactor.GetComponent<CharacterBody>()?.master);
    /// <summary>
    /// A master counts as a player's when it has a PlayerCharacterMasterController.
    /// </summary>
    private static bool IsPlayerMaster(CharacterMaster master) =>
        master is not null&&master.playerCharacterMasterController is not null;
    /// <summary>
    /// Rules apply in order: non-player bodies and unknown pickups are never blocked, New Moon
    /// blocks lunar pickups, Flaw blocks any equipment, and Desolation blocks items that are not
    /// exempt. Example: with only Desolation on, a removable, visible item without an exempt tag is
    /// blocked, while equipment passes.
    /// </summary>
    private static bool ShouldBlockPickup(CharacterBody body,PickupIndex pickupIndex){
        if(!IsPlayerPickupBody(body))return false;
        PickupDef pickup=PickupCatalog.GetPickupDef(pickupIndex);
        if(pickup is null)return false;
        if(ArtifactRegistry.IsEnabled(ArtifactRegistry.NewMoon)&&IsBlockedByNewMoon(pickup))return true;
        if(ArtifactRegistry.IsEnabled(ArtifactRegistry.Flaw)&&
           pickup.equipmentIndex!=EquipmentIndex.None)return true;
        if(!ArtifactRegistry.IsEnabled(ArtifactRegistry.Desolation)||
           pickup.itemIndex==ItemIndex.None)return false;
        ItemDef itemDef=ItemCatalog.GetItemDef(pickup.itemIndex);
        return itemDef is not null && !IsDesolationException(itemDef);
    }
    /// <summary>
    /// A body counts as a player's if it is player-controlled, remotely operated, or its master or
    /// masterObject belongs to a player; the audit checks the remote-op and player-controlled cases
    /// on a drone body.
    /// </summary>
    internal static bool IsPlayerPickupBody(CharacterBody body)=>
        body && (body.isPlayerControlled || body.isRemoteOp || IsPlayerMaster(body.master) ||
                 body.masterObject && body.masterObject.GetComponent<PlayerCharacterMasterController>());
    /// <summary>
    /// LunarTrinket is allowed even though it is a lunar item. Otherwise a pickup is blocked when
    /// its item is Lunar tier or its equipment is lunar; a missing item or equipment definition
    /// converts to false.
    /// </summary>
    internal static bool IsBlockedByNewMoon(PickupDef pickup) {
        if(pickup.itemIndex==RoR2Content.Items.LunarTrinket.itemIndex)return false;
        ItemDef itemDef=ItemCatalog.GetItemDef(pickup.itemIndex);
        EquipmentDef equipmentDef=EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex);
        return itemDef && itemDef.tier==ItemTier.Lunar || equipmentDef && equipmentDef.isLunar;
    }

    /// <summary>
    /// Instantiates a drone body under an inactive root and sets isRemoteOp and isPlayerControlled
    /// through reflection to test each IsPlayerPickupBody case. It then checks New Moon against
    /// known lunar and non-lunar pickups and logs a single summary line. Exceptions are logged
    /// instead of thrown.
    /// </summary>
    private static void AuditPickupRestrictions() {
        GameObject auditRoot=new GameObject("ArtifactPickupAudit");
        auditRoot.SetActive(false);
        try {
            GameObject bodyPrefab=BodyCatalog.FindBodyPrefab("Drone1Body");
            CharacterBody droneBody=UnityEngine.Object.Instantiate(bodyPrefab,auditRoot.transform)
                .GetComponent<CharacterBody>();
            PropertyInfo remoteOperationProperty=typeof(CharacterBody).GetProperty("isRemoteOp");
            PropertyInfo playerControlledProperty=typeof(CharacterBody).GetProperty("isPlayerControlled");
            // Both flags start false, so the first check is a plain NPC drone; after that, exactly
            // one flag is true for each case.
            remoteOperationProperty.SetValue(droneBody,false);
            playerControlledProperty.SetValue(droneBody,false);
            bool npcUnaffected=!IsPlayerPickupBody(droneBody);
            remoteOperationProperty.SetValue(droneBody,true);
            bool remotePlayerBlocked=IsPlayerPickupBody(droneBody);
            remoteOperationProperty.SetValue(droneBody,false);
            playerControlledProperty.SetValue(droneBody,true);
            bool controlledPlayerBlocked=IsPlayerPickupBody(droneBody);
            bool lunarItemBlocked=IsBlockedByNewMoon(
                PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(
                    RoR2Content.Items.LunarDagger.itemIndex)));
            bool lunarEquipmentBlocked=IsBlockedByNewMoon(
                PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(
                    RoR2Content.Equipment.Tonic.equipmentIndex)));
            bool nonLunarAllowed=!IsBlockedByNewMoon(
                PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(
                    RoR2Content.Items.Syringe.itemIndex)));
            bool missileAllowed=!IsBlockedByNewMoon(
                PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(
                    RoR2Content.Equipment.CommandMissile.equipmentIndex)));
            bool beadsAllowed=!IsBlockedByNewMoon(
                PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(
                    RoR2Content.Items.LunarTrinket.itemIndex)));
            // Both items must be NoTier; since IsBlockedByNewMoon blocks only the Lunar tier,
            // NoTier items pass it.
            bool routeItemsNoTier=
                ConcordSeedModule.ItemDef.tier==ItemTier.NoTier &&
                SovereignCerebellumContent.Item.tier==ItemTier.NoTier;
            bool newMoonRegistered=ArtifactRegistry.NewMoon.artifactIndex!=ArtifactIndex.None;
            bool valid=npcUnaffected&&remotePlayerBlocked&&controlledPlayerBlocked&&
                lunarItemBlocked&&lunarEquipmentBlocked&&nonLunarAllowed&&missileAllowed&&
                newMoonRegistered&&beadsAllowed&&routeItemsNoTier;
            // The logged nonLunarAllowed combines the item check and the equipment check.
            log.LogInfo($"Pickup artifact audit: valid={valid}, " +
                $"npcUnaffected={npcUnaffected}, remoteDrone={remotePlayerBlocked}, " +
                $"controlledDrone={controlledPlayerBlocked}, lunarItem={lunarItemBlocked}, " +
                $"lunarEquipment={lunarEquipmentBlocked}, nonLunarAllowed={nonLunarAllowed && missileAllowed}, " +
                $"beadsAllowed={beadsAllowed}, routeItemsNoTier={routeItemsNoTier}.");
        } catch(Exception error) {
            log.LogError($"Pickup artifact audit failed: {error}");
        } finally {
            // Runs even after a failure, destroying the root together with the scratch drone.
            UnityEngine.Object.DestroyImmediate(auditRoot);
        }
    }

    /// <summary>
    /// Items that cannot be removed, or are hidden, are always exempt; otherwise any one of the
    /// four tags is enough.
    /// </summary>
    private static bool IsDesolationException(ItemDef itemDef) {
        if(!itemDef.canRemove || itemDef.hidden) return true;
        return itemDef.ContainsTag(DesolationExemptTag1) ||
               itemDef.ContainsTag(DesolationExemptTag2) ||
               itemDef.ContainsTag(DesolationExemptTag3) ||
               itemDef.ContainsTag(DesolationExemptTag4);
    }
}
