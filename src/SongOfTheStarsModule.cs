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
            // Item behaviour only runs on the server. Clients never add or update the component.
            if (!NetworkServer.active || !body) return;
            // When the expansion is off for this run, count is forced to 0, which removes the
            // behaviour rather than leaving a stale one.
            int count = body.inventory && ConcordSeedModule.IsEnabledForCurrentRun() ? body.inventory.GetItemCountEffective(Item) : 0;
            body.AddItemBehavior<SongOfTheStarsBehavior>(count);
        }

        internal static void Uninstall()
        {
            CharacterBody.onBodyInventoryChangedGlobal -= UpdateBody;
            CharacterBody.onBodyStartGlobal -= UpdateBody;
            RoR2Application.onLoad -= Audit;
            // Unsubscribing alone would leave live behaviours running. Disabling first stops them
            // before the deferred Destroy takes effect.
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
            LanguageAPI.Add("RESONATORS_SONG_OF_THE_STARS_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_SONG_OF_THE_STARS_" + suffix, zh, "zh-CN");
        }

        private static void Audit()
        {
            log.LogInfo($"Song of the Stars audit: registered={Item.itemIndex != ItemIndex.None}, tier={Item.tier}, expansion={Item.requiredExpansion == ConcordSeedModule.ExpansionDef}, icon={(bool)Item.pickupIconSprite}.");
        }

        private static ManualLogSource log;
    }
}
