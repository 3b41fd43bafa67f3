/*
 * Builds and registers one of two route items, the plain or the noticed Unbounded Covenant, then
 * adds its English and Chinese strings. The noticed flag chooses the token prefix, so each form
 * gets its own name, pickup and description tokens while both share one lore token. The name
 * argument only sets the asset name and the error text. Strings are added only after registration
 * succeeds; a failed registration throws first.
 */
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty
{
    internal static partial class UnboundedCovenantModule
    {
        /// <summary>
        /// A route item that never drops; the noticed form is the one held on the moon.
        /// </summary>
        private static ItemDef Create(string name, bool noticed)
        {
            // For example, noticed gives RESONATORS_UNBOUNDED_COVENANT_NOTICED_NAME, and otherwise
            // RESONATORS_UNBOUNDED_COVENANT_NAME.
            string token = noticed ? "RESONATORS_UNBOUNDED_COVENANT_NOTICED_" : "RESONATORS_UNBOUNDED_COVENANT_";
            var template = Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion();
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = "Resonators" + name;
            item.nameToken = token + "NAME";
            item.pickupToken = token + "PICKUP";
            item.descriptionToken = token + "DESCRIPTION";
            item.loreToken = "RESONATORS_UNBOUNDED_COVENANT_LORE";
            // Tier is set by reflection on the non-public deprecatedTier field; NoTier keeps the
            // item out of every tier.
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(item, ItemTier.NoTier);
            // Removable, so the King's item steal can take either form, as the audit expects.
            item.canRemove = true;
            item.pickupIconSprite = NativeAssets.Icon(template);
            if (!ResonatorsItemContent.Register(item)) throw new System.InvalidOperationException(name + " registration failed.");
            Add(token + "NAME", noticed ? "Unbounded Covenant (Noticed)" : "Unbounded Covenant", noticed ? "无界之约（已察觉）" : "无界之约");
            // The texts only state the damage cut, 40% normally and 75% on the moon or when
            // noticed; nothing here applies that reduction.
            Add(token + "PICKUP", noticed ? "The King has noticed you. Your damage is greatly reduced." : "Your damage is reduced. On the moon, it is greatly reduced.",
                noticed ? "王已察觉到你。你的伤害大幅降低。" : "你的伤害降低。在月球上大幅降低。");
            Add(token + "DESCRIPTION", noticed ? "Deal <style=cIsHealth>75% less damage</style>." : "Deal <style=cIsHealth>40% less damage</style>; on the moon, <style=cIsHealth>75% less damage</style>.",
                noticed ? "造成的伤害<style=cIsHealth>降低 75%</style>。" : "造成的伤害<style=cIsHealth>降低 40%</style>；在月球上<style=cIsHealth>降低 75%</style>。");
            // The shared lore string is passed to Add on every call, so building both forms adds
            // it twice with the same text.
            Add("RESONATORS_UNBOUNDED_COVENANT_LORE", "A promise with no edge to hold it.", "一个没有边界可以约束的承诺。");
            return item;
        }
    }
}
