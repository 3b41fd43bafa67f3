/*
 * Defines the fixed settings of a pantheon: its challenge tier, localized title and summary
 * tokens, player level, item share counts, its ordered encounters and where the trial archive
 * portion of them starts. PantheonLoadoutChoice is a value key pairing a definition index with its
 * kind. It has equality and hashing, so it can serve in sets and dictionary keys.
 * PantheonEliteStatMarker is an empty component that is used only as a tag.
 */
using System;
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon
{
    internal sealed class PantheonDefinition
    {
        internal PantheonDefinition(PantheonChallenge challenge, string titleToken, string summaryToken,
            uint playerLevel, int greenItemShares, int bossItemShares, int redItemShares,
            PantheonEncounterDefinition[] encounters, int trialArchiveStartIndex = 0)
        {
            Challenge = challenge;
            TitleToken = titleToken;
            SummaryToken = summaryToken;
            PlayerLevel = playerLevel;
            GreenItemShares = greenItemShares;
            BossItemShares = bossItemShares;
            RedItemShares = redItemShares;
            Encounters = encounters;
            TrialArchiveStartIndex = trialArchiveStartIndex;
        }

        internal PantheonChallenge Challenge { get; }
        internal string TitleToken { get; }
        internal string SummaryToken { get; }
        internal uint PlayerLevel { get; }
        /// <summary>
        /// Derived from the challenge's enum value plus one. For example, an underlying value of 2
        /// gives 3 white item shares.
        /// </summary>
        internal int WhiteItemShares => (int)Challenge + 1;
        internal int GreenItemShares { get; }
        internal int BossItemShares { get; }
        internal int RedItemShares { get; }
        internal PantheonEncounterDefinition[] Encounters { get; }
        internal int TrialArchiveStartIndex { get; }
        /// <summary>
        /// For example, 8 encounters with a start index of 3 give 5 trial archive encounters.
        /// </summary>
        internal int TrialArchiveEncounterCount => Encounters.Length - TrialArchiveStartIndex;

        /// <summary>
        /// For the Rain pantheon, looks for the same encounter instance, matched by reference, in
        /// the pantheons listed before the first Rain entry in PantheonModule.Pantheons. It returns
        /// the first owner it finds, so that owner's rules apply. Other challenges, or an encounter
        /// with no earlier owner, return this definition.
        /// </summary>
        internal PantheonDefinition GetEncounterRules(PantheonEncounterDefinition encounter)
        {
            if (Challenge != PantheonChallenge.Rain) return this;
            foreach (PantheonDefinition pantheon in PantheonModule.Pantheons)
            {
                if (pantheon.Challenge == PantheonChallenge.Rain) break;
                foreach (PantheonEncounterDefinition candidate in pantheon.Encounters)
                    if (ReferenceEquals(candidate, encounter)) return pantheon;
            }
            return this;
        }

        internal string GetDisplayName() => Language.GetString(TitleToken);
        internal string GetSummary() => Language.GetString(SummaryToken);
    }

    internal readonly struct PantheonLoadoutChoice : IEquatable<PantheonLoadoutChoice>
    {
        internal PantheonLoadoutChoice(int definitionIndex, PantheonLoadoutDefinitionKind kind)
        {
            DefinitionIndex = definitionIndex;
            Kind = kind;
        }

        internal int DefinitionIndex { get; }
        internal PantheonLoadoutDefinitionKind Kind { get; }
        internal bool IsEquipment => Kind == PantheonLoadoutDefinitionKind.Equipment;
        internal bool IsDrone => Kind == PantheonLoadoutDefinitionKind.Drone;
        public bool Equals(PantheonLoadoutChoice other) => DefinitionIndex == other.DefinitionIndex && Kind == other.Kind;
        public override bool Equals(object obj) => obj is PantheonLoadoutChoice other && Equals(other);
        /// <summary>
        /// Mixes the index with the kind so that equal choices always hash alike, as Equals
        /// requires.
        /// </summary>
        public override int GetHashCode() => DefinitionIndex * 397 ^ (byte)Kind;
    }

    internal sealed class PantheonEliteStatMarker : MonoBehaviour { }
}
