/*
 * Saves and restores the local player's starting-loadout picks as JSON strings in five config
 * entries, keyed by item or equipment internal name rather than by catalog index. SaveSlot reads
 * the client-side selection mirrored by PvPStartingLoadoutManager. LoadSlot turns a stored string
 * back into choices that a caller can pass on as a replacement request, and neither method touches
 * the network. Bind must run before any slot call, because IsValidSlot rejects every slot until
 * then.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PvPMode.Loadouts {
    /// <summary>
    /// Stores the player's loadout presets locally in the config file. These
    /// values are never synchronized over the network.
    /// </summary>
    internal static class PvPLoadoutPresetStore {
        /// <summary>
        /// Slot indexes are zero-based, 0 to 4, while config keys and log messages number slots
        /// from 1.
        /// </summary>
        internal const int SlotCount = 5;
        /// <summary>
        /// LoadSlot rejects a payload carrying any other version outright rather than reading part
        /// of it.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// Number of real categories, with the Count marker itself excluded, so valid stored
        /// category values run from 0 to CategoryCount - 1.
        /// </summary>
        private const int CategoryCount = (int)StartingLoadoutCategory.Count;
        /// <summary>
        /// Upper bound for one entry when loading, matching the 99-per-choice cap the manager
        /// applies.
        /// </summary>
        private const int MaxCopiesPerEntry = 99;

        private static readonly ConfigEntry<string>[] Slots =
            new ConfigEntry<string>[SlotCount];
        /// <summary>
        /// Stops a second Bind and is also checked by IsValidSlot, so slot calls made before Bind
        /// fail quietly.
        /// </summary>
        private static bool bound;

        /// <summary>
        /// Creates one string config entry per slot, and the empty default means an unsaved slot.
        /// Calls after the first are ignored.
        /// </summary>
        internal static void Bind(ConfigFile config) {
            if (bound) return;
            bound = true;
            for (int i = 0; i < Slots.Length; i++) {
                int slot = i + 1;
                Slots[i] = config.Bind(
                    "PvP.StartingLoadout.LocalPresets",
                    $"Slot{slot}",
                    string.Empty,
                    $"Local starting-loadout preset slot {slot}. This value is not synchronized over the network.");
            }
        }

        /// <summary>
        /// Whitespace-only values count as empty, so a slot line cleared by hand reads as unsaved.
        /// </summary>
        internal static bool IsSlotSaved(int slotIndex) =>
            IsValidSlot(slotIndex) && !string.IsNullOrWhiteSpace(Slots[slotIndex].Value);

        /// <summary>
        /// Serializes the current client-side selection into the slot, overwriting it, and returns
        /// the total copies saved (3 of one item plus 1 of another returns 4). It returns 0 without
        /// writing for a bad slot or before Bind. An empty selection still writes a payload with no
        /// entries.
        /// </summary>
        internal static int SaveSlot(int slotIndex) {
            if (!IsValidSlot(slotIndex)) return 0;

            var entries = new List<SerializedPresetEntry>();
            int category = 0;
            while (category < CategoryCount) {
                var loadoutCategory = (StartingLoadoutCategory)category;
                // Walking the offered definitions per category, rather than the selection itself,
                // means only choices the catalog still offers are saved.
                foreach (var option in PvPStartingLoadoutManager.GetAvailableDefinitions(loadoutCategory)) {
                    int count = PvPStartingLoadoutManager.GetClientChoiceCount(
                        loadoutCategory,
                        option.DefinitionIndex,
                        option.IsEquipment);
                    if (count <= 0) continue;

                    string internalName = GetInternalName(option.DefinitionIndex, option.IsEquipment);
                    // A definition whose catalog entry cannot be found is dropped, because an
                    // empty name could never be matched on load.
                    if (string.IsNullOrEmpty(internalName)) continue;
                    entries.Add(new SerializedPresetEntry {
                        category = category,
                        equipment = option.IsEquipment,
                        internalName = internalName,
                        count = count
                    });
                }
                category++;
            }

            PresetPayload payload = new PresetPayload {
                version = FormatVersion,
                entries = entries.ToArray()
            };
            // JsonUtility writes the public fields of the [Serializable] payload classes declared
            // below.
            Slots[slotIndex].Value = JsonUtility.ToJson(payload);
            return entries.Sum(entry => entry.count);
        }

        /// <summary>
        /// Rebuilds choices from a stored slot. Success is false for an unsaved slot, unparsable
        /// JSON, a version mismatch or a missing entry array. SavedCount is the capped total read,
        /// and MissingCount is the part of it whose definitions no longer resolve.
        /// </summary>
        internal static LoadoutPresetLoadResult LoadSlot(int slotIndex) {
            var selections = new Dictionary<StartingLoadoutChoice, int>();
            if (!IsSlotSaved(slotIndex)) return new LoadoutPresetLoadResult(false, selections, 0, 0);

            try {
                PresetPayload payload = JsonUtility.FromJson<PresetPayload>(Slots[slotIndex].Value);
                if (payload == null || payload.version != FormatVersion || payload.entries == null) {
                    return new LoadoutPresetLoadResult(false, selections, 0, 0);
                }

                int savedCount = 0;
                int missing = 0;
                foreach (var entry in payload.entries) {
                    if (entry == null || entry.count <= 0) continue;

                    // A stored count above 99 is cut to 99 before it is counted, so a stored 150
                    // adds 99 to SavedCount.
                    int cappedSaveCount = Math.Clamp(entry.count, 1, MaxCopiesPerEntry);
                    savedCount += cappedSaveCount;
                    if (!TryResolveEntry(entry, out StartingLoadoutChoice choice)) {
                        missing += cappedSaveCount;
                        continue;
                    }

                    selections.TryGetValue(choice, out int currentCount);
                    // Two entries that resolve to one choice, say 60 and 50, merge to 99 rather
                    // than 110.
                    selections[choice] = Math.Clamp(currentCount + cappedSaveCount, 1, MaxCopiesPerEntry);
                }
                return new LoadoutPresetLoadResult(true, selections, savedCount, missing);
            } catch (Exception exception) {
                Plugin.Log.LogWarning($"Could not read local PvP loadout preset slot {slotIndex + 1}: {exception.Message}");
                return new LoadoutPresetLoadResult(false, selections, 0, 0);
            }
        }

        /// <summary>
        /// Finds the currently offered definition with the same kind and internal name, so a preset
        /// still resolves when catalog indexes change between sessions. Returns false for an
        /// out-of-range category, an empty name or no match.
        /// </summary>
        private static bool TryResolveEntry(SerializedPresetEntry entry, out StartingLoadoutChoice choice) {
            choice = default;
            if (entry.category < 0 || entry.category >= CategoryCount ||
                string.IsNullOrEmpty(entry.internalName)) {
                return false;
            }

            // Category was range-checked above, so the cast cannot wrap.
            StartingLoadoutCategory category = (StartingLoadoutCategory)entry.category;
            foreach (var option in PvPStartingLoadoutManager.GetAvailableDefinitions(category)) {
                if (option.IsEquipment != entry.equipment) continue;

                string internalName = GetInternalName(option.DefinitionIndex, option.IsEquipment);
                // The comparison is ordinal and case-sensitive, so a name must match exactly as it
                // was saved.
                if (!string.Equals(internalName, entry.internalName, StringComparison.Ordinal)) continue;

                choice = new StartingLoadoutChoice(category, option.DefinitionIndex, option.IsEquipment);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the catalog definition's name, or an empty string when the index resolves to no
        /// definition.
        /// </summary>
        private static string GetInternalName(int definitionIndex, bool isEquipment) {
            if (isEquipment) {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)definitionIndex);
                return equipment ? equipment.name : string.Empty;
            }

            ItemDef item = ItemCatalog.GetItemDef((ItemIndex)definitionIndex);
            return item ? item.name : string.Empty;
        }

        private static bool IsValidSlot(int slotIndex) =>
            bound && slotIndex >= 0 && slotIndex < Slots.Length;

        /// <summary>
        /// The fields are public so JsonUtility includes them. Renaming a field changes its JSON
        /// key, and slots already written with the old key would then no longer load.
        /// </summary>
        [Serializable]
        private sealed class PresetPayload {
            public int version;
            public SerializedPresetEntry[] entries = Array.Empty<SerializedPresetEntry>();
        }

        [Serializable]
        private sealed class SerializedPresetEntry {
            public int category;
            public bool equipment;
            public int count;
            public string internalName = string.Empty;
        }
    }
}
