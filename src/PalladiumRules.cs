/*
 * Holds the charge arithmetic and per-inventory state of the Palladium guard. Capacity and
 * Remaining turn an item count and a spent count into charges left. Portion splits a stack of
 * permanent and temporary items into the part the charges protect and the rest. PalladiumState
 * sits beside an Inventory and registers itself in Instances. Its Reconcile keeps the active and
 * consumed item forms and the guard buff in line with the charges left.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

static class PalladiumRules
{
    /// <summary>
    /// Each item gives three charges, plus two overall; the sum is computed in long and clamped, so
    /// large counts cannot overflow. 2 items give 8, and 0 or fewer give 0.
    /// </summary>
    internal static int Capacity(int items) =>
        items <= 0 ? 0 : (int)System.Math.Min(int.MaxValue, 3L * items + 2L);
    /// <summary>
    /// The result is never negative: 2 items with 10 spent give 0, not -2.
    /// </summary>
    internal static int Remaining(int items, int spent) => System.Math.Max(0, Capacity(items) - spent);

    internal static bool EligibleTier(bool red, bool voidRed) => !red && !voidRed;

    internal struct Portion
    {
        internal int Permanent;
        internal float Temporary;
        /// <summary>
        /// Partial temporary amounts round up, so 3 permanent and 1.5 temporary count as 5.
        /// </summary>
        internal int Count => Permanent + (int)System.Math.Ceiling(System.Math.Max(0f, Temporary));
        internal Portion(int permanent, float temporary) { Permanent = permanent; Temporary = temporary; }
        /// <summary>
        /// Charges cover temporary items first, then permanent ones; the protected part is removed
        /// from this value and returned. Example: with 3 permanent, 1.5 temporary and 3 charges, 2
        /// charges cover the temporary (the ceiling of 1.5) and 1 covers a permanent. That leaves
        /// (2, 0) and returns (1, 1.5). Because the method changes the struct, call it on a
        /// variable, not on a readonly copy.
        /// </summary>
        internal Portion Protect(int charges)
        {
            int temporary = System.Math.Min(System.Math.Max(charges, 0),
                (int)System.Math.Ceiling(System.Math.Max(0f, Temporary)));
            float keptTemporary = System.Math.Min(Temporary, temporary);
            int keptPermanent = System.Math.Min(Permanent, System.Math.Max(0, charges - temporary));
            Temporary = System.Math.Max(0f, Temporary - keptTemporary);
            Permanent -= keptPermanent;
            return new Portion(keptPermanent, keptTemporary);
        }
    }
}

sealed class PalladiumState : MonoBehaviour
{
    internal static readonly System.Collections.Generic.HashSet<PalladiumState> Instances = new();
    internal Inventory Inventory;
    internal bool Changing;
    internal int Spent;
    /// <summary>
    /// Total counts both the active and the consumed form, so moving items between them in
    /// Reconcile changes neither Total nor Remaining.
    /// </summary>
    internal int Total => Inventory.GetItemCountEffective(PalladiumModule.Item)
        + Inventory.GetItemCountEffective(PalladiumModule.Consumed);
    internal int Remaining => PalladiumRules.Remaining(Total, Spent);

    void Awake() { Inventory = GetComponent<Inventory>(); Instances.Add(this); }
    void OnDestroy() => Instances.Remove(this);
    internal void ResetScene() { Spent = 0; Reconcile(); }
    internal void Reconcile()
    {
        // While a call is transforming items or setting the buff, Changing makes any nested call
        // return at once.
        if (Changing || !Inventory) return;
        Changing = true;
        try
        {
            if (ConcordSeedModule.IsEnabledForCurrentRun())
            {
                // With charges left, consumed items turn back into active ones; with none, active
                // ones become consumed.
                var from = Remaining > 0 ? PalladiumModule.Consumed : PalladiumModule.Item;
                var to = Remaining > 0 ? PalladiumModule.Item : PalladiumModule.Consumed;
                if (Inventory.GetItemCountEffective(from) > 0)
                {
                    Inventory.ItemTransformation transformation = new()
                    {
                        originalItemIndex = from.itemIndex,
                        newItemIndex = to.itemIndex,
                        maxToTransform = int.MaxValue,
                        transformationType = (ItemTransformationTypeIndex)(-1),
                        allowWhenDisabled = true,
                    };
                    transformation.TryTransform(Inventory, out _);
                }
            }
            var master = Inventory.GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            // The buff stack mirrors the charges left, and is set to 0 when the run doesn't enable
            // this content.
            if (body) body.SetBuffCount(PalladiumModule.GuardBuff.buffIndex,
                ConcordSeedModule.IsEnabledForCurrentRun() ? Remaining : 0);
        }
        finally { Changing = false; }
    }
}
