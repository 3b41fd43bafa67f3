/*
 * Runs the Pioneering artifact. It registers the unlock achievement's text in English and
 * Simplified Chinese, sets its icon once achievements load, and sets this run's cleared flag when
 * the route "ResonatorsTwoWillsOne" completes on the server. At run start, when the artifact and
 * ConcordSeedModule are enabled, the server gives each participating player one item from their
 * synced offering, or else a roll on the run's rebirth drop table. Offerings are kept per profile
 * in a store under the config path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HurricaneDifficulty {
    static class PioneeringArtifactModule {
        internal static ManualLogSource Log = null;
        const string ClearedFlag = "Resonators.Pioneering.NewSonCleared";
        static readonly PioneeringItemStore Store = new PioneeringItemStore(Path.Combine(Paths.ConfigPath, "com.pritanor.cataclysmresonator", "Pioneering"));
        /// <summary>
        /// Makes Install run once until Uninstall. SetAchievementIcon also checks it, because
        /// Uninstall does not cancel the CallWhenAvailable callback.
        /// </summary>
        static bool installed;

        internal static void Install(ManualLogSource logger) {
            if (installed) return;
            installed = true;
            Log = logger;
            string key = "ACHIEVEMENT_" + "ResonatorsObtainArtifactPioneering".ToUpperInvariant();
            LanguageAPI.Add(key + "_NAME", "Artifact of Pioneering");
            LanguageAPI.Add(key + "_NAME", "开拓神器", "zh-CN");
            LanguageAPI.Add(key + "_DESCRIPTION", "Make an offering after defeating the New Son in a standard run.");
            LanguageAPI.Add(key + "_DESCRIPTION", "在常规冒险中击败崭新子嗣，并成功献祭一件物品。", "zh-CN");
            AchievementManager.availability.CallWhenAvailable(SetAchievementIcon);
            HiddenRouteAchievementModule.RouteCompleted += OnRouteCompleted;
            Run.onRunStartGlobal += OnRunStart;
            PioneeringArtifactNetwork.Install();
            PioneeringShrineHooks.Install();
            PioneeringArtifactUI.Install();
        }

        internal static void Uninstall() {
            installed = false;
            HiddenRouteAchievementModule.RouteCompleted -= OnRouteCompleted;
            Run.onRunStartGlobal -= OnRunStart;
            PioneeringShrineHooks.Uninstall();
            PioneeringArtifactUI.Uninstall();
            PioneeringArtifactNetwork.Uninstall();
        }

        static void SetAchievementIcon() {
            if (!installed) return;
            AchievementManager.GetAchievementDef("ResonatorsObtainArtifactPioneering")?.SetAchievedIcon(ArtifactRegistry.Pioneering.smallIconSelectedSprite);
        }

        static void OnRouteCompleted(string identifier) {
            if (identifier != "ResonatorsTwoWillsOne" || !NetworkServer.active || !Run.instance) return;
            Run.instance.SetEventFlag(ClearedFlag);
        }

        /// <summary>
        /// True only on the server, in a run while PantheonModule is inactive and ConcordSeedModule
        /// is enabled, on the meridian stage, after this run's cleared flag was set, and with a
        /// trigger carrying a RegularNewSonEncounterController.
        /// </summary>
        internal static bool IsPioneeringShrine => NetworkServer.active && Run.instance
            && !Pantheon.PantheonModule.IsActive && ConcordSeedModule.IsEnabledForCurrentRun()
            && SceneCatalog.mostRecentSceneDef?.baseSceneName == "meridian"
            && Run.instance.GetEventFlag(ClearedFlag)
            && MeridianEventTriggerInteraction.instance
            && MeridianEventTriggerInteraction.instance.GetComponent<Pantheon.RegularNewSonEncounterController>();

        internal static string Load(LocalUser user) {
            // Read failures are logged and yield an empty string instead of throwing.
            try { return Store.Load(user.userProfile.fileName); }
            catch (Exception exception) { Log.LogError("Could not read the Pioneering offering: " + exception.Message); return string.Empty; }
        }

        internal static void Save(LocalUser user, string pickup) {
            // A failed save is logged in full and reported in chat, in Chinese when that is the
            // current language.
            try { Store.Save(user.userProfile.fileName, pickup); Log.LogInfo("Pioneering offering saved: " + pickup + "."); }
            catch (Exception exception) { Log.LogError($"Could not save the Pioneering offering: {exception}"); Chat.AddMessage("<color=#FF7070>" + (Language.currentLanguageName == "zh-CN" ? "开拓神器献祭记录保存失败，请检查日志。" : "Pioneering offering could not be saved. Please check the log.") + "</color>"); }
        }

        static bool CanGive => installed && NetworkServer.active && ArtifactRegistry.IsEnabled(ArtifactRegistry.Pioneering) && ConcordSeedModule.IsEnabledForCurrentRun();

        static void OnRunStart(Run run) {
            if (CanGive) run.StartCoroutine(GiveStartingItems(run));
        }

        static IEnumerator GiveStartingItems(Run run) {
            // Players are snapshotted once, so anyone who joins later is not handled. The loop
            // ends when all are handled, when the run is replaced or destroyed, or when CanGive
            // turns false, waiting one frame between passes.
            var pending = new List<PlayerCharacterMasterController>(PlayerCharacterMasterController.instances);
            // Uses real time. Example: if the run starts at 100 s, offerings are awaited until 110
            // s, and then the fallback is used.
            float deadline = Time.realtimeSinceStartup + 10f;
            while (run && Run.instance == run && CanGive && pending.Count > 0) {
                // Iterates backwards so RemoveAt does not shift entries not yet visited.
                for (int index = pending.Count - 1; index >= 0; index--) {
                    PlayerCharacterMasterController controller = pending[index];
                    if (!controller || !controller.networkUser || !controller.networkUser.isParticipating) { pending.RemoveAt(index); continue; }
                    // A player without a master or inventory stays pending, with no deadline.
                    if (!controller.master || !controller.master.inventory) continue;
                    bool hasOffering = PioneeringArtifactNetwork.TryGetOffering(controller.networkUser, out string pickup);
                    if (!hasOffering && Time.realtimeSinceStartup < deadline) continue;
                    if (!hasOffering) Log.LogWarning("Pioneering offering sync timed out; using the vanilla random starting item.");
                    // An offering that does not resolve to an item falls back to a rebirth drop
                    // table roll, seeded from the run's treasure RNG. If that gives no item
                    // either, the player is dropped without one.
                    ItemIndex itemIndex = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(pickup))?.itemIndex ?? ItemIndex.None;
                    if (itemIndex == ItemIndex.None && run.rebirthDropTable) itemIndex = PickupCatalog.GetPickupDef(run.rebirthDropTable.GeneratePickup(new Xoroshiro128Plus(run.treasureRng.nextUlong)).pickupIndex)?.itemIndex ?? ItemIndex.None;
                    if (itemIndex != ItemIndex.None) {
                        controller.master.inventory.GiveItemPermanent(itemIndex, 1);
                        Log.LogInfo($"Pioneering starting item granted: {ItemCatalog.GetItemDef(itemIndex)?.name}; stored offering retained.");
                    }
                    pending.RemoveAt(index);
                }
                if (pending.Count > 0) yield return null;
            }
        }
    }
}
