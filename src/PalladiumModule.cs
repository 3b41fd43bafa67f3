/*
 * Registers Palladium as an active item, a depleted item and a stacking guard buff, with English
 * and Chinese strings. Guard counts live in a PalladiumState component that is attached lazily to
 * inventories holding either item. Inventory changes and body starts reconcile that state, and
 * each server stage start resets every live state. PalladiumHooks and PalladiumNotifications are
 * installed here and removed in Uninstall together with the event handlers. A load-time audit logs
 * the tiers and the expansion gate.
 */
using R2API;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using static RoR2.RoR2Content;

namespace HurricaneDifficulty
{
    internal static partial class PalladiumModule
    {
        static BepInEx.Logging.ManualLogSource log;
        internal static ItemDef Item { get; private set; }
        internal static ItemDef Consumed { get; private set; }
        internal static BuffDef GuardBuff { get; private set; }

        internal static void Register(BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            // The same Create call builds both variants, and the depleted one is chosen by the
            // flag.
            Item = Create(false);
            Consumed = Create(true);
            GuardBuff = ScriptableObject.CreateInstance<BuffDef>();
            GuardBuff.name = "ResonatorsPalladiumGuard"; GuardBuff.canStack = true; GuardBuff.iconSprite = Item.pickupIconSprite;
            GuardBuff.buffColor = new Color(.9f, .85f, .55f);
            // A failed buff registration throws before the strings, hooks and events are added.
            if (!ContentAddition.AddBuffDef(GuardBuff)) throw new InvalidOperationException("Palladium buff registration failed.");
            Add("NAME", "Palladium", "帕拉狄昂");
            Add("SPENT_NAME", "Palladium (Depleted)", "帕拉狄昂（耗尽）");
            Add("PICKUP", "Protect non-legendary items from consumption and destruction. Cannot prevent void corruption. Recharges each stage.", "守护非红色物品，阻止其被消耗或破坏。无法阻止虚空转化。每个场景恢复。");
            Add("DESCRIPTION", "Gain <style=cIsUtility>5</style> <style=cStack>(+3 per stack)</style> guards each stage. When a <style=cIsUtility>non-legendary item</style> would be consumed or destroyed, spend <style=cIsUtility>1 guard per item</style> to preserve it. Also blocks Egocentrism. Cannot prevent void corruption or Regenerating Scrap consumption. Excludes legendary and void legendary items, equipment, and voluntary sacrifices. All stacks become depleted when guards run out and recover next stage.", "每个场景获得 <style=cIsUtility>5</style><style=cStack>（每层 +3）</style>次守护。当<style=cIsUtility>非红色物品</style>即将被消耗或破坏时，每保住一件消耗 <style=cIsUtility>1 次守护</style>，使其保持原状。可阻止自我中心吞噬；无法阻止虚空转化或再生型碎片消耗。不保护红装、虚空红装、主动装备及主动献祭。守护耗尽时所有层数一同变为耗尽状态，下个场景恢复。");
            Add("SPENT_PICKUP", "Protection depleted. Restores at the next stage.", "守护已耗尽，下个场景恢复。");
            Add("LORE", "It need not win the war. It must only keep one promise.", "它不必赢得战争。它只须守住一个承诺。");
            Add("GUARD_TITLE", "Palladium intervened", "帕拉狄昂生效");
            Add("GUARD_TEXT", "Protected {0} ×{1}. Guards remaining: {2}.", "守护了 {0} ×{1}。剩余守护：{2} 次。");
            PalladiumHooks.Install();
            PalladiumNotifications.Install();
            Inventory.onInventoryChangedGlobal += InventoryChanged;
            CharacterBody.onBodyStartGlobal += BodyStarted;
            Stage.onServerStageBegin += StageStarted;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            PalladiumHooks.Uninstall();
            PalladiumNotifications.Uninstall();
            Inventory.onInventoryChangedGlobal -= InventoryChanged;
            CharacterBody.onBodyStartGlobal -= BodyStarted;
            Stage.onServerStageBegin -= StageStarted;
            RoR2Application.onLoad -= Audit;
        }

        internal static PalladiumState State(Inventory inventory)
        {
            var state = inventory.GetComponent<PalladiumState>();
            // A component is added only when the inventory holds at least one active or depleted
            // Palladium. Otherwise the result is null, so callers must check it.
            if (!state && inventory.GetItemCountEffective(Item) + inventory.GetItemCountEffective(Consumed) > 0) state = inventory.gameObject.AddComponent<PalladiumState>();
            return state;
        }

        /// <summary>
        /// Reconciles only on the server and only while a run exists.
        /// </summary>
        static void InventoryChanged(Inventory inventory) { if (NetworkServer.active && Run.instance) State(inventory)?.Reconcile(); }
        static void BodyStarted(CharacterBody body) { if (NetworkServer.active && body.inventory) State(body.inventory)?.Reconcile(); }
        static void StageStarted(Stage stage)
        {
            // Iterates over a snapshot array and skips destroyed components that are still listed.
            foreach (var state in PalladiumState.Instances.ToArray()) if (state) state.ResetScene();
        }

        static void Add(string suffix, string en, string zh)
        {
            LanguageAPI.Add("RESONATORS_PALLADIUM_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_PALLADIUM_" + suffix, zh, "zh-CN");
        }

        static void Audit()
        {
            // Only writes a log line. Nothing here fails the load.
            log.LogInfo($"Palladium audit: activeTier={Item.tier}, depletedTier={Consumed.tier}, consumed={Consumed.isConsumed}, capacity=5+3/stack, expansionGate={Item.requiredExpansion == ConcordSeedModule.ExpansionDef && Consumed.requiredExpansion == ConcordSeedModule.ExpansionDef}.");
        }
    }
}
