/*
 * Defines a base covenant item and a "noticed" variant, and on the server converts every permanent
 * base copy into the variant whenever an inventory changes on a moon scene. It also sweeps all
 * character masters when a moon stage begins. Multiplier turns item ownership and scene into a
 * damage scale. Install must run first, since Item and NoticedItem stay null until it does.
 * Uninstall detaches the same handlers.
 */
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty
{
    internal static partial class UnboundedCovenantModule
    {
        /// <summary>
        /// Blocks re-entry into InventoryChanged in case the removal or grant inside it raises the
        /// inventory-changed event again.
        /// </summary>
        private static bool transforming;
        internal static ItemDef Item { get; private set; }
        internal static ItemDef NoticedItem { get; private set; }

        internal static void Install()
        {
            Item = Create("UnboundedCovenant", false);
            NoticedItem = Create("UnboundedCovenantNoticed", true);
            Inventory.onInventoryChangedGlobal += InventoryChanged;
            Stage.onServerStageBegin += StageStarted;
            FinalRouteDamage.Install(); RoR2.RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            Inventory.onInventoryChangedGlobal -= InventoryChanged;
            Stage.onServerStageBegin -= StageStarted; FinalRouteDamage.Uninstall(); RoR2.RoR2Application.onLoad -= Audit;
        }

        private static void Add(string token, string en, string zh)
        {
            R2API.LanguageAPI.Add(token, en);
            R2API.LanguageAPI.Add(token, zh, "zh-CN");
        }

        internal static bool Has(Inventory inventory)
        {
            // Either the base item or the noticed variant counts, so a converted holder still
            // qualifies.
            return inventory && (inventory.GetItemCountEffective(Item) > 0
                || inventory.GetItemCountEffective(NoticedItem) > 0);
        }

        internal static bool AnyPlayerHas()
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                // Skips users who are not participating or have no master, so spectators never
                // count as holders.
                if (user && user.isParticipating && user.master
                    && Has(user.master.inventory)) return true;
            }
            return false;
        }

        internal static bool IsMoon()
        {
            var scene = SceneCatalog.GetSceneDefForCurrentScene();
            return scene && (scene.baseSceneName == "moon2"
                || scene.baseSceneName == "moon");
        }
        private static void StageStarted(Stage stage)
        {
            // Items gained before the moon loaded raised no change event there, so each master is
            // re-checked once on arrival.
            if (!IsMoon()) return;
            foreach (var master in CharacterMaster.readOnlyInstancesList)
            {
                if (master) InventoryChanged(master.inventory);
            }
        }

        private static void InventoryChanged(Inventory inventory)
        {
            if (!UnityEngine.Networking.NetworkServer.active || transforming
                || !inventory || !IsMoon()) return;
            // Converts the whole permanent stack at once: 3 base copies become 3 noticed copies.
            int count = inventory.GetItemCountPermanent(Item);
            if (count <= 0) return;
            // Set before editing and cleared in finally, so an exception cannot leave later
            // conversions suppressed.
            transforming = true;
            try
            {
                inventory.RemoveItemPermanent(Item.itemIndex, count);
                inventory.GiveItemPermanent(NoticedItem, count);
                var master = inventory.GetComponent<CharacterMaster>();
                if (master) CharacterMasterNotificationQueue
                    .SendTransformNotification(master, Item.itemIndex,
                        NoticedItem.itemIndex,
                        CharacterMasterNotificationQueue.TransformationType.Default);
            }
            finally { transforming = false; }
        }

        internal static float Multiplier(CharacterBody body) => Multiplier(body,
            body ? body.inventory : null);
        internal static float Multiplier(CharacterBody body, Inventory inventory)
        {
            if (!body || !Has(inventory)) return 1f;
            if (FinalRouteDamage.IsExemptBody(body)) return 1f;
            // A holder off the moon with no noticed copy gets 0.6. On the moon, or holding any
            // noticed copy, the holder gets 0.25.
            return !IsMoon() && inventory.GetItemCountEffective(NoticedItem) <= 0
                ? 0.6f : .25f;
        }
        private static void Audit()
        {
            // Runs once at application load and logs whether both items got catalog indices and
            // pass the brother steal filter.
            var summary = $"registered={Item.itemIndex != ItemIndex.None && NoticedItem.itemIndex != ItemIndex.None}, ";
            summary += $"stealable={RoR2.ItemStealController.BrotherItemFilter(Item.itemIndex) && RoR2.ItemStealController.BrotherItemFilter(NoticedItem.itemIndex)}, ";
            summary += $"combinedDamage={new RouteDamagePenalty(.6f,true).Multiplier}/{new RouteDamagePenalty(.25f, true).Multiplier}.";
            Pantheon.PantheonModule.Log.LogInfo("Covenant audit: " + summary);
        }
    }
}
