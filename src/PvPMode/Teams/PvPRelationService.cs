/*
 * Classifies game objects and team indices for PvP combat rules, and holds no state. TryResolve
 * goes from an object to its body, its direct master and the top of that master's minion-ownership
 * chain. It then picks a team index and packs all three into a Combatant. AreAllies and AreEnemies
 * compare bare team indices. A team for which PvPTeamRegistry.IsPvPTeam is true is never hostile
 * to the neutral team.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PvPMode.Teams
{
    internal static class PvPRelationService
    {
        /// <summary>
        /// Immutable result of TryResolve: the chosen team, the object's own master, and the top
        /// master of its ownership chain.
        /// </summary>
        internal readonly struct Combatant
        {
            internal Combatant(TeamIndex teamIndex, CharacterMaster directMaster, CharacterMaster rootMaster)
            {
                TeamIndex = teamIndex;
                DirectMaster = directMaster;
                RootMaster = rootMaster;
            }

            internal TeamIndex TeamIndex { get; }
            internal CharacterMaster DirectMaster { get; }
            internal CharacterMaster RootMaster { get; }
            /// <summary>
            /// Uses Unity's implicit bool, so a destroyed master counts as absent and the result is
            /// false.
            /// </summary>
            internal bool IsDirectPlayer => DirectMaster && DirectMaster.playerCharacterMasterController;
            /// <summary>
            /// ResolveRootOwner returns an owner-less master as its own root, so this is false for
            /// such masters and true when an ownership chain leads to another master.
            /// </summary>
            internal bool IsOwnedMinion => DirectMaster && RootMaster && DirectMaster != RootMaster;
        }

        internal static bool AreAllies(TeamIndex a, TeamIndex b)
        {
            // None is never an ally, not even of None.
            return a != TeamIndex.None && a == b;
        }

        internal static bool AreEnemies(TeamIndex a, TeamIndex b)
        {
            if (a == TeamIndex.None || b == TeamIndex.None)
                return false;

            // When a PvP team is involved, the neutral team is never hostile;
            // otherwise differing teams are enemies.
            if (PvPTeamRegistry.IsPvPTeam(a) || PvPTeamRegistry.IsPvPTeam(b))
            {
                if (a == TeamIndex.Neutral || b == TeamIndex.Neutral)
                    return false;
                return a != b;
            }
            return a != b;
        }

        internal static bool TryResolve(GameObject gameObject, out Combatant combatant)
        {
            combatant = default;
            if (!gameObject)
                return false;

            var body = gameObject.GetComponent<CharacterBody>();
            // A body supplies its master; without a body the object itself may be a master. Both
            // the null test and Unity's bool test are used, so a destroyed body also falls
            // through.
            var directMaster = body != null && body ? body.master : gameObject.GetComponent<CharacterMaster>();
            CharacterMaster ownerMaster = ResolveRootOwner(directMaster);

            // Prefer the root owner's PvP team, then the body's team component,
            // then the object's own team.
            TeamIndex teamIndex;
            // A minion takes its root owner's team only when IsPvPTeam accepts that team.
            // Otherwise the body's team component is used, then TeamComponent.GetObjectTeam.
            if (ownerMaster != null && ownerMaster && PvPTeamRegistry.IsPvPTeam(ownerMaster.teamIndex))
                teamIndex = ownerMaster.teamIndex;
            else if (body != null && body && body.teamComponent)
                teamIndex = body.teamComponent.teamIndex;
            else
                teamIndex = TeamComponent.GetObjectTeam(gameObject);

            combatant = new Combatant(teamIndex, directMaster, ownerMaster);
            // The combatant is filled in even when this returns false for TeamIndex.None.
            return teamIndex != TeamIndex.None;
        }

        internal static CharacterMaster ResolveRootOwner(CharacterMaster master)
        {
            if (!master)
                return null;

            // Stops the walk on an ownership cycle. With M owned by A, A by B and B by A, the walk
            // visits M, A and B, then fails to add A again and exits.
            var visited = new HashSet<CharacterMaster>();
            CharacterMaster current = master;
            while (current != null && current && visited.Add(current))
            {
                CharacterMaster parent = current.minionOwnership ? current.minionOwnership.ownerMaster : null;
                if (!parent)
                    return current;
                current = parent;
            }
            // Reached only on a cycle, because a missing parent returns inside the loop. In the
            // example above this returns A.
            return current;
        }
    }
}
