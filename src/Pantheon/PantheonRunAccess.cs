/*
 * Reaches non-public members of RoR2 types through reflection so Pantheon code can set a run's
 * ambient level, pause its stopwatch, fill an inventory's Infusion bonus, zero scene credits,
 * prepare a DirectorCore, read Infinite Tower spawn settings, and start or reroute the Meridian
 * and Void Raid encounters. Every member is looked up once, in static initializers. The three Run
 * members throw there if absent, so the first use of the class fails outright; the rest stay null
 * and each method checks them. Most setters swallow failures and log once per category, while the
 * encounter helpers log every failure and report it through their return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon {
    internal static class PantheonRunAccess {
        /// <summary>
        /// InstanceFlags is a const, so it is already set when these initializers run even though
        /// it is declared below them.
        /// </summary>
        private static readonly PropertyInfo AmbientLevelProperty = typeof(Run).GetProperty("ambientLevel", InstanceFlags)
            ?? throw new MissingMemberException(typeof(Run).FullName, "ambientLevel");
        private static readonly PropertyInfo AmbientLevelFloorProperty = typeof(Run).GetProperty("ambientLevelFloor", InstanceFlags)
            ?? throw new MissingMemberException(typeof(Run).FullName, "ambientLevelFloor");
        private static readonly MethodInfo SetRunStopwatchPausedMethod = typeof(Run).GetMethod("SetRunStopwatchPaused", InstanceFlags, null, new[] { typeof(bool) }, null)
            ?? throw new MissingMethodException(typeof(Run).FullName, "SetRunStopwatchPaused");
        /// <summary>
        /// GetSetMethod(true) also returns a private setter; the field is null if the property or
        /// its setter is absent, and SetInfusionBonus reports that case as a failure.
        /// </summary>
        private static readonly MethodInfo SetInfusionBonusMethod = typeof(Inventory).GetProperty("infusionBonus", InstanceFlags)?.GetSetMethod(true);
        private static readonly FieldInfo SceneMonsterCreditField = typeof(SceneDirector).GetField("monsterCredit", InstanceFlags);
        private static readonly PropertyInfo SceneInteractableCreditProperty = typeof(SceneDirector).GetProperty("interactableCredit", InstanceFlags);
        private static readonly FieldInfo DirectorOccupiedNodesField = typeof(DirectorCore).GetField("occupiedNodes", InstanceFlags);
        private static readonly FieldInfo InfiniteTowerInitialSafeWardField = typeof(InfiniteTowerRun).GetField("initialSafeWardCard", InstanceFlags);
        private static readonly FieldInfo InfiniteTowerSpawnMaxRadiusField = typeof(InfiniteTowerRun).GetField("spawnMaxRadius", InstanceFlags);
        private static readonly MethodInfo DirectorCheckPositionFreeMethod = typeof(DirectorCore).GetMethod("CheckPositionFree", InstanceFlags, null,
            new[] { typeof(NodeGraph), typeof(NodeGraph.NodeIndex), typeof(SpawnCard) }, null);
        private static readonly MethodInfo StartMeridianEventMethod = typeof(MeridianEventTriggerInteraction).GetMethod(
            "HandleInitializeMeridianEvent", InstanceFlags);
        private static readonly FieldInfo VoidRaidFollowingDonutsField = typeof(VoidRaidGauntletController).GetField("followingDonuts", InstanceFlags);
        private static readonly FieldInfo VoidRaidGauntletsField = typeof(VoidRaidGauntletController).GetField("gauntlets", InstanceFlags);
        private static readonly FieldInfo VoidRaidGauntletIndexField = typeof(VoidRaidGauntletController).GetField("gauntletIndex", InstanceFlags);
        private static readonly FieldInfo VoidRaidPhaseEncountersField = typeof(VoidRaidGauntletController).GetField("phaseEncounters", InstanceFlags);
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// One-shot flags so repeated failures write a single error each. directorCoreFailureLogged
        /// is shared by InitializeDirectorCore and IsDirectorPositionFree, so only the first
        /// failure from either one is logged.
        /// </summary>
        private static bool ambientFailureLogged;
        private static bool stopwatchFailureLogged;
        private static bool sceneCreditFailureLogged;
        private static bool directorCoreFailureLogged;

        /// <summary>
        /// Reads the safe ward card and spawn radius from a template run and throws on a missing
        /// field or a null or destroyed card. A null radius becomes 20 and the result is clamped to
        /// at least 1, so a stored 0.5 comes back as 1.
        /// </summary>
        internal static (InteractableSpawnCard card, float radius) GetInfiniteTowerSpawnSettings(InfiniteTowerRun template) {
            if (InfiniteTowerInitialSafeWardField == null || InfiniteTowerSpawnMaxRadiusField == null)
                throw new MissingFieldException(typeof(InfiniteTowerRun).FullName, "initialSafeWardCard/spawnMaxRadius");
            var card = InfiniteTowerInitialSafeWardField.GetValue(template) as InteractableSpawnCard;
            if (!card)
                throw new InvalidOperationException("Infinite Tower's initial safe ward spawn card is missing.");
            object rawRadius = InfiniteTowerSpawnMaxRadiusField.GetValue(template);
            // Convert.ToSingle accepts any numeric boxed type, so an int or double field works as
            // well as a float one.
            float radius = rawRadius == null ? 20f : Convert.ToSingle(rawRadius);
            return (card, Mathf.Max(1f, radius));
        }

        /// <summary>
        /// Gives a DirectorCore an empty occupiedNodes array of the field's own element type when
        /// the field is null; an existing array is left untouched. Errors are swallowed after one
        /// log.
        /// </summary>
        internal static void InitializeDirectorCore(DirectorCore directorCore) {
            try {
                // The field must be an array type, because GetElementType and Array.CreateInstance
                // below depend on it.
                if (DirectorOccupiedNodesField == null || !DirectorOccupiedNodesField.FieldType.IsArray)
                    throw new MissingFieldException(typeof(DirectorCore).FullName, "occupiedNodes");
                if (DirectorOccupiedNodesField.GetValue(directorCore) == null) {
                    Type elementType = DirectorOccupiedNodesField.FieldType.GetElementType()
                        ?? throw new InvalidOperationException("DirectorCore occupiedNodes has no element type.");
                    DirectorOccupiedNodesField.SetValue(directorCore, Array.CreateInstance(elementType, 0));
                }
            } catch (Exception error) {
                if (!directorCoreFailureLogged) {
                    directorCoreFailureLogged = true;
                    PantheonModule.Log.LogError($"Pantheon could not initialize DirectorCore's serialized state: {error}");
                }
            }
        }

        /// <summary>
        /// Fails open: a missing method or any exception counts the node as free. A result that is
        /// not a boxed bool counts as occupied.
        /// </summary>
        internal static bool IsDirectorPositionFree(DirectorCore directorCore, NodeGraph nodeGraph, NodeGraph.NodeIndex node, SpawnCard spawnCard) {
            if (DirectorCheckPositionFreeMethod == null) return true;
            try {
                object result = DirectorCheckPositionFreeMethod.Invoke(directorCore, new object[] { nodeGraph, node, spawnCard });
                return result is bool destinationFree && destinationFree;
            } catch (Exception error) {
                if (!directorCoreFailureLogged) {
                    directorCoreFailureLogged = true;
                    PantheonModule.Log.LogError($"Pantheon could not validate an Infinite Tower spawn node: {error}");
                }
                return true;
            }
        }

        /// <summary>
        /// Writes the same level to both the ambient level and its floor. Convert.ChangeType lets
        /// an int fit whatever numeric type the properties are declared with. If the first write
        /// throws, the floor is not written.
        /// </summary>
        internal static void SetAmbientLevels(Run run, int level) {
            try {
                AmbientLevelProperty.SetValue(run, Convert.ChangeType(level, AmbientLevelProperty.PropertyType));
                AmbientLevelFloorProperty.SetValue(run, Convert.ChangeType(level, AmbientLevelFloorProperty.PropertyType));
            } catch (Exception error) {
                if (!ambientFailureLogged) {
                    ambientFailureLogged = true;
                    PantheonModule.Log.LogError($"Pantheon could not set ambient levels: {error}");
                }
            }
        }

        internal static void SetRunStopwatchPaused(Run run, bool paused) {
            // The method info is never null here because its initializer throws otherwise; errors
            // raised inside the call arrive wrapped in TargetInvocationException.
            try { SetRunStopwatchPausedMethod.Invoke(run, new object[] { paused }); }
            catch (Exception error) {
                if (!stopwatchFailureLogged) {
                    stopwatchFailureLogged = true;
                    PantheonModule.Log.LogError($"Pantheon could not pause its run stopwatch: {error}");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one logs every failure and rethrows it as
        /// InvalidOperationException, so the caller's startup stops instead of continuing with a
        /// wrong bonus.
        /// </summary>
        internal static void SetInfusionBonus(Inventory inventory, uint bonus) {
            // An equal value returns before any reflection, so an already correct inventory never
            // reaches the failure path.
            if (inventory.infusionBonus == bonus) return;
            try {
                if (SetInfusionBonusMethod == null)
                    throw new MissingMethodException(typeof(Inventory).FullName, "set_infusionBonus");
                SetInfusionBonusMethod.Invoke(inventory, new object[] { bonus });
            } catch (Exception error) {
                PantheonModule.Log.LogError($"Pantheon could not fill Infusion's health bonus; encounter startup was stopped: {error}");
                throw new InvalidOperationException("Pantheon could not apply the selected Infusion bonus.", error);
            }
        }

        internal static void ClearSceneCredits(SceneDirector sceneDirector) {
            try {
                // If either member is missing, neither credit is cleared.
                if (SceneMonsterCreditField == null || SceneInteractableCreditProperty == null)
                    throw new MissingFieldException(typeof(SceneDirector).FullName, "scene credits");
                SceneMonsterCreditField.SetValue(sceneDirector, Convert.ChangeType(0, SceneMonsterCreditField.FieldType));
                SceneInteractableCreditProperty.SetValue(sceneDirector, Convert.ChangeType(0, SceneInteractableCreditProperty.PropertyType));
            } catch (Exception error) {
                if (!sceneCreditFailureLogged) {
                    sceneCreditFailureLogged = true;
                    PantheonModule.Log.LogError($"Pantheon could not clear scene credits: {error}");
                }
            }
        }

        /// <summary>
        /// Returns true at once for an already triggered event. Otherwise it invokes the handler
        /// and reports isTriggered afterwards, so a handler that runs without setting the flag
        /// yields false.
        /// </summary>
        internal static bool StartMeridianEvent(MeridianEventTriggerInteraction eventController) {
            try {
                if (eventController.isTriggered) return true;
                if (StartMeridianEventMethod == null)
                    throw new MissingMethodException(typeof(MeridianEventTriggerInteraction).FullName, "HandleInitializeMeridianEvent");
                StartMeridianEventMethod.Invoke(eventController, null);
                return eventController.isTriggered;
            } catch (Exception error) {
                PantheonModule.Log.LogError($"Pantheon could not start the original Prime Meridian encounter: {error}");
                return false;
            }
        }

        internal static VoidRaidGauntletController.GauntletInfo[] GetOpenedVoidRaidGauntlets(VoidRaidGauntletController controller) {
            var gauntlets = VoidRaidGauntletsField?.GetValue(controller) as VoidRaidGauntletController.GauntletInfo[];
            // gauntletIndex is read as the number of gauntlets already opened; a missing or
            // non-int field counts as 0 and yields an empty result.
            int opened = VoidRaidGauntletIndexField?.GetValue(controller) is int completedIndex ? completedIndex : 0;
            if (gauntlets == null || opened <= 0) return Array.Empty<VoidRaidGauntletController.GauntletInfo>();
            // The count is capped at 2 and at the array length. With an index of 3 and two
            // gauntlets, both are copied; with an index of 1, only the first is.
            var result = new VoidRaidGauntletController.GauntletInfo[Math.Min(2, Math.Min(opened, gauntlets.Length))];
            Array.Copy(gauntlets, result, result.Length);
            return result;
        }

        /// <summary>
        /// Collects the combat directors attached to the following donuts. Null donuts and
        /// destroyed directors are skipped, and the set keeps one entry for a director shared by
        /// several donuts. A missing field logs and returns an empty array.
        /// </summary>
        internal static CombatDirector[] GetVoidRaidCapturedDirectors(VoidRaidGauntletController controller) {
            var donuts = VoidRaidFollowingDonutsField?.GetValue(controller) as VoidRaidGauntletController.DonutInfo[];
            if (donuts == null) {
                PantheonModule.Log.LogError("Foregone Conclusion could not find captured-monster directors.");
                return Array.Empty<CombatDirector>();
            }
            var directors = new HashSet<CombatDirector>();
            foreach (var donut in donuts) if (donut != null && donut.combatDirector) directors.Add(donut.combatDirector);
            var result = new CombatDirector[directors.Count];
            directors.CopyTo(result);
            return result;
        }

        internal static bool ConfigureVoidRaidRoute(VoidRaidGauntletController controller, VoidRaidRoute route) {
            // A null route means the controller's own order is kept, which counts as success.
            if (route == null) return true;
            try {
                var donuts = VoidRaidFollowingDonutsField?.GetValue(controller) as VoidRaidGauntletController.DonutInfo[];
                var gauntlets = VoidRaidGauntletsField?.GetValue(controller) as VoidRaidGauntletController.GauntletInfo[];
                var phases = VoidRaidPhaseEncountersField?.GetValue(controller) as ScriptedCombatEncounter[];
                // The later steps index donuts and gauntlets 0 and 1 and phase encounters 1 and 2,
                // and each of those phases needs a first spawn, so anything shorter is rejected
                // before any write.
                if (donuts == null || donuts.Length < 2 || gauntlets == null || gauntlets.Length < 2
                    || phases == null || phases.Length < 3 || !phases[1] || !phases[2]
                    || phases[1].spawns.Length == 0 || phases[2].spawns.Length == 0)
                    throw new InvalidOperationException("Void Raid route data is incomplete.");
                // The route reorders the arenas and gauntlets by name; a missing donut root or
                // gauntlet contributes an empty string.
                var orderedDonuts = route.OrderArenas<VoidRaidGauntletController.DonutInfo>(donuts,
                    donut => donut != null && donut.root ? donut.root.name : string.Empty);
                var orderedGauntlets = route.OrderGauntlets<VoidRaidGauntletController.GauntletInfo>(gauntlets,
                    gauntlet => gauntlet?.gateName ?? string.Empty);
                // Both destinations are checked before anything is written, so a rejected route
                // leaves the controller's arrays as they were. A null entry throws here and is
                // caught as a failure.
                for (int i = 0; i < 2; i++) {
                    if (!orderedDonuts[i].crabPosition || !orderedDonuts[i].returnPoint || !orderedGauntlets[i].exitZone)
                        throw new InvalidOperationException("Selected Void Raid route has incomplete destinations.");
                }
                // The copies write into the controller's own arrays in place. If an ordered array
                // is shorter than the original, Array.Copy throws and the method returns false,
                // possibly after the donut copy has already been applied.
                Array.Copy(orderedDonuts, donuts, donuts.Length);
                Array.Copy(orderedGauntlets, gauntlets, gauntlets.Length);
                // Phase encounter 1 spawns at the first arena's crab position and phase encounter
                // 2 at the second's, matching the new donut order.
                phases[1].spawns[0].explicitSpawnPosition = donuts[0].crabPosition;
                phases[2].spawns[0].explicitSpawnPosition = donuts[1].crabPosition;
                // Each gauntlet's exit zone now sends players to the return point and radius of
                // the donut at the same index.
                for (int i = 0; i < 2; i++) {
                    gauntlets[i].exitZone.explicitDestination = donuts[i].returnPoint;
                    gauntlets[i].exitZone.destinationIdealRadius = donuts[i].returnRadius;
                }
                PantheonModule.Log.LogInfo($"Pantheon fixed Voidling route to {route.FirstGauntlet}/{route.PhaseTwoArena}, then {route.SecondGauntlet}/{route.PhaseThreeArena}.");
                return true;
            } catch (Exception error) {
                PantheonModule.Log.LogError($"Pantheon could not configure the fixed Voidling route: {error}");
                return false;
            }
        }

        /// <summary>
        /// Begins only phase encounter 0 and reports whether it spawned on the server. Errors are
        /// logged every time and returned as false.
        /// </summary>
        internal static bool StartVoidRaidEvent(VoidRaidGauntletController controller) {
            try {
                var phases = VoidRaidPhaseEncountersField?.GetValue(controller) as ScriptedCombatEncounter[];
                if (phases == null || phases.Length < 3 || !phases[0])
                    throw new InvalidOperationException("Void Raid phase encounters are unavailable.");
                phases[0].BeginEncounter();
                return phases[0].hasSpawnedServer;
            } catch (Exception error) {
                PantheonModule.Log.LogError($"Pantheon could not start the original Voidling encounter: {error}");
                return false;
            }
        }

        internal static bool IsVoidRaidPhaseEncounter(VoidRaidGauntletController controller, ScriptedCombatEncounter encounter) {
            var phases = VoidRaidPhaseEncountersField?.GetValue(controller) as ScriptedCombatEncounter[];
            // A null field value, from a missing field or an unset one, counts as not a phase
            // encounter.
            return phases != null && Array.IndexOf(phases, encounter) >= 0;
        }
    }
}
