/*
 * Adds a run route in which a player holding the Sovereign Cerebellum item trades it at a Solus
 * vendor shrine for the native Solus Web portal. The Solus Heart fight there then becomes a marked
 * encounter with larger rewards. Every hook checks IsEligible. A run event flag ties the steps
 * together: the trade sets it, or the heart sets it on spawn while the party holds the item, and
 * the kill and offering rewards read it. Install and Uninstall add and remove the same hooks in
 * pairs.
 */
using MonoMod.Cil;
using HurricaneDifficulty.Pantheon;
using R2API;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Routes
{
    internal static class AbsoluteSuperEgoRoute
    {
        private const string RouteFlag = "ResonatorsAbsoluteSuperEgo";
        /// <summary>
        /// Eligible only inside a run that is not an InfiniteTowerRun, with neither pantheon mode
        /// active and the concord seed enabled for this run.
        /// </summary>
        internal static bool IsEligible
        {
            get
            {
                return Run.instance
                    && !(Run.instance is InfiniteTowerRun)
                    && !PantheonModule.IsActive
                    && !DuelPantheon.DuelModule.IsActive
                    && ConcordSeedModule.IsEnabledForCurrentRun();
            }
        }

        internal static void Install()
        {
            SovereignCerebellumContent.Install();
            On.RoR2.SolusVendorShrineController.StartInteractionServer += StartTrade;
            On.RoR2.SolusVendorShrineController.HasKeyItem += HasKey;
            On.RoR2.SolusVendorShrineController.HandleGivenItem += Trade;
            CharacterBody.onBodyStartGlobal += BodyStarted;
            RecalculateStatsAPI.GetStatCoefficients += NameBody;
            IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.Death
                .OnEnter += KillReward;
            On.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted
                .FixedUpdateServer += JoinReward;
        }

        internal static void Uninstall()
        {
            SovereignCerebellumContent.Uninstall();
            On.RoR2.SolusVendorShrineController.StartInteractionServer -= StartTrade;
            On.RoR2.SolusVendorShrineController.HasKeyItem -= HasKey;
            On.RoR2.SolusVendorShrineController.HandleGivenItem -= Trade;
            CharacterBody.onBodyStartGlobal -= BodyStarted;
            RecalculateStatsAPI.GetStatCoefficients -= NameBody;
            IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.Death
                .OnEnter -= KillReward;
            On.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted
                .FixedUpdateServer -= JoinReward;
        }

        internal static bool IsMarkedBody(CharacterBody body)
        {
            return IsEligible && body && body.HasBuff(SovereignCerebellumContent.EncounterBuff);
        }

        private static bool IsHeartScene()
        {
            // Without a scene def the comparison is against null and gives false.
            return SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName == "solusweb";
        }

        private static bool HasItem(Inventory inventory)
        {
            // Only permanent stacks count as holding the item.
            return inventory
                && inventory.GetItemCountPermanent(SovereignCerebellumContent.Item) > 0;
        }

        private static bool PartyHasItem()
        {
            return NetworkUser.readOnlyInstancesList.Any(user => user
                && user.isParticipating && user.master
                && HasItem(user.master.inventory));
        }

        private static CharacterBody Trader(SolusVendorShrineController shrine)
        {
            // The shrine's interactor is private, so it is read through the reflected field cached
            // in InteractorField.
            Interactor interactor = (Interactor)InteractorField.GetValue(shrine);
            return interactor ? interactor.GetComponent<CharacterBody>() : null;
        }

        private static void StartTrade(
            On.RoR2.SolusVendorShrineController.orig_StartInteractionServer orig,
            SolusVendorShrineController self,
            Interactor interactor)
        {
            // Native handling runs first, so the picker's own options exist before the item option
            // is appended.
            orig(self, interactor);
            CharacterBody trader = interactor ? interactor.GetComponent<CharacterBody>() : null;
            if (!NetworkServer.active || !IsEligible || !trader || !HasItem(trader.inventory)
                || Run.instance.GetEventFlag(RouteFlag))
                return;

            PickupIndex pickup = PickupCatalog.FindPickupIndex(
                SovereignCerebellumContent.Item.itemIndex);
            PickupPickerController picker = self.pickupPickerController;
            // Appending only when the option is absent keeps repeated interactions from listing
            // the item twice.
            if (!picker.options.Any(option => option.pickup.pickupIndex == pickup))
                picker.SetOptionsServer(picker.options.Concat(new[]
                {
                    new PickupPickerController.Option { pickup = new UniquePickup(pickup), available = true }
                }).ToArray());
        }

        private static bool HasKey(
            On.RoR2.SolusVendorShrineController.orig_HasKeyItem orig,
            SolusVendorShrineController self)
        {
            CharacterBody trader = Trader(self);
            // Parsed as (eligible && trader && holds item) || orig, so the native check is not
            // called when the trader holds the item.
            return IsEligible && trader && HasItem(trader.inventory) || orig(self);
        }

        private static void Trade(
            On.RoR2.SolusVendorShrineController.orig_HandleGivenItem orig,
            SolusVendorShrineController self,
            int pickup)
        {
            ItemIndex? itemIndex = PickupCatalog.GetPickupDef(new PickupIndex(pickup))?.itemIndex;
            // Any other item, or any item in an ineligible run, goes to the native handler
            // unchanged.
            if (!IsEligible || itemIndex != SovereignCerebellumContent.Item.itemIndex)
            {
                orig(self, pickup);
                return;
            }

            CharacterBody trader = Trader(self);
            // The native handler is not called for this item on any path. Once the route flag is
            // set, further trades are refused, so the trade happens at most once per run.
            if (!NetworkServer.active || !trader || !HasItem(trader.inventory)
                || Run.instance.GetEventFlag(RouteFlag))
                return;

            trader.inventory.RemoveItemPermanent(SovereignCerebellumContent.Item.itemIndex, 1);
            Run.instance.SetEventFlag(RouteFlag);
            self.solusVendorShrineSpeechDriver.SayResponseWhenDecryptedItemDropped();
            // Uses the shrine's key-item blacklist as the picker's excluded drop table, then
            // starts the portal sequence and puts the shrine into its disabled state.
            self.pickupPickerController.excludedItemsDropTable = self.keyItemBlacklist;
            self.computationalExchangeStateMachine.SetNextState(
                EntityStateCatalog.InstantiateState(typeof(
                    EntityStates.ComputationalExchange.SolusWebPortalSequence)));
            if (self.esm)
                self.esm.SetNextState(EntityStateCatalog.InstantiateState(typeof(
                    EntityStates.SolusVendorShrine.Disabled)));
            PantheonModule.Log.LogInfo(
                "Absolute Super Ego route selected: Sovereign Cerebellum traded for the " +
                "native Solus Web portal.");
        }

        private static void BodyStarted(CharacterBody body)
        {
            // The None check matters if FindBodyIndex yields None for a name it cannot find;
            // without it, a body with no index would match.
            if (!NetworkServer.active || !IsEligible || !IsHeartScene() || !body
                || body.isPlayerControlled || body.bodyIndex == BodyIndex.None
                || body.bodyIndex != BodyCatalog.FindBodyIndex("SolusHeartBody"))
                return;

            // The encounter is marked either after a trade or when any participating player still
            // holds the item; in the second case the flag is set too, so the rewards apply.
            if (!Run.instance.GetEventFlag(RouteFlag) && !PartyHasItem())
                return;

            Run.instance.SetEventFlag(RouteFlag);
            body.AddBuff(SovereignCerebellumContent.EncounterBuff);
            // Recalculating stats at once lets NameBody apply the subtitle for the new buff.
            body.RecalculateStats();
        }

        private static void NameBody(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Reapplied on every stat recalculation for marked bodies.
            if (IsMarkedBody(body))
                body.subtitleNameToken = "RESONATORS_PANTHEON_ABSOLUTE_SUPER_EGO_SUBTITLE";
        }

        private static void KillReward(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // Finds the first read of the participating player count in the finale death state and
            // pipes it through NativeRewardCount. A missing pattern throws, so the hook fails at
            // install instead of quietly leaving the rewards native.
            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction
                .MatchCallOrCallvirt<Run>("get_participatingPlayerCount")))
            {
                throw new InvalidOperationException(
                    "Absolute Super Ego: missing native finale reward count.");
            }
            cursor.EmitDelegate<Func<int, int>>(NativeRewardCount);
            PantheonModule.Log.LogInfo(
                "Absolute Super Ego: native finale reward count hook installed.");
        }

        private static void JoinReward(
            On.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted.orig_FixedUpdateServer orig,
            EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted self)
        {
            if (!NetworkServer.active || !IsEligible || !IsHeartScene()
                || !Run.instance.GetEventFlag(RouteFlag) || !self.GameEnding)
            {
                orig(self);
                return;
            }

            // The reward is raised to 10 only for the native step and restored in finally, so the
            // stored value returns to native even if orig throws.
            uint nativeReward = self.GameEnding.lunarCoinReward;
            try
            {
                self.GameEnding.lunarCoinReward = 10u;
                orig(self);
            }
            finally
            {
                self.GameEnding.lunarCoinReward = nativeReward;
            }
        }

        private static int NativeRewardCount(int count)
        {
            if (!NetworkServer.active || !IsEligible || !IsHeartScene()
                || !Run.instance.GetEventFlag(RouteFlag))
                return count;
            PantheonModule.Log.LogInfo(
                $"Absolute Super Ego kill reward: native drops {count} -> {count * 2}.");
            // Example: with 3 participating players, the native count of 3 becomes 6.
            return count * 2;
        }

        /// <summary>
        /// Resolved once when the class initialises; Trader reads it for every shrine.
        /// </summary>
        private static readonly FieldInfo InteractorField = typeof(SolusVendorShrineController)
            .GetField("interactor", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
