/*
 * Holds two fixed Void Raid routes, each naming two arenas and two gauntlets, and reorders
 * caller-supplied arrays so the named items come first in route order. OrderArenas and
 * OrderGauntlets both go through Order, which checks that each required name occurs exactly once
 * and then sorts a copy by rank.
 */
using System;

namespace HurricaneDifficulty.Pantheon
{
    // Fixed arena and gauntlet order for each Void Raid route.
    internal sealed class VoidRaidRoute
    {
        internal static readonly VoidRaidRoute PantheonOfVoid = new VoidRaidRoute(
            "RaidGP",
            "RaidDC",
            "Gauntlet1",
            "Gauntlet2");
        internal static readonly VoidRaidRoute PantheonOfRain = new VoidRaidRoute(
            "RaidAL",
            "RaidSG",
            "Gauntlet2",
            "Gauntlet3");

        private VoidRaidRoute(string phaseTwoArena, string phaseThreeArena, string firstGauntlet, string secondGauntlet)
        {
            PhaseTwoArena = phaseTwoArena;
            PhaseThreeArena = phaseThreeArena;
            FirstGauntlet = firstGauntlet;
            SecondGauntlet = secondGauntlet;
        }

        internal string PhaseTwoArena { get; }
        internal string PhaseThreeArena { get; }
        internal string FirstGauntlet { get; }
        internal string SecondGauntlet { get; }

        internal T[] OrderArenas<T>(T[] arenas, Func<T, string> getName)
        {
            return Order(arenas, getName, PhaseTwoArena, PhaseThreeArena);
        }

        internal T[] OrderGauntlets<T>(T[] gauntlets, Func<T, string> getName)
        {
            return Order(gauntlets, getName, FirstGauntlet, SecondGauntlet);
        }

        private static T[] Order<T>(T[] source, Func<T, string> getName, string first, string second)
        {
            foreach (string required in new[] { first, second })
            {
                // The method throws before sorting when a required name is missing or duplicated,
                // so callers never receive a partial order.
                if (Array.FindAll(source, item => getName(item) == required).Length != 1)
                {
                    throw new InvalidOperationException($"Void Raid route requires exactly one '{required}'.");
                }
            }
            // Sorting a clone leaves the caller's array unchanged.
            T[] ordered = (T[])source.Clone();
            Array.Sort(ordered, (left, right) =>
            {
                string leftName = getName(left);
                string rightName = getName(right);
                // The first name ranks 0, the second 1 and all others 2, with ordinal name order
                // breaking ties. For example, with PantheonOfVoid the gauntlets [Gauntlet3,
                // Gauntlet2, Gauntlet1] become [Gauntlet1, Gauntlet2, Gauntlet3].
                int ranked = Rank(leftName).CompareTo(Rank(rightName));
                return ranked == 0 ? StringComparer.Ordinal.Compare(leftName, rightName) : ranked;
                int Rank(string name) => name == first ? 0 : name == second ? 1 : 2;
            });
            return ordered;
        }
    }
}
