/*
 * Implements three artifact effects with MonoMod hooks and game events. Under Mirror, the server
 * tops up a monster master's permanent items to the players' combined counts when that master
 * first spawns a body. A set of handled masters blocks repeats; it drops masters as they are
 * destroyed and is emptied when the run ends. Under Infinite, difficulty recalculation in both run
 * types sees a level cap of at least InfiniteAmbientLevelCap. Under Warp, beating the teleporter's
 * boss group fully charges its holdout zone.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty {
    internal static class MonsterEventArtifactHooks {
        const int InfiniteAmbientLevelCap = 0x00FFFFFF;
        /// <summary>
        /// Masters already topped up; Add returning false stops a master whose body spawns again
        /// from being given items twice.
        /// </summary>
        static readonly HashSet<CharacterMaster> MirroredMasters = new HashSet<CharacterMaster>();
        /// <summary>
        /// Null if the game lacks the field; Install then logs an error and the standard-run hook
        /// just calls the original.
        /// </summary>
        static readonly FieldInfo AmbientLevelCapField = typeof(Run).GetField("ambientLevelCap", BindingFlags.NonPublic | BindingFlags.Static);
        static ManualLogSource log;

        internal static void Install(ManualLogSource logger) {
            log = logger;
            On.RoR2.CharacterMaster.SpawnBody_SpawnBodyArgs += CharacterMaster_SpawnBody;
            On.RoR2.CharacterMaster.OnDestroy += CharacterMaster_OnDestroy;
            On.RoR2.Run.RecalculateDifficultyCoefficent += Run_RecalculateDifficultyCoefficent;
            IL.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal += TowerLevelCap;
            BossGroup.onBossGroupDefeatedServer += BossGroup_onBossGroupDefeatedServer;
            Run.onRunDestroyGlobal += Run_onRunDestroyGlobal;
            if (AmbientLevelCapField == null) log.LogError("Infinity: Run.ambientLevelCap was not found.");
        }

        internal static void Uninstall() {
            On.RoR2.CharacterMaster.SpawnBody_SpawnBodyArgs -= CharacterMaster_SpawnBody;
            On.RoR2.CharacterMaster.OnDestroy -= CharacterMaster_OnDestroy;
            On.RoR2.Run.RecalculateDifficultyCoefficent -= Run_RecalculateDifficultyCoefficent;
            IL.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal -= TowerLevelCap;
            BossGroup.onBossGroupDefeatedServer -= BossGroup_onBossGroupDefeatedServer;
            Run.onRunDestroyGlobal -= Run_onRunDestroyGlobal;
            MirroredMasters.Clear();
        }

        static CharacterBody CharacterMaster_SpawnBody(On.RoR2.CharacterMaster.orig_SpawnBody_SpawnBodyArgs orig, CharacterMaster self, CharacterMaster.SpawnBodyArgs args) {
            // Add is tested last, so a master is recorded only once every other condition holds,
            // and its inventory changes before the original spawns the body.
            if (NetworkServer.active
                && ArtifactRegistry.IsEnabled(ArtifactRegistry.Mirror)
                && self.teamIndex == TeamIndex.Monster
                && self.inventory != null
                && MirroredMasters.Add(self)) {
                ApplyPlayerItemSnapshot(self.inventory);
            }

            return orig(self, args);
        }

        static void CharacterMaster_OnDestroy(On.RoR2.CharacterMaster.orig_OnDestroy orig, CharacterMaster self) {
            MirroredMasters.Remove(self);
            orig(self);
        }

        /// <summary>
        /// Gives the monster only the shortfall per mirrorable item, so items it already holds
        /// count toward the target. Example: players hold 3 and 2, the monster holds 1, so it gets
        /// 4; if it holds 6, the deficit clamps to 0.
        /// </summary>
        static void ApplyPlayerItemSnapshot(Inventory monsterInventory) {
            int itemCount = ItemCatalog.itemCount;
            for (int itemIndex = 0; itemIndex < itemCount; itemIndex++) {
                ItemIndex item = (ItemIndex)itemIndex;
                ItemDef definition = ItemCatalog.GetItemDef(item);
                if (definition == null || !CanMirror(definition)) continue;

                long playerCount = 0;
                foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances) {
                    if (!controller || !controller.isConnected) continue;
                    Inventory inventory = controller.master?.inventory;
                    if (inventory == null) continue;

                    playerCount += System.Math.Max(0, inventory.GetItemCountPermanent(item));
                    // Negative counts add nothing and the sum stops at int.MaxValue, so the cast
                    // to int below cannot overflow.
                    if (playerCount >= int.MaxValue) {
                        playerCount = int.MaxValue;
                        break;
                    }
                }

                int monsterCount = monsterInventory.GetItemCountPermanent(item);
                int deficit = (int)System.Math.Max(0L, playerCount - monsterCount);
                if (deficit > 0) monsterInventory.GiveItemPermanent(item, deficit);
            }
        }

        static bool CanMirror(ItemDef itemDef) => itemDef.canRemove
            && itemDef.DoesNotContainTag(ItemTag.Scrap)
            && itemDef.DoesNotContainTag(ItemTag.OnKillEffect)
            && itemDef.DoesNotContainTag(ItemTag.PriorityScrap);

        /// <summary>
        /// Gives InfinityLevelIL.Tower an emitter that raises a float on the stack to at least
        /// InfiniteAmbientLevelCap; the artifact is checked on each call, so turning Infinite off
        /// restores the native value without repatching.
        /// </summary>
        static void TowerLevelCap(ILContext il) => InfinityLevelIL.Tower(il,
            delegate(ILCursor cursor) { cursor.EmitDelegate<System.Func<float, float>>(
                native => ArtifactRegistry.IsEnabled(ArtifactRegistry.Infinite) ? System.Math.Max(native, InfiniteAmbientLevelCap) : native); });

        static void Run_RecalculateDifficultyCoefficent(On.RoR2.Run.orig_RecalculateDifficultyCoefficent orig, Run self) {
            if (AmbientLevelCapField == null || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Infinite)) { orig(self); return; }
            // The cap is raised only while the original runs and is restored in finally, even when
            // it throws, so other readers of the field see the normal value. A stored value that
            // is not an int is replaced by 99 afterwards.
            int original = AmbientLevelCapField.GetValue(null) as int? ?? 99;
            AmbientLevelCapField.SetValue(null, System.Math.Max(original, InfiniteAmbientLevelCap));
            try { orig(self); }
            finally { AmbientLevelCapField.SetValue(null, original); }
        }

        static void BossGroup_onBossGroupDefeatedServer(BossGroup defeatedBossGroup) {
            if (!NetworkServer.active || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Warp)) return;
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            // Other boss groups, or a teleporter that is not charging, leave the zone alone.
            if (teleporter != null && teleporter.isCharging && teleporter.bossGroup == defeatedBossGroup && teleporter.holdoutZoneController != null)
                teleporter.holdoutZoneController.FullyChargeHoldoutZone();
        }

        static void Run_onRunDestroyGlobal(Run run) => MirroredMasters.Clear();
    }
}
