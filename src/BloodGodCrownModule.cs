/*
 * Registers the Blood God Crown: the live and spent item definitions, the non-stacking Blood
 * Sacrifice buff, and the localized text. It also installs BloodGodCrownHooks. Per-inventory
 * BloodGodCrownState components are created lazily when needed. They are reconciled on every
 * server-side inventory change and reset at every stage start. While the buff is present, the stat
 * hook adds +100% attack speed and +100% movement speed.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static partial class BloodGodCrownModule
    {
        /// <summary>
        /// Activation threshold as a fraction of health.
        /// </summary>
        internal const float Threshold = .1f;
        private static ManualLogSource log;
        internal static ItemDef Item { get; private set; }
        internal static ItemDef Consumed { get; private set; }
        internal static BuffDef Sacrifice { get; private set; }

        internal static void Register(ManualLogSource logger)
        {
            log = logger;
            Item = Create(false);
            Consumed = Create(true);
            Sacrifice = ScriptableObject.CreateInstance<BuffDef>();
            Sacrifice.name = "ResonatorsBloodSacrifice";
            Sacrifice.canStack = false;
            Sacrifice.iconSprite = Item.pickupIconSprite;
            Sacrifice.buffColor = new Color(.8f, .08f, .15f);
            if (!ContentAddition.AddBuffDef(Sacrifice)) throw new InvalidOperationException("Blood Sacrifice registration failed.");
            Add("NAME", "Crown of the Blood God", "血神的王冠");
            Add("SPENT_NAME", "Crown of the Blood God (Depleted)", "血神的王冠（耗尽）");
            Add("PICKUP", "Below 10% health, briefly defy death and gain attack and movement speed. Recharges each stage.", "生命值降至 10% 以下时，短暂抗拒死亡并提高攻击速度和移动速度。每个场景恢复。");
            Add("DESCRIPTION", "Falling below <style=cIsHealth>10% health</style> triggers <style=cIsDamage>Blood Sacrifice</style> for <style=cIsUtility>15s</style> <style=cStack>(+10s per stack)</style>, before lethal damage can kill you. During Blood Sacrifice, health can fall below zero without dying. Gain <style=cIsDamage>100% attack speed</style> and <style=cIsUtility>100% movement speed</style>. Heal above zero before it ends, or <style=cDeath>die</style>. All stacks are consumed on activation. Recharges next stage; once per stage.\n<color=#FF4040>Technoblade Never Dies!</color>", "生命值降至 <style=cIsHealth>10% 以下</style>时，在致命判定前进入<style=cIsDamage>血祭</style>，持续 <style=cIsUtility>15 秒</style><style=cStack>（每层 +10 秒）</style>。期间生命值可降至 0 以下而不死亡，并获得 <style=cIsDamage>+100% 攻击速度</style>和<style=cIsUtility> +100% 移动速度</style>。可通过治疗恢复生命；结束时生命值仍不大于 0 则<style=cDeath>立即死亡</style>。触发时整叠消耗，每个场景仅一次，下个场景恢复。\n<color=#FF4040>Technoblade Never Dies!</color>");
            Add("SPENT_PICKUP", "Blood Sacrifice expended. Restores at the next stage.", "血祭已用尽，下个场景恢复。");
            Add("LORE", "\"Technoblade Never Dies\"", "“Technoblade Never Dies”");
            BloodGodCrownHooks.Install();
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            Inventory.onInventoryChangedGlobal += Changed;
            Stage.onServerStageBegin += StageStarted;
            RoR2Application.onLoad += Audit;
        }

        /// <summary>
        /// Protection means only that the body currently has the Sacrifice buff.
        /// </summary>
        internal static bool IsProtected(HealthComponent health) => health && health.body && Sacrifice && health.body.HasBuff(Sacrifice);
        internal static BloodGodCrownState State(Inventory inventory)
        {
            if (!inventory) return null;
            var state = inventory.GetComponent<BloodGodCrownState>();
            // A state component is added only when the inventory holds the live or spent crown.
            // Other inventories return null, and callers skip them.
            if (!state && (inventory.GetItemCountEffective(Item) + inventory.GetItemCountEffective(Consumed)) > 0) state = inventory.gameObject.AddComponent<BloodGodCrownState>();
            return state;
        }
        /// <summary>
        /// Reconciliation runs server-side and only during a run.
        /// </summary>
        private static void Changed(Inventory inventory) { if (NetworkServer.active && Run.instance) State(inventory)?.Reconcile(false); }
        /// <summary>
        /// This iterates a snapshot, so the loop is not disturbed if a reset changes the set of
        /// states.
        /// </summary>
        private static void StageStarted(Stage stage) { foreach (var state in BloodGodCrownState.Instances.ToArray()) if (state) state.ResetScene(); }
        /// <summary>
        /// Adding 1 to each multiplier is +100% attack and movement speed, and applies only while
        /// the buff is present.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) { if (!body.HasBuff(Sacrifice)) return; args.attackSpeedMultAdd += 1f; args.moveSpeedMultAdd += 1f; }
        private static void Add(string suffix, string en, string zh) { LanguageAPI.Add("RESONATORS_BLOOD_CROWN_" + suffix, en, "en"); LanguageAPI.Add("RESONATORS_BLOOD_CROWN_" + suffix, zh, "zh-CN"); }
        /// <summary>
        /// This logs once at load whether all three definitions got indices, along with the patched
        /// health-write count and the threshold.
        /// </summary>
        private static void Audit() { var ok = Item.itemIndex != ItemIndex.None && Consumed.itemIndex != ItemIndex.None && Sacrifice.buffIndex != BuffIndex.None; log.LogInfo($"Blood God Crown audit: registered={ok}, healthWrites={BloodGodCrownHooks.HealthWrites}, threshold={Threshold}, expansion={Item.requiredExpansion == ConcordSeedModule.ExpansionDef}."); }
        internal static void Uninstall() { BloodGodCrownHooks.Uninstall(); RecalculateStatsAPI.GetStatCoefficients -= Stats; Inventory.onInventoryChangedGlobal -= Changed; Stage.onServerStageBegin -= StageStarted; RoR2Application.onLoad -= Audit; }
    }
}
