/*
 * Guards item transformations on the server for inventories that carry Palladium. Transform
 * handles single transformations: ShouldGuard decides which ones qualify, and
 * PalladiumRules.Portion splits the stacks into a protected part and a taken part. RandomTransform
 * wraps the selection filter of random transformations and vetoes one eligible candidate that
 * would become LunarSun. Both handlers spend guards from PalladiumState, set its Changing flag so
 * that nested transformations pass through, reconcile in a finally block, and send a notification
 * once a guard has been used.
 */
using RoR2;
using System;
using UnityEngine.Networking;
using static RoR2.Inventory;
using static RoR2.RoR2Content;

namespace HurricaneDifficulty
{
    internal static class PalladiumHooks
    {
        internal static void Install()
        {
            On.RoR2.Inventory.ItemTransformation.TryTransform += Transform;
            On.RoR2.Inventory.TryTransformRandomItem += RandomTransform;
        }

        internal static void Uninstall()
        {
            On.RoR2.Inventory.ItemTransformation.TryTransform -= Transform;
            On.RoR2.Inventory.TryTransformRandomItem -= RandomTransform;
        }

        /// <summary>
        /// Null definitions, both Palladium items and tiers rejected by PalladiumRules.EligibleTier
        /// are excluded. Tier3 and VoidTier3 are passed in as flags.
        /// </summary>
        static bool Eligible(ItemIndex index)
        {
            var definition = ItemCatalog.GetItemDef(index);
            return definition && definition != PalladiumModule.Item && definition != PalladiumModule.Consumed
                && PalladiumRules.EligibleTier(definition.tier == ItemTier.Tier3, definition.tier == ItemTier.VoidTier3);
        }

        /// <summary>
        /// The checks run in order. WithPrevious steps, void replacements, already consumed
        /// originals and RegeneratingScrap are never guarded. A consumed replacement is always
        /// guarded. When there is no replacement, only treasure caches or Normal removals are
        /// guarded. Any other replacement is guarded only if it is LunarSun.
        /// </summary>
        static bool ShouldGuard(ItemTransformation transformation)
        {
            if (!Eligible(transformation.originalItemIndex)) return false;
            if (transformation.transformationType == ItemTransformationTypeIndex.WithPrevious) return false;
            var original = ItemCatalog.GetItemDef(transformation.originalItemIndex);
            var replacement = ItemCatalog.GetItemDef(transformation.newItemIndex);
            if (replacement && (replacement.tier == ItemTier.VoidTier1 || replacement.tier == ItemTier.VoidTier2 || replacement.tier == ItemTier.VoidTier3 || replacement.tier == ItemTier.VoidBoss)) return false;
            if (original.isConsumed) return false;
            if (original == DLC1Content.Items.RegeneratingScrap) return false;
            if (replacement && replacement.isConsumed) return true;
            if (!replacement) return original == RoR2Content.Items.TreasureCache || original == DLC1Content.Items.TreasureCacheVoid || transformation.transformationType == ItemTransformationTypeIndex.Normal;
            return replacement == DLC1Content.Items.LunarSun;
        }

        static bool Transform(On.RoR2.Inventory.ItemTransformation.orig_TryTransform orig, ref ItemTransformation self, Inventory inventory, out ItemTransformation.TryTransformResult result)
        {
            if (!NetworkServer.active || !inventory || !ConcordSeedModule.IsEnabledForCurrentRun() || !ShouldGuard(self)) return orig(ref self, inventory, out result);
            var state = PalladiumModule.State(inventory);
            // Changing being set means this call is nested inside a guarded transformation, so it
            // runs unmodified.
            if (state == null || state.Changing || !self.CanTake(inventory, out var candidate)) return orig(ref self, inventory, out result);
            var original = new PalladiumRules.Portion(candidate.takenItem.stackValues.permanentStacks, candidate.takenItem.stackValues.temporaryStacksValue);
            var protectedPortion = original.Protect(state.Remaining);
            // When no guard can be spent, the original method runs.
            if (protectedPortion.Count == 0) return orig(ref self, inventory, out result);
            state.Changing = true;
            try
            {
                state.Spent += protectedPortion.Count;
                // The take is rebuilt from original's counts as they stand after Protect, so only
                // those stacks are removed and converted into the new item.
                var take = candidate;
                take.takenItem.stackValues = new ItemStackValues
                {
                    permanentStacks = original.Permanent,
                    temporaryStacksValue = original.Temporary,
                    totalStacks = original.Count
                };
                result = ItemTransformation.TryTransformResult.Create();
                // When every stack is protected nothing is taken, yet the method still reports
                // success with an empty result.
                if (original.Count > 0)
                {
                    var taken = take.PerformTake();
                    result = taken.GiveTakenItem(inventory, self.newItemIndex);
                }
                result.inventory = inventory; result.takenItem = candidate.takenItem; result.transformationType = self.transformationType;
            }
            finally { state.Changing = false; state.Reconcile(); }
            if (protectedPortion.Count > 0) PalladiumNotifications.Send(inventory, self.originalItemIndex, protectedPortion.Count, state.Remaining);
            // Returns true, without calling orig, whenever a guard was spent.
            return true;
        }

        static bool RandomTransform(On.RoR2.Inventory.orig_TryTransformRandomItem orig, Inventory self, TryTransformRandomItemArgs args, out TryTransformRandomItemsResult result)
        {
            if (!NetworkServer.active || !ConcordSeedModule.IsEnabledForCurrentRun()) return orig(self, args, out result);
            var state = PalladiumModule.State(self);
            if (state == null || state.Changing || state.Remaining <= 0) return orig(self, args, out result);
            var filter = args.filter;
            var saved = ItemIndex.None;
            args.filter = candidate =>
            {
                // Once one candidate has been saved, every later candidate is refused. A single
                // call therefore protects at most one item.
                if (saved != ItemIndex.None) return ItemIndex.None;
                var selected = filter(candidate);
                // Only a choice that would turn an eligible item into LunarSun is vetoed, and only
                // while guards remain. Each veto spends one guard.
                if (selected == DLC1Content.Items.LunarSun.itemIndex && Eligible(candidate.itemIndex) && state.Remaining > 0)
                {
                    saved = candidate.itemIndex;
                    state.Spent++;
                    return ItemIndex.None;
                }
                return selected;
            };
            state.Changing = true;
            bool transformed;
            try { transformed = orig(self, args, out result); } finally { state.Changing = false; state.Reconcile(); }
            // The notification reports the one saved item and the guards left after reconciling.
            if (saved != ItemIndex.None) PalladiumNotifications.Send(self, saved, 1, state.Remaining);
            return transformed;
        }
    }
}
