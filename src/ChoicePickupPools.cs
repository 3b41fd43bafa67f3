/*
 * Flattens a pickup drop table into weighted entries. It reflects over the table's
 * weighted-selection fields, caching the field list per type, and falls back to an explicit
 * table's entry lists when those fields yield nothing. It then splits weight toward lunar
 * replacements according to the global RandomlyLunar item count. Group buckets available entries
 * into item-tier and equipment category strings, and Roll draws one entry using the run's treasure
 * RNG. Drones lists the available drones that share a drone pickup's tier.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using RoR2;
using RoR2.Items;
using UnityEngine;

namespace HurricaneDifficulty;

internal static class ChoicePickupPools
{
    internal readonly struct Entry
    {
        internal readonly PickupIndex Pickup;
        internal readonly float Weight;
        internal Entry(PickupIndex pickup, float weight) { Pickup = pickup; Weight = weight; }
    }
    /// <summary>
    /// Filled once per concrete table type by SelectorFields and reused afterward.
    /// </summary>
    static readonly Dictionary<Type, FieldInfo[]> Fields = [];

    internal static Entry[] Read(PickupDropTable table)
    {
        if (!table)
            return [];
        List<Entry> result = [];
        foreach (FieldInfo field in SelectorFields(table.GetType()))
        {
            object value = field.GetValue(table);
            if (value is WeightedSelection<UniquePickup> unique)
                for (int i = 0; i < unique.Count; i++)
                {
                    WeightedSelection<UniquePickup>.ChoiceInfo choice = unique.GetChoice(i);
                    Add(result, choice.value.pickupIndex, choice.weight);
                }
            else if (value is WeightedSelection<PickupIndex> plain)
                for (int i = 0; i < plain.Count; i++)
                {
                    WeightedSelection<PickupIndex>.ChoiceInfo choice = plain.GetChoice(i);
                    Add(result, choice.value, choice.weight);
                }
        }
        // Explicit entries are read only when no selection field produced an entry.
        if (result.Count == 0 && table is ExplicitPickupDropTable explicitTable)
            ReadExplicitEntries(explicitTable, result);
        return WithLunarReplacement(table, result);
    }

    static void ReadExplicitEntries(ExplicitPickupDropTable table, List<Entry> result)
    {
        foreach (ExplicitPickupDropTable.StringEntry entry in table.entries)
            Add(result, PickupCatalog.FindPickupIndex(entry.pickupName), entry.pickupWeight);
        foreach (ExplicitPickupDropTable.PickupDefEntry entry in table.pickupEntries)
        {
            PickupIndex pickup = entry.pickupDef switch
            {
                ItemDef item => PickupCatalog.FindPickupIndex(item.itemIndex),
                EquipmentDef equipment => PickupCatalog.FindPickupIndex(equipment.equipmentIndex),
                DroneDef drone => PickupCatalog.FindPickupIndex(drone.droneIndex),
                MiscPickupDef misc => PickupCatalog.FindPickupIndex(misc.miscPickupIndex),
                _ => PickupIndex.none
            };
            Add(result, pickup, entry.pickupWeight);
        }
    }

    static Entry[] WithLunarReplacement(PickupDropTable table, List<Entry> entries)
    {
        if (!table.canDropBeReplaced || !Run.instance)
            return entries.ToArray();
        int count = Util.GetItemCountGlobal(DLC1Content.Items.RandomlyLunar.itemIndex, false, false);
        if (count <= 0)
            return entries.ToArray();
        // Each RandomlyLunar stack adds 5%, capped at 1; at 3 stacks an entry of weight 10 with 4
        // lunar options keeps 8.5 and gives 0.375 to each option.
        float chance = Mathf.Min(1f, 0.05f * count);
        List<Entry> result = [];
        foreach (Entry entry in entries)
        {
            PickupDef def = PickupCatalog.GetPickupDef(entry.Pickup);
            // Items map to the lunar item list and equipment to the lunar equipment list; anything
            // else, or a pickup that can't be replaced, gets null and passes through unchanged.
            List<PickupIndex> replacements = RandomlyLunarUtils.CanReplace(def) ? def.itemIndex != ItemIndex.None ? Run.instance.availableLunarItemDropList : def.equipmentIndex != EquipmentIndex.None ? Run.instance.availableLunarEquipmentDropList : null : null;
            if (replacements == null || replacements.Count == 0)
            {
                result.Add(entry);
                continue;
            }
            // At a chance of 1 this weight is 0 and Add drops the original; a replacement already
            // in the list can end up as several entries.
            Add(result, entry.Pickup, entry.Weight * (1f - chance));
            foreach (PickupIndex replacement in replacements)
                Add(result, replacement, entry.Weight * chance / replacements.Count);
        }
        return result.ToArray();
    }

    static FieldInfo[] SelectorFields(Type type)
    {
        if (Fields.TryGetValue(type, out FieldInfo[] fields))
            return fields;
        List<FieldInfo> result = [];
        // Walks up the base types while they are still drop tables, and DeclaredOnly keeps an
        // inherited field from being collected twice.
        for (Type t = type; t != null && typeof(PickupDropTable).IsAssignableFrom(t); t = t.BaseType)
            result.AddRange(t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(f => f.FieldType == typeof(WeightedSelection<UniquePickup>) || f.FieldType == typeof(WeightedSelection<PickupIndex>)));
        return Fields[type] = result.ToArray();
    }

    static void Add(List<Entry> result, PickupIndex pickup, float weight)
    {
        // Weights that are zero, negative, infinite or NaN fail this check, as do invalid pickups.
        if (weight > 0f && !float.IsInfinity(weight) && pickup.isValid)
            result.Add(new Entry(pickup, weight));
    }

    /// <summary>
    /// Returns "Item:" plus the numeric tier, such as "Item:1", or "Equipment:True" or
    /// "Equipment:False" from the lunar flag; hidden items, drones and other pickups give null.
    /// </summary>
    internal static string Category(PickupIndex index)
    {
        PickupDef def = PickupCatalog.GetPickupDef(index);
        if (def == null)
            return null;
        if (def.itemIndex != ItemIndex.None)
        {
            ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
            return item && !item.hidden ? "Item:" + ((int)item.tier).ToString() : null;
        }
        return def.equipmentIndex != EquipmentIndex.None ? "Equipment:" + EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).isLunar : null;
    }

    /// <summary>
    /// Entries are filtered by weight, category and availability, and groups are built in ordinal
    /// key order; Category is computed twice for each kept entry.
    /// </summary>
    internal static Dictionary<string, Entry[]> Group(IEnumerable<Entry> entries, UniquePickup original)
        => entries.Where(e => e.Weight > 0f && Category(e.Pickup) != null && Available(e.Pickup, original))
                  .GroupBy(e => Category(e.Pickup)).OrderBy(g => g.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray());

    /// <summary>
    /// When the original is a temporary item, only items with tag 31 qualify; non-item pickups
    /// always pass that check.
    /// </summary>
    internal static bool Available(PickupIndex index, UniquePickup original)
    {
        if (!Run.instance || !Run.instance.IsPickupAvailable(index))
            return false;
        PickupDef def = PickupCatalog.GetPickupDef(index);
        return !original.isTempItem || def.itemIndex == ItemIndex.None || ItemCatalog.GetItemDef(def.itemIndex).ContainsTag((ItemTag)31);
    }

    /// <summary>
    /// Availability is checked again at roll time, and PickupIndex.none is returned when nothing
    /// qualifies.
    /// </summary>
    internal static PickupIndex Roll(Entry[] entries, UniquePickup original)
    {
        WeightedSelection<PickupIndex> selection = new(8);
        foreach (Entry entry in entries)
            if (Available(entry.Pickup, original))
                selection.AddChoice(entry.Pickup, entry.Weight);
        return selection.Count > 0 ? selection.Evaluate(Run.instance.treasureRng.nextNormalizedFloat) : PickupIndex.none;
    }

    /// <summary>
    /// The result is empty when the original is not a drone or no run exists. The source drone is
    /// included even if it can't drop. Ordering is by desiredSortPosition, then by name, and each
    /// result keeps the original's other fields through WithPickupIndex.
    /// </summary>
    internal static UniquePickup[] Drones(UniquePickup original)
    {
        PickupDef def = PickupCatalog.GetPickupDef(original.pickupIndex);
        DroneDef source = def != null ? DroneCatalog.GetDroneDef(def.droneIndex) : null;
        if (!source || !Run.instance)
            return [];
        return DroneCatalog.allDroneDefs.Where(d => d && d.tier == source.tier && d.masterPrefab &&
                                                    (d.canDrop || d == source) && Run.instance.IsDroneAvailable(d.droneIndex))
            .OrderBy(d => d.desiredSortPosition)
            .ThenBy(d => d.name, StringComparer.Ordinal)
            .Select(d => original.WithPickupIndex(PickupCatalog.FindPickupIndex(d.droneIndex)))
            .ToArray();
    }
}
