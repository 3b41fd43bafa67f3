using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty
{
    internal static partial class BloodGodCrownModule
    {
        /// <summary>
        /// The live crown, or the depleted one it turns into, which never drops and is marked
        /// consumed.
        /// </summary>
        private static ItemDef Create(bool consumed)
        {
            var template = Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion();
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = consumed ? "ResonatorsBloodGodCrownConsumed" : "ResonatorsBloodGodCrown";
            item.nameToken = consumed ? "RESONATORS_BLOOD_CROWN_SPENT_NAME" : "RESONATORS_BLOOD_CROWN_NAME";
            item.pickupToken = consumed ? "RESONATORS_BLOOD_CROWN_SPENT_PICKUP" : "RESONATORS_BLOOD_CROWN_PICKUP";
            item.descriptionToken = consumed ? "RESONATORS_BLOOD_CROWN_SPENT_PICKUP" : "RESONATORS_BLOOD_CROWN_DESCRIPTION";
            item.loreToken = "RESONATORS_BLOOD_CROWN_LORE";
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(item, consumed ? ItemTier.NoTier : ItemTier.Tier3);
            item.isConsumed = consumed;
            item.canRemove = !consumed;
            // The pickup borrows the icon of the item whose material the model is built from.
            item.pickupIconSprite = NativeAssets.Icon(template);
            item.pickupModelPrefab = BloodGodCrownModel.Create(consumed);
            item.tags = new[] { ItemTag.Utility };
            if (!ResonatorsItemContent.Register(item)) throw new System.InvalidOperationException("Crown of the Blood God registration failed.");
            return item;
        }
    }
}
