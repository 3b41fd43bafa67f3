/*
 * Builds and registers one of two Palladium item definitions: the active Tier 2 utility item or
 * its consumed form. The flag picks the tokens, the tier, and whether the item counts as consumed
 * and can be removed. Both forms share the lore token, the borrowed icon and utility tag, while
 * the model comes from PalladiumModel for the chosen form. A failed registration throws instead of
 * returning an unregistered item.
 */
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty
{
    internal static partial class PalladiumModule
    {
        /// <summary>
        /// The active Palladium, or its depleted form, which never drops and is marked consumed.
        /// </summary>
        private static ItemDef Create(bool consumed)
        {
            // WaitForCompletion blocks until the base-game item is loaded, so the template is
            // ready before its icon is read below.
            var template = Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion();
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = consumed ? "ResonatorsPalladiumConsumed" : "ResonatorsPalladium";
            item.nameToken = consumed ? "RESONATORS_PALLADIUM_SPENT_NAME" : "RESONATORS_PALLADIUM_NAME";
            item.pickupToken = consumed ? "RESONATORS_PALLADIUM_SPENT_PICKUP" : "RESONATORS_PALLADIUM_PICKUP";
            // The consumed form uses its spent pickup token as its description too, so both texts
            // read the same.
            item.descriptionToken = consumed ? "RESONATORS_PALLADIUM_SPENT_PICKUP" : "RESONATORS_PALLADIUM_DESCRIPTION";
            item.loreToken = "RESONATORS_PALLADIUM_LORE";
            // deprecatedTier is a non-public instance field, so it is set through reflection; if
            // GetField finds no such field it returns null and SetValue throws.
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(item, consumed ? ItemTier.NoTier : ItemTier.Tier2);
            item.isConsumed = consumed;
            // Removability is the inverse of consumed: the active item can be taken away, the
            // spent form cannot.
            item.canRemove = !consumed;
            // The pickup borrows the icon of the item whose material the model is built from.
            item.pickupIconSprite = NativeAssets.Icon(template);
            item.pickupModelPrefab = PalladiumModel.Create(consumed);
            item.tags = new[] { ItemTag.Utility };
            if (!ResonatorsItemContent.Register(item)) throw new System.InvalidOperationException("Palladium registration failed.");
            return item;
        }
    }
}
