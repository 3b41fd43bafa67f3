/*
 * Defines the potato item and its growth buff and registers them along with their English and
 * Chinese text. It installs the IL hooks and the global callbacks. Inventory changes and body
 * starts give a MillionthPotatoState component to inventories that hold the item and refresh it.
 * That component turns minutes held into a count of the growth buff. PearlEquivalent reads that
 * count back for the stat hook.
 */
using System;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty {
    internal static class MillionthPotatoModule {
        private static ManualLogSource log;

        internal static ItemDef Item { get; private set; }
        internal static BuffDef Growth { get; private set; }

        internal static int Count(Inventory inventory) {
            // Yields zero for a missing inventory, before registration, or when ConcordSeedModule
            // reports the current run as not enabled.
            return inventory && Item && ConcordSeedModule.IsEnabledForCurrentRun() ? inventory.GetItemCountEffective(Item) : 0;
        }

        internal static float PearlEquivalent(CharacterBody body) {
            // The growth buff count stands for minutes held.
            return body && Growth ? MillionthPotatoRules.PearlEquivalent(body.GetBuffCount(Growth), Count(body.inventory)) : 0f;
        }

        private static void InventoryChanged(Inventory inventory) {
            // Runs only on the server during a run.
            if (!NetworkServer.active || !inventory || !Run.instance)
                return;
            MillionthPotatoState state = inventory.GetComponent<MillionthPotatoState>();
            // A state is created only for an inventory that has the item. An existing state is
            // still refreshed after the item is gone, so its buff can drop to zero.
            if (!state && Count(inventory) > 0)
                state = inventory.gameObject.AddComponent<MillionthPotatoState>();
            if (state)
                state.Refresh();
        }

        private static void BodyStarted(CharacterBody body) {
            if (body && body.inventory)
                InventoryChanged(body.inventory);
        }

        internal static void Register(ManualLogSource logger) {
            log = logger;
            // The template supplies the icon and, inside MillionthPotatoModel, the material.
            ItemDef template = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion();
            Item = ScriptableObject.CreateInstance<ItemDef>();
            Item.name = "ResonatorsMillionthPotato"; Item.nameToken = "RESONATORS_MILLIONTH_POTATO_NAME";
            Item.pickupToken = "RESONATORS_MILLIONTH_POTATO_PICKUP"; Item.descriptionToken = "RESONATORS_MILLIONTH_POTATO_DESCRIPTION";
            Item.loreToken = "RESONATORS_MILLIONTH_POTATO_LORE";
            // Growth with an Eclipse-curse downside: a lunar item.
            typeof(ItemDef).GetField("deprecatedTier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(Item, ItemTier.Lunar);
            // The pickup borrows the icon of the item whose material the model is built from.
            Item.pickupIconSprite = NativeAssets.Icon(template);
            Item.pickupModelPrefab = MillionthPotatoModel.Create();
            Item.canRemove = true; Item.tags = new[] { ItemTag.Utility };
            // Any registration failure throws and stops the rest of the setup.
            if (!ResonatorsItemContent.Register(Item))
                throw new InvalidOperationException("500 Millionth Potato registration failed.");
            Growth = ScriptableObject.CreateInstance<BuffDef>();
            Growth.name = "ResonatorsMillionthPotatoGrowth"; Growth.canStack = true; Growth.iconSprite = Item.pickupIconSprite;
            Growth.buffColor = new Color(0.88f, 0.64f, 0.2f);
            if (!ContentAddition.AddBuffDef(Growth))
                throw new InvalidOperationException("500 Millionth Potato buff registration failed.");
            Add("NAME", "500 Millionth Potato", "第五亿个土豆");
            Add("PICKUP", "Grow stronger every minute you hold it. <style=cDeath>Carry the weight of Eclipse.</style>", "持有的每一分钟都让你更强。<style=cDeath>背负日蚀之重。</style>");
            Add("DESCRIPTION", "Every minute held grows you by <style=cIsUtility>0.25</style> <style=cStack>(+0.25 per stack)</style> Irradiant Pearls' worth of stats. <style=cDeath>Adds 1 (+1 per stack) layer of the Eclipse curse.</style>", "每持有一分钟，获得相当于 <style=cIsUtility>0.25</style><style=cStack>（每层 +0.25）</style>颗辐照珍珠的属性。<style=cDeath>附加 1 层（每层 +1）日蚀诅咒。</style>");
            Add("LORE", "Five hundred million before it, and not one of them grew like this.", "在它之前有五亿个，没有一个长成这样。");
            // Hooks and callbacks are attached only after the item and buff exist, since they read
            // both.
            MillionthPotatoHooks.Install();
            Inventory.onInventoryChangedGlobal += InventoryChanged;
            CharacterBody.onBodyStartGlobal += BodyStarted;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall() {
            MillionthPotatoHooks.Uninstall();
            Inventory.onInventoryChangedGlobal -= InventoryChanged;
            CharacterBody.onBodyStartGlobal -= BodyStarted;
            RoR2Application.onLoad -= Audit;
            // Destroy is deferred to the end of the frame. Disabling the state first stops
            // FixedUpdate from refreshing the buff again in between.
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                if (master && master.inventory) {
                    MillionthPotatoState state = master.inventory.GetComponent<MillionthPotatoState>();
                    if (state) {
                        state.enabled = false;
                        UnityEngine.Object.Destroy(state);
                    }
                    CharacterBody body = master.GetBody();
                    if (NetworkServer.active && body && Growth)
                        body.SetBuffCount(Growth.buffIndex, 0);
                }
        }

        private static void Add(string suffix, string en, string zh) {
            LanguageAPI.Add("RESONATORS_MILLIONTH_POTATO_" + suffix, en, "en");
            LanguageAPI.Add("RESONATORS_MILLIONTH_POTATO_" + suffix, zh, "zh-CN");
        }

        private static void Audit() {
            log.LogInfo(string.Format("500 Millionth Potato audit: tier={0}, expansion={1}, pearlSites={2}, eclipseHook={3}, buff={4}.",
                             Item.tier, Item.requiredExpansion == ConcordSeedModule.ExpansionDef, MillionthPotatoHooks.PearlSites, MillionthPotatoHooks.EclipseHook, Growth.buffIndex));
        }
    }

    /// <summary>
    /// Accumulates run time only across intervals that began while the item was held. Observe(0,
    /// true) then Observe(30, true) credits 30 seconds. Observe(90, false) credits 60 more, and the
    /// next observation credits nothing.
    /// </summary>
    internal sealed class MillionthPotatoClock {
        private double lastTime;
        private bool initialized;
        private bool holding;
        internal double HeldSeconds { get; private set; }
        /// <summary>
        /// Whole minutes, clamped to int.MaxValue.
        /// </summary>
        internal int Minutes { get { return (int)Math.Min(int.MaxValue, Math.Floor(HeldSeconds / 60.0)); } }

        internal void Observe(double runTime, bool nowHolding) {
            // NaN, infinite or negative times are ignored and leave the last time unchanged.
            if (double.IsNaN(runTime) || double.IsInfinity(runTime) || runTime < 0.0)
                return;
            // A time that goes backwards resets the reference point without crediting anything.
            if (initialized && holding && runTime > lastTime)
                HeldSeconds += runTime - lastTime;
            lastTime = runTime;
            initialized = true;
            holding = nowHolding;
        }
    }
}
