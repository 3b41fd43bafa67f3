// Stand-in for the game (RoR2.Items), written from this plugin's calls.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Items
{
    // Holds the item transformations (original -> transformed) that are added to it.
    public static class ContagiousItemManager
    {
        public struct TransformationInfo
        {
            public ItemIndex originalItem;
            public ItemIndex transformedItem;
        }

        public static readonly List<TransformationInfo> transformationInfosList = new List<TransformationInfo>();
        public static IReadOnlyList<TransformationInfo> transformationInfos => transformationInfosList;

        public static ItemIndex GetTransformedItemIndex(ItemIndex itemIndex)
        {
            foreach (TransformationInfo info in transformationInfosList)
                if (info.originalItem == itemIndex) return info.transformedItem;
            return ItemIndex.None;
        }

        public static ItemIndex GetOriginalItemIndex(ItemIndex transformedItemIndex)
        {
            foreach (TransformationInfo info in transformationInfosList)
                if (info.transformedItem == transformedItemIndex) return info.originalItem;
            return ItemIndex.None;
        }
    }

    public static class RandomlyLunarUtils
    {
        // A non-lunar item or equipment can be swapped for a lunar one.
        public static bool CanReplace(PickupDef pickupDef) =>
            pickupDef != null && pickupDef.itemTier != ItemTier.Lunar && !pickupDef.isLunar &&
            (pickupDef.itemIndex != ItemIndex.None || pickupDef.equipmentIndex != EquipmentIndex.None);
    }

    // Item behaviours that src looks up by name (NadirArtifactModule patches their methods' IL).
    public class DroneDynamiteBehaviour : MonoBehaviour
    {
        public CharacterBody body;
        /// <summary>
        /// Empty here, so the item does nothing each physics tick; in the game these behaviours act
        /// for their body during FixedUpdate.
        /// </summary>
        private void FixedUpdate() { }
    }

    public class WyrmOnHitBehavior : MonoBehaviour
    {
        public CharacterBody body;
        private void FixedUpdate() { }
    }

    public class SummonedEchoBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        private void FixedUpdate() { }
    }

    public class JumpDamageStrikeBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        private void FixedUpdate() { }
    }

    public class SprintWispBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        private void FixedUpdate() { }
    }

    public class ShockNearbyBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        private void FixedUpdate() { }
    }
}
