/*
 * Small value types shared by the loadout code: an offered definition, a chosen definition that
 * serves as a dictionary and hash-set key, and the result of loading a preset.
 */
using System;
using System.Collections.Generic;

namespace PvPMode.Loadouts {
    internal readonly struct StartingLoadoutOption {
        internal StartingLoadoutOption(int definitionIndex, bool isEquipment) {
            DefinitionIndex = definitionIndex;
            IsEquipment = isEquipment;
        }
        internal int DefinitionIndex { get; }
        internal bool IsEquipment { get; }
    }

    /// <summary>
    /// Equality covers category, index and kind, so the same definition under two categories counts
    /// as two choices. GetHashCode mixes the same three fields to stay consistent with Equals.
    /// </summary>
    internal readonly struct StartingLoadoutChoice : IEquatable<StartingLoadoutChoice> {
        internal StartingLoadoutChoice(StartingLoadoutCategory category, int definitionIndex, bool isEquipment) {
            Category = category;
            DefinitionIndex = definitionIndex;
            IsEquipment = isEquipment;
        }
        internal StartingLoadoutCategory Category { get; }
        internal int DefinitionIndex { get; }
        internal bool IsEquipment { get; }
        public bool Equals(StartingLoadoutChoice other) =>
            Category == other.Category && DefinitionIndex == other.DefinitionIndex && IsEquipment == other.IsEquipment;
        public override bool Equals(object obj) => obj is StartingLoadoutChoice other && Equals(other);
        public override int GetHashCode() => ((((byte)Category * 397) ^ DefinitionIndex) * 397) ^ (IsEquipment ? 1 : 0);
    }

    /// <summary>
    /// Selections has entries only when Success is true. SavedCount minus MissingCount is the
    /// number of copies that resolved, counted before the 99 cap applied on merge.
    /// </summary>
    internal readonly struct LoadoutPresetLoadResult {
        internal LoadoutPresetLoadResult(bool success, IReadOnlyDictionary<StartingLoadoutChoice, int> selections, int savedCount, int missingCount) {
            Success = success;
            Selections = selections;
            SavedCount = savedCount;
            MissingCount = missingCount;
        }
        internal bool Success { get; }
        internal IReadOnlyDictionary<StartingLoadoutChoice, int> Selections { get; }
        internal int SavedCount { get; }
        internal int MissingCount { get; }
    }
}
