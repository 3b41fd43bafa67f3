/*
 * Defines the Rhythmic Remnant item. Register creates and registers its ItemDef, model, icon and
 * English and Chinese text, and schedules Audit for when the game finishes loading. Cap is the
 * damage entry point: it checks server, item and target state and leaves the math to
 * RhythmicRemnantRules. Audit only logs whether tier, expansion, icon and the final damage hook
 * came out as expected. Uninstall removes the Audit subscription.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

static class RhythmicRemnantModule
{
    static ManualLogSource log;
    internal static ItemDef Item { get; private set; }

    internal static void Register(ManualLogSource logger)
    {
        log = logger;
        Item = ScriptableObject.CreateInstance<ItemDef>();
        Item.name = "ResonatorsRhythmicRemnant";
        Item.nameToken = "RESONATORS_RHYTHMIC_REMNANT_NAME";
        Item.pickupToken = "RESONATORS_RHYTHMIC_REMNANT_PICKUP";
        Item.descriptionToken = "RESONATORS_RHYTHMIC_REMNANT_DESCRIPTION";
        Item.loreToken = "RESONATORS_RHYTHMIC_REMNANT_LORE";
        // The tier is written through the non-public deprecatedTier field; Audit later reads
        // Item.tier to confirm it became Tier3.
        typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(Item, ItemTier.Tier3);
        Item.pickupIconSprite = Plugin.LoadEmbeddedSprite(
            "HurricaneDifficulty.Assets.Items.rhythmic_remnant.png", "texRhythmicRemnant");
        Item.pickupIconSprite.texture.filterMode = FilterMode.Bilinear;
        // The model is built before registration, so the def is complete when it is added.
        Item.pickupModelPrefab = RhythmicRemnantModel.Create();
        Item.canRemove = true;
        Item.tags = new[] { ItemTag.Utility, (ItemTag)31 };
        // Registration needs the expansion registered first; a missing expansion or a false result
        // stops loading with an exception.
        if (!ResonatorsItemContent.Register(Item)) throw new System.InvalidOperationException("Rhythmic Remnant registration failed.");

        Add("NAME", "Rhythmic Remnant", "律动残余");
        Add("PICKUP", "Limit the damage you can take from a single hit.", "限制单次受到的伤害。");
        Add("DESCRIPTION", "Damage taken from a single hit cannot exceed <style=cIsHealing>50%</style> <style=cStack>(-10% per stack, multiplicative)</style> of your <style=cIsHealing>maximum health</style>.",
            "单次受到的伤害不会超过<style=cIsHealing>最大生命值的 50%</style><style=cStack>（每层上限乘以 90%）</style>。");
        Add("LORE", "The case split. The pendulum kept time.", "外壳已裂，摆锤仍准时落下。");
        RoR2Application.onLoad += Audit;
    }

    internal static float Cap(float damage, DamageInfo info, HealthComponent target)
    {
        // Clients, rejected or non-positive hits, a missing item, targets without an inventory and
        // runs without this content all get the damage back unchanged.
        if (!NetworkServer.active || damage <= 0f || info.rejected || !Item
            || !target || !target.body || !target.body.inventory || !ConcordSeedModule.IsEnabledForCurrentRun()) return damage;
        var count = target.body.inventory.GetItemCountEffective(Item);
        return RhythmicRemnantRules.Cap(damage, target.fullHealth, count);
    }

    static void Add(string suffix, string en, string zh)
    {
        // Each token gets an English and a Simplified Chinese string.
        LanguageAPI.Add("RESONATORS_RHYTHMIC_REMNANT_" + suffix, en, "en");
        LanguageAPI.Add("RESONATORS_RHYTHMIC_REMNANT_" + suffix, zh, "zh-CN");
    }

    static void Audit()
    {
        // itemIndex stays None if the catalog never took the item.
        bool valid = Item.itemIndex != ItemIndex.None && Item.tier == ItemTier.Tier3
            && Item.requiredExpansion == ConcordSeedModule.ExpansionDef
            && Item.pickupIconSprite && FinalRouteDamage.Installed;
        log.LogInfo($"Rhythmic Remnant audit: tier={Item.tier}, expansion={Item.requiredExpansion == ConcordSeedModule.ExpansionDef}, finalDamageHook={FinalRouteDamage.Installed}, valid={valid}.");
    }

    internal static void Uninstall() => RoR2Application.onLoad -= Audit;
}
