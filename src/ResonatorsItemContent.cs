/*
 * Registers the expansion's items and equipment and moves its own content to the end of pickup
 * choice lists. Both Register overloads need ConcordSeedModule.ExpansionDef to exist first,
 * because they stamp it on each def. The picker hook relies on that stamp to tell its own options
 * from others.
 */
using R2API;
using System.Linq;
using RoR2;
using UnityEngine;
using RoR2.ExpansionManagement;

namespace HurricaneDifficulty;

static class ResonatorsItemContent
{
    internal static bool Register(ItemDef item)
    {
        // Throwing here stops a def from registering without an expansion; IsOwnContent would
        // never recognise such a def.
        if (!ConcordSeedModule.ExpansionDef) throw new System.InvalidOperationException("Register the Resonators expansion before its items.");
        item.requiredExpansion = ConcordSeedModule.ExpansionDef;
        return ContentAddition.AddItemDef(item);
    }
    internal static bool Register(EquipmentDef equipment)
    {
        if (!ConcordSeedModule.ExpansionDef) throw new System.InvalidOperationException("Register the Resonators expansion before its equipment.");
        equipment.requiredExpansion = ConcordSeedModule.ExpansionDef;
        return ContentAddition.AddEquipmentDef(equipment);
    }

    internal static void Install()
    {
        On.RoR2.PickupPickerController.GetOptionsFromPickupState += CommandOptions;
    }

    internal static void Uninstall()
    {
        On.RoR2.PickupPickerController.GetOptionsFromPickupState -= CommandOptions;
    }

    static PickupPickerController.Option[] CommandOptions(
        On.RoR2.PickupPickerController.orig_GetOptionsFromPickupState orig, UniquePickup pickup)
    {
        PickupPickerController.Option[] options = orig(pickup);
        // The original array is returned as it is when nothing needs moving.
        if (!options.Any(IsOwnContent)) return options;
        // OrderBy is stable and sorts false before true, so other options keep their order and own
        // content follows in its own original order.
        return options.OrderBy(IsOwnContent).ToArray();
    }

    static bool IsOwnContent(PickupPickerController.Option option)
    {
        var def = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
        // Unknown pickups count as not own content, and so does everything while no expansion
        // exists.
        if (def == null || !ConcordSeedModule.ExpansionDef) return false;
        if (def.itemIndex != ItemIndex.None)
        {
            var item = ItemCatalog.GetItemDef(def.itemIndex);
            return item && item.requiredExpansion == ConcordSeedModule.ExpansionDef;
        }
        if (def.equipmentIndex != EquipmentIndex.None)
        {
            var equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
            return equipment && equipment.requiredExpansion == ConcordSeedModule.ExpansionDef;
        }
        return false;
    }

}
