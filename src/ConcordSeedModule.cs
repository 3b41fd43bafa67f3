/*
 * Registers a custom expansion and an untiered Concord Seed item, and runs a server-side route
 * built from run event flags. When a participating player holds both a Golden Heart and Beads of
 * Fealty, a one-time pair message goes to chat. On the Meridian scene those stacks are consumed,
 * the fused flag is set and every participant receives one seed. After that, each user who loads a
 * scene is granted a seed at most once per account. A hook on the expansion catalog moves this
 * expansion to the end of the list. All route logic stays idle while either pantheon mode is
 * active or the expansion is off.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace HurricaneDifficulty {
    internal static class ConcordSeedModule {
        private const string MeridianSceneName = "meridian";
        private const string ExpansionNameToken = "RESONATORS_EXPANSION_NAME";
        private const string ExpansionDescriptionToken = "RESONATORS_EXPANSION_DESCRIPTION";
        private const string ItemNameToken = "RESONATORS_ITEM_CONCORD_SEED_NAME";
        private const string ItemPickupToken = "RESONATORS_ITEM_CONCORD_SEED_PICKUP";
        private const string ItemDescriptionToken = "RESONATORS_ITEM_CONCORD_SEED_DESCRIPTION";
        private const string ItemLoreToken = "RESONATORS_ITEM_CONCORD_SEED_LORE";
        private const string ExpansionIconResourceName =
            "HurricaneDifficulty.Assets.Brand.resonators_of_the_soul_icon_source.png";
        private const string ItemIconResourceName =
            "HurricaneDifficulty.Assets.Items.halcyon_fealty_fusion_concept.png";
        private const string HalcyonSeedPickupAddress =
            "RoR2/Base/TitanGoldDuringTP/PickupGoldHeart.prefab";
        private const string BeadsPickupAddress =
            "RoR2/Base/LunarTrinket/PickupBeads.prefab";
        private const string VanillaExpansionAddress = "RoR2/DLC1/Common/DLC1.asset";
        private static ManualLogSource log;
        private static bool installed;
        internal static ExpansionDef ExpansionDef { get; private set; }
        internal static ItemDef ItemDef { get; private set; }
        /// <summary>
        /// True only with the expansion enabled, the current scene Meridian and at least one
        /// participating player holding a seed.
        /// </summary>
        internal static bool IsNewSonRoutePrimed =>
            IsEnabledForCurrentRun() && IsCurrentSceneMeridian() &&
            AnyParticipatingPlayerHasConcordSeed();

        internal static void Register(ManualLogSource logger) {
            // The installed flag makes repeated calls no-ops and lets Uninstall undo only what was
            // subscribed.
            if(installed)return;
            installed=true;
            log=logger;
            RegisterLanguageTokens();
            ExpansionDef=ScriptableObject.CreateInstance<ExpansionDef>();
            ExpansionDef.name="ResonatorsOfTheSoul";
            ExpansionDef.nameToken=ExpansionNameToken;
            ExpansionDef.descriptionToken=ExpansionDescriptionToken;
            ExpansionDef.iconSprite=Plugin.LoadEmbeddedSprite(ExpansionIconResourceName,"texResonatorsExpansionIcon");
            // The locked-expansion icon is the vanilla one, so the rule row looks like the game's.
            ExpansionDef.disabledIconSprite=LoadAddressable<ExpansionDef>(VanillaExpansionAddress).disabledIconSprite;
            if(!ContentAddition.AddExpansionDef(ExpansionDef))
                throw new InvalidOperationException("Resonators expansion registration failed.");
            ItemDef=ScriptableObject.CreateInstance<ItemDef>();
            ItemDef.name="ResonatorsConcordSeed";
            ItemDef.nameToken=ItemNameToken;
            ItemDef.pickupToken=ItemPickupToken;
            ItemDef.descriptionToken=ItemDescriptionToken;
            ItemDef.loreToken=ItemLoreToken;
            // A route item that never drops: it is only granted at Meridian.
            SetDeprecatedTier(ItemDef,ItemTier.NoTier);
            ItemDef.pickupIconSprite=Plugin.LoadEmbeddedSprite(ItemIconResourceName,"texConcordSeed");
            ItemDef.pickupModelPrefab=CreatePickupModel();
            ItemDef.canRemove=false;
            if(!ResonatorsItemContent.Register(ItemDef))
                throw new InvalidOperationException("Concord Seed registration failed.");
            // These subscriptions drive the route. Each one is removed again in Uninstall.
            RoR2Application.onLoad+=OnRoR2Loaded;
            NetworkUser.onNetworkUserLoadedSceneServer+=OnNetworkUserLoadedSceneServer;
            Inventory.onInventoryChangedGlobal+=OnInventoryChanged;
            Stage.onServerStageBegin+=OnServerStageBegin;
            On.RoR2.ExpansionManagement.ExpansionCatalog.SetExpansions+=
                ExpansionCatalog_SetExpansions;
        }

        internal static void Uninstall() {
            if(!installed)return;
            installed=false;
            RoR2Application.onLoad-=OnRoR2Loaded;
            NetworkUser.onNetworkUserLoadedSceneServer-=OnNetworkUserLoadedSceneServer;
            Inventory.onInventoryChangedGlobal-=OnInventoryChanged;
            Stage.onServerStageBegin-=OnServerStageBegin;
            On.RoR2.ExpansionManagement.ExpansionCatalog.SetExpansions-=
                ExpansionCatalog_SetExpansions;
        }

        private static void RegisterLanguageTokens() {
            // Each token gets an English default entry and a zh-CN entry with the same meaning.
            LanguageAPI.Add("RESONATORS_CONCORD_PAIR",
                "<style=cWorldEvent>Two relics resonate in your hands. " +
                "Their echoes point toward the summit above the storm.</style>");
            LanguageAPI.Add("RESONATORS_CONCORD_PAIR",
                "<style=cWorldEvent>两件遗物在你手中共鸣。" +
                "它们的回响，指向风暴之上的高峰。</style>", "zh-CN");
            LanguageAPI.Add("RESONATORS_CONCORD_FUSED",
                "<style=cWorldEvent>At Prime Meridian, two echoes become one. " +
                "A will long divided awaits its reunion.</style>");
            LanguageAPI.Add("RESONATORS_CONCORD_FUSED",
                "<style=cWorldEvent>在本初子午线，两道回响归于一心。" +
                "分离已久的意志，正等待重逢。</style>", "zh-CN");
            LanguageAPI.Add(ExpansionNameToken, "Resonators of the Soul");
            LanguageAPI.Add(ExpansionDescriptionToken,
                "Adds Resonators of the Soul mod content to the game.");
            LanguageAPI.Add(ExpansionNameToken, "魂灵回响者", "zh-CN");
            LanguageAPI.Add(ExpansionDescriptionToken,
                "为游戏添加《魂灵回响者》模组内容。", "zh-CN");
            LanguageAPI.Add(ItemNameToken, "Concord Seed");
            LanguageAPI.Add(ItemPickupToken,
                "<style=cIsHealth>Its concordance weighs heavily upon you...</style>");
            LanguageAPI.Add(ItemDescriptionToken,
                "<style=cIsHealth>Its concordance weighs heavily upon you...</style>");
            LanguageAPI.Add(ItemLoreToken,
                "<style=cIsHealth>Its concordance weighs heavily upon you...</style>");
            LanguageAPI.Add(ItemNameToken, "调谐种子", "zh-CN");
            LanguageAPI.Add(ItemPickupToken,
                "<style=cIsHealth>它的归一感使你压力重重……</style>", "zh-CN");
            LanguageAPI.Add(ItemDescriptionToken,
                "<style=cIsHealth>它的归一感使你压力重重……</style>", "zh-CN");
            LanguageAPI.Add(ItemLoreToken,
                "<style=cIsHealth>它的归一感使你压力重重……</style>", "zh-CN");
        }

        private static void SetDeprecatedTier(ItemDef itemDef, ItemTier tier) {
            // Writes the non-public deprecatedTier field through reflection and throws
            // MissingFieldException if the field is absent, so the item never registers with a
            // wrong tier.
            System.Reflection.FieldInfo field = typeof(ItemDef).GetField(
                "deprecatedTier", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            (field ?? throw new MissingFieldException(
                typeof(ItemDef).FullName, "deprecatedTier")).SetValue(itemDef, tier);
        }

        private static T LoadAddressable<T>(string address) where T : UnityEngine.Object {
            // Blocks the calling thread until the asset loads and throws rather than returning
            // null.
            AsyncOperationHandle<T> handle =
                UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(address);
            T asset = handle.WaitForCompletion();
            if(!asset)throw new InvalidOperationException(
                "Addressable asset was not found: " + address);
            return asset;
        }

        private static void ExpansionCatalog_SetExpansions(
            On.RoR2.ExpansionManagement.ExpansionCatalog.orig_SetExpansions orig,
            ExpansionDef[] expansionDefs) {
            // Moves this expansion to the end of the array without changing the order of the
            // others. For example, [A, Resonators, B] becomes [A, B, Resonators]. An array that
            // lacks it, or already ends with it, is passed through unchanged.
            int index = Array.IndexOf(expansionDefs, ExpansionDef);
            if(index < 0 || index == expansionDefs.Length - 1) {
                orig(expansionDefs);
                return;
            }
            ExpansionDef[] reordered = new ExpansionDef[expansionDefs.Length];
            int destination = 0;
            for(int source = 0; source < expansionDefs.Length; source++) {
                if(source != index)reordered[destination++] = expansionDefs[source];
            }
            reordered[destination] = ExpansionDef;
            orig(reordered);
        }

        private static void OnRoR2Loaded() {
            // Unsubscribes itself, so the catalog summary is logged once per load.
            RoR2Application.onLoad-=OnRoR2Loaded;
            PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(ItemDef.itemIndex);
            int expansionPosition = -1;
            for(int index = 0; index < ExpansionCatalog.expansionDefs.Length; index++) {
                if(ExpansionCatalog.expansionDefs[index] == ExpansionDef) {
                    expansionPosition = index;
                    break;
                }
            }
            log.LogInfo($"Concord Seed catalog ready: itemIndex={ItemDef.itemIndex}, " +
                $"pickupIndex={pickupIndex}, " +
                $"tier={ItemDef.tier}, expansionPosition={expansionPosition + 1}/" +
                $"{ExpansionCatalog.expansionDefs.Length}.");
        }

        private static GameObject CreatePickupModel() {
            GameObject source = LoadAddressable<GameObject>(HalcyonSeedPickupAddress);
            // Clones the Golden Heart pickup model and attaches a tilted Beads model at 72% of its
            // size, so the seed shows both relics.
            GameObject model = PrefabAPI.InstantiateClone(source, "PickupConcordSeed", false);
            GameObject beads = UnityEngine.Object.Instantiate(
                LoadAddressable<GameObject>(BeadsPickupAddress),
                model.transform, false);
            beads.name = "BeadsOfFealty_Fused";
            beads.transform.localPosition = new Vector3(0f, 0.12f, -0.08f);
            beads.transform.localRotation = Quaternion.Euler(18f, 72f, -22f);
            beads.transform.localScale *= 0.72f;
            return model;
        }

        private static void OnServerStageBegin(Stage stage) {
            // Applies the per-user handling to every connected user as each stage begins,
            // alongside each user's own scene-load event. The per-account flag in GrantSharedSeed
            // keeps this double pass from granting twice.
            if(!stage || !CanManageRoute())return;
            foreach(NetworkUser user in NetworkUser.readOnlyInstancesList)
                OnNetworkUserLoadedSceneServer(user);
        }

        private static void OnNetworkUserLoadedSceneServer(NetworkUser user) {
            if(!CanManageRoute())return;
            // Once the fused flag is set, every user who loads a scene gets a seed, including
            // players who join later.
            if(Run.instance.GetEventFlag("RESONATORS_CONCORD_FUSED")) {
                GrantSharedSeed(user);
                return;
            }
            // Do not consume a lone Golden Heart outside the Meridian route.
            if(IsCurrentSceneMeridian())TryConvertForUser(user);
        }

        private static bool CanManageRoute() =>
            NetworkServer.active && !Pantheon.PantheonModule.IsActive &&
            !DuelPantheon.DuelModule.IsActive && IsEnabledForCurrentRun();

        private static void OnInventoryChanged(Inventory inventory) {
            // Acts only on the server with the route enabled, and only for an inventory that holds
            // at least one permanent stack of both relics.
            if(!NetworkServer.active || Pantheon.PantheonModule.IsActive ||
                DuelPantheon.DuelModule.IsActive || !IsEnabledForCurrentRun() || !inventory ||
                inventory.GetItemCountPermanent(RoR2Content.Items.TitanGoldDuringTP) <= 0 ||
                inventory.GetItemCountPermanent(RoR2Content.Items.LunarTrinket) <= 0)return;
            foreach(NetworkUser user in NetworkUser.readOnlyInstancesList) {
                // The message fires only when the inventory belongs to a participating player's
                // master; other holders are ignored.
                if(user && user.isParticipating && user.master &&
                    user.master.inventory == inventory) {
                    // Consume the relics only when a full Meridian route begins.
                    AnnounceOnce("RESONATORS_CONCORD_PAIR");
                    return;
                }
            }
        }

        private static void AnnounceOnce(string token) {
            // Each token is broadcast at most once per run, because its event flag is checked and
            // then set before sending.
            Run run = Run.instance;
            if(!run || run.GetEventFlag(token))return;
            run.SetEventFlag(token);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token });
        }

        private static void TryConvertForUser(NetworkUser user) {
            CharacterMaster master = user ? user.master : null;
            Inventory inventory = master ? master.inventory : null;
            // Does nothing unless this participating user has a master with an inventory holding
            // both relics.
            if(!user || !user.isParticipating || !master || !inventory)return;
            int golden = inventory.GetItemCountPermanent(
                RoR2Content.Items.TitanGoldDuringTP);
            int beads = inventory.GetItemCountPermanent(RoR2Content.Items.LunarTrinket);
            if(golden <= 0 || beads <= 0)return;
            AnnounceOnce("RESONATORS_CONCORD_PAIR");
            // ResetItemPermanent clears every permanent stack of each relic, not just one; the
            // counts read above are kept for the log.
            inventory.ResetItemPermanent(RoR2Content.Items.TitanGoldDuringTP);
            inventory.ResetItemPermanent(RoR2Content.Items.LunarTrinket);
            AnnounceOnce("RESONATORS_CONCORD_FUSED");
            // A single conversion shares the seed with every participant, not just the player who
            // held the relics.
            foreach(NetworkUser participant in NetworkUser.readOnlyInstancesList)
                GrantSharedSeed(participant);
            log.LogInfo($"Concord route primed for {user.userName}: consumed {golden} " +
                $"Halcyon Seed(s) and {beads} Beads of Fealty stack(s).");
        }

        // An account-bound Run flag makes rejoin/reconnect idempotent.
        private static void GrantSharedSeed(NetworkUser user) {
            Run run = Run.instance;
            if(!run || !user || !user.isParticipating || !user.master ||
                !user.master.inventory)return;
            NetworkUserId userId = user.id;
            // Uses the platform account identity when it is valid, so a rejoining player maps to
            // the same flag. Otherwise it falls back to the network object id.
            string accountKey = userId.HasValidValue()
                ? $"{userId.value}/{userId.strValue}/{userId.subId}"
                : $"network/{user.netId}";
            string flag = $"RESONATORS_CONCORD_GRANTED/{accountKey}";
            if(run.GetEventFlag(flag))return;
            // The flag is set before the inventory check, so a user who already holds a seed is
            // also marked and is not considered again this run.
            run.SetEventFlag(flag);
            Inventory inventory = user.master.inventory;
            if(inventory.GetItemCountPermanent(ItemDef) > 0) return;
            inventory.GiveItemPermanent(ItemDef, 1);
            PickupIndex pickup = PickupCatalog.FindPickupIndex(ItemDef.itemIndex);
            // The pickup notice is sent only when the seed has a pickup index; the item is granted
            // either way.
            if(pickup != PickupIndex.none)
                GenericPickupController.SendPickupMessage(user.master,
                    new UniquePickup(pickup));
            log.LogInfo("Concord Seed shared with " + user.userName + ".");
        }

        internal static bool IsEnabledForCurrentRun() {
            Run run = Run.instance;
            // Returns false with no active run or before Register has created the expansion.
            return run && ExpansionDef && run.IsExpansionEnabled(ExpansionDef);
        }

        private static bool IsCurrentSceneMeridian() =>
            string.Equals(SceneCatalog.mostRecentSceneDef?.baseSceneName,
                MeridianSceneName, StringComparison.OrdinalIgnoreCase);

        private static bool AnyParticipatingPlayerHasConcordSeed() {
            foreach(NetworkUser user in NetworkUser.readOnlyInstancesList) {
            CharacterMaster master = user ? user.master : null;
            // Skips users who are not participating or who lack a master or an inventory.
            if(!user || !user.isParticipating || !master || !master.inventory)continue;
            if(master.inventory.GetItemCountPermanent(ItemDef) > 0)return true;
            }
            return false;
        }
    }
}
