/*
 * Adds a Tier 2 item and keeps a behavior component on each character body in step with how many
 * of the item it holds. Register creates the item and its English and zh-CN text, then hooks body
 * start and inventory change so UpdateBody runs for every body on the server. The count is forced
 * to zero when the run does not have the module enabled or the body has no inventory. Uninstall
 * removes the hooks and strips the component from every live body. Audit logs the registered state
 * once the game has loaded.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class SongOfTheStarsModule
    {
        internal static ItemDef Item { get; private set; }

        private static void UpdateBody(CharacterBody body)
        {
            // Only the server drives the behavior, so clients never add or change the component
            // here.
            if (!NetworkServer.active || !body) return;
            // A zero count is passed on rather than skipped, which lets AddItemBehavior take the
            // component off when the item is lost or the run does not qualify.
            int count = body.inventory && ConcordSeedModule.IsEnabledForCurrentRun() ? body.inventory.GetItemCountEffective(Item) : 0;
            body.AddItemBehavior<SongOfTheStarsBehavior>(count);
        }

        internal static void Register(ManualLogSource logger)
        {
            log = logger;
            // The template item is loaded synchronously and is used only as the source of the
            // pickup icon.
            var template = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion();
            Item = ScriptableObject.CreateInstance<ItemDef>();
            Item.name = "ResonatorsSongOfTheStars"; Item.nameToken = "RESONATORS_SONG_OF_THE_STARS_NAME";
            Item.pickupToken = "RESONATORS_SONG_OF_THE_STARS_PICKUP"; Item.descriptionToken = "RESONATORS_SONG_OF_THE_STARS_DESCRIPTION";
            Item.loreToken = "RESONATORS_SONG_OF_THE_STARS_LORE";
            // The tier is written into the private deprecatedTier field by reflection, and Audit
            // later reads it back through Item.tier.
            typeof(ItemDef).GetField("deprecatedTier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(Item, ItemTier.Tier2);
            // The pickup borrows the icon of the item whose material the model is built from.
            Item.pickupIconSprite = NativeAssets.Icon(template);
            Item.pickupModelPrefab = SongOfTheStarsModel.Create();
            Item.canRemove = true; Item.tags = new[] { ItemTag.Healing, ItemTag.Utility };
            // Failing registration throws before any localization or event hooks are set up, so a
            // half-registered item never receives bodies.
            if (!ResonatorsItemContent.Register(Item)) throw new InvalidOperationException("Song of the Stars registration failed.");
            Add("NAME", "Song of the Stars", "群星之歌");
            Add("PICKUP", "Periodically even out the health of you and your allies.", "周期性地平衡你与盟友的生命值。");
            Add("DESCRIPTION", "Every <style=cIsUtility>15s</style> <style=cStack>(-10% per stack)</style>, the health fractions of you and your allies are <style=cIsHealing>evened out</style>.", "每 <style=cIsUtility>15 秒</style><style=cStack>（每层 -10%）</style>，你与盟友的生命值比例<style=cIsHealing>趋于一致</style>。");
            Add("LORE", "Every star sings the same note, if you listen long enough.", "只要听得够久，每颗星都在唱同一个音。");
            // Inventory changes cover items picked up or lost, and body start covers bodies that
            // spawn already holding the item.
            CharacterBody.onBodyInventoryChangedGlobal += UpdateBody;
            CharacterBody.onBodyStartGlobal += UpdateBody;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            CharacterBody.onBodyInventoryChangedGlobal -= UpdateBody;
            CharacterBody.onBodyStartGlobal -= UpdateBody;
            RoR2Application.onLoad -= Audit;
            // Behaviors are disabled before Destroy because Destroy only takes effect at the end
            // of the frame, and disabling stops their updates right away.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                SongOfTheStarsBehavior behavior = body.GetComponent<SongOfTheStarsBehavior>();
                if (!behavior) continue;
                behavior.enabled = false;
                UnityEngine.Object.Destroy(behavior);
            }
        }

        private static void Add(string suffix, string en, string zh)
        {
            // Every token shares the RESONATORS_SONG_OF_THE_STARS_ prefix, so Add("NAME", ...)
            // fills the same nameToken that Register assigns.
            LanguageAPI.Add("RESONATORS_SONG_OF_THE_STARS_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_SONG_OF_THE_STARS_" + suffix, zh, "zh-CN");
        }

        private static void Audit()
        {
            // The log shows whether an item index was assigned, the tier read back, whether the
            // expansion requirement is the module's ExpansionDef, and whether an icon is present.
            log.LogInfo($"Song of the Stars audit: registered={Item.itemIndex != ItemIndex.None}, tier={Item.tier}, expansion={Item.requiredExpansion == ConcordSeedModule.ExpansionDef}, icon={(bool)Item.pickupIconSprite}.");
        }

        private static ManualLogSource log;
    }
}
