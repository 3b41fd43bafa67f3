/*
 * While the Stability artifact is on, the server guarantees one interactable from each of five
 * families during scene population: Halcyonite shrine, gold portal statue, drone scrapper, drone
 * combiner and cleansing pool. It also forces Newt shop statues to appear. PopulateScene opens a
 * Population record for the director. GenerateSelection queues one weighted pick per family into
 * it, SelectCard hands those picks out before any normal draw, and OnSpawned records which ones
 * actually spawned. The IL patch keeps the credit loop running while picks remain, raises the
 * placement retry count and forces the trial chance for each forced card. The Newt hooks switch
 * matching toggles on and instantiate any Newt spawn points that the normal pass skipped, using
 * spawnedPoints to know which ones already ran.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class StabilityArtifactModule
    {
        /// <summary>
        /// The families that get a guaranteed pick; None marks a prefab that belongs to no family
        /// and is ignored.
        /// </summary>
        private enum Device { None, Halcyon, Gold, DroneScrapper, DroneCombiner, CleansingPool }
        /// <summary>
        /// State for one PopulateScene call. Current is the forced card that SelectCard is handing
        /// out right now, or null during a normal draw. Pending holds the picks not yet handed out,
        /// Requested holds every pick made, and Spawned holds the picks whose spawn callback fired.
        /// </summary>
        private sealed class Population
        {
            internal readonly SceneDirector Director;
            internal DirectorCard Current;
            internal readonly Queue<DirectorCard> Pending = new Queue<DirectorCard>();
            internal readonly HashSet<DirectorCard> Requested = new HashSet<DirectorCard>();
            internal readonly HashSet<DirectorCard> Spawned = new HashSet<DirectorCard>();
            internal Population(SceneDirector director) { Director = director; }
        }

        private static ManualLogSource log;
        /// <summary>
        /// Set only while a Stability-enabled PopulateScene call is running. Every other hook
        /// checks that it is non-null and that it belongs to the same director, and otherwise falls
        /// through to normal behaviour.
        /// </summary>
        private static Population population;
        /// <summary>
        /// Becomes true only after the IL patch has found all three anchors. Without the budget
        /// override the native loop could stop with picks still queued, so PopulateScene refuses to
        /// start guarantees until this is set.
        /// </summary>
        private static bool populationPatchReady;
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly FieldInfo ToggleObjectsField = typeof(SceneObjectToggleGroup).GetField("allToggleableObjects", InstanceFields);
        private static readonly FieldInfo ActivationsField = typeof(SceneObjectToggleGroup).GetField("activations", InstanceFields);
        private static readonly FieldInfo SpawnGroupsField = typeof(SceneObjectSpawnGroup).GetField("spawnGroups", InstanceFields);
        /// <summary>
        /// The spawnPoints field is looked up on the element type of the spawnGroups array, so it
        /// is read from whatever type each spawn group is.
        /// </summary>
        private static readonly FieldInfo SpawnPointsField = SpawnGroupsField.FieldType.GetElementType().GetField("spawnPoints", InstanceFields);
        /// <summary>
        /// Spawn points that instantiated during the SpawnAllNewtPoints call in progress; null at
        /// all other times, so TrackSpawnPoint records nothing then.
        /// </summary>
        private static HashSet<InstantiatePrefabBehavior> spawnedPoints;

        /// <summary>
        /// The IL patch is registered first, so a missing anchor throws before any On hook exists
        /// and populationPatchReady stays false.
        /// </summary>
        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            IL.RoR2.SceneDirector.PopulateScene += PreserveGuaranteeBudget;
            On.RoR2.SceneDirector.PopulateScene += PopulateScene;
            On.RoR2.SceneDirector.GenerateInteractableCardSelection += GenerateSelection;
            On.RoR2.SceneDirector.SelectCard += SelectCard;
            SceneDirector.onSpawnInteractableServer += OnSpawned;
            InstallNewtHooks();
        }

        /// <summary>
        /// Removes hooks in the reverse order of Install and clears state, so a later Install
        /// starts from nothing.
        /// </summary>
        internal static void Uninstall()
        {
            UninstallNewtHooks();
            SceneDirector.onSpawnInteractableServer -= OnSpawned;
            On.RoR2.SceneDirector.SelectCard -= SelectCard;
            On.RoR2.SceneDirector.GenerateInteractableCardSelection -= GenerateSelection;
            On.RoR2.SceneDirector.PopulateScene -= PopulateScene;
            IL.RoR2.SceneDirector.PopulateScene -= PreserveGuaranteeBudget;
            population = null;
            populationPatchReady = false;
        }

        private static bool Enabled =>
            NetworkServer.active && Run.instance && ArtifactRegistry.IsEnabled(ArtifactRegistry.Stability);

        /// <summary>
        /// The previous population is saved and restored in finally, so a nested call, or an
        /// exception from the native code, never leaves a stale record for the other hooks.
        /// </summary>
        private static void PopulateScene(On.RoR2.SceneDirector.orig_PopulateScene orig, SceneDirector self)
        {
            if (!Enabled || !populationPatchReady)
            {
                orig(self);
                return;
            }

            Population previous = population;
            Population current = new Population(self);
            population = current;

            try
            {
                orig(self);
                // Any card in Requested but not in Spawned was handed out but never spawned,
                // meaning the native placement gave up on it.
                foreach (DirectorCard card in current.Requested)
                {
                    if (!current.Spawned.Contains(card))
                    {
                        log.LogWarning(
                            $"Stability: native placement failed for {card.GetSpawnCard().name}; no valid placement after bounded retries.");
                    }
                }

                log.LogInfo(
                    $"Stability population: scene={SceneInfo.instance?.sceneDef?.cachedName}, eligible={current.Requested.Count}, spawned={current.Spawned.Count}, remainingCredits={self.interactableCredit}.");
            }
            finally
            {
                population = previous;
            }
        }

        /// <summary>
        /// The normal selection is returned unchanged; the only effect is to queue picks. Each
        /// family's eligible cards keep their original weights and are drawn with the stage RNG.
        /// For example, Halcyon cards weighted 1 and 3 give the second card a 75% chance. A family
        /// with no eligible card queues nothing.
        /// </summary>
        private static WeightedSelection<DirectorCard> GenerateSelection(
            On.RoR2.SceneDirector.orig_GenerateInteractableCardSelection orig,
            SceneDirector self)
        {
            WeightedSelection<DirectorCard> normal = orig(self);
            Population current = population;
            if (current == null || current.Director != self)
            {
                return normal;
            }

            var families = new Dictionary<Device, WeightedSelection<DirectorCard>>();
            for (int index = 0; index < normal.Count; index++)
            {
                WeightedSelection<DirectorCard>.ChoiceInfo choice = normal.GetChoice(index);
                DirectorCard card = choice.value;
                // Cards are skipped when they have zero weight, are null or unavailable, are not
                // interactable spawn cards, lack a prefab, or are capped at zero spawns per stage.
                if (choice.weight <= 0f || card == null || !card.IsAvailable()) continue;
                if (!(card.GetSpawnCard() is InteractableSpawnCard spawnCard) ||
                    !spawnCard.prefab || spawnCard.maxSpawnsPerStage == 0) continue;

                // Preserve the normal exclusion rules; Stability guarantees an
                // eligible opportunity, not an artifact override into Sacrifice.
                if (spawnCard.skipSpawnWhenSacrificeArtifactEnabled &&
                    RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Sacrifice))
                {
                    continue;
                }
                // Devotion is handled the same way as Sacrifice: a card that opts out under that
                // artifact is not guaranteed.
                if (spawnCard.skipSpawnWhenDevotionArtifactEnabled &&
                    RunArtifactManager.instance.IsArtifactEnabled(CU8Content.Artifacts.Devotion))
                {
                    continue;
                }
                // On a weekly run, a card with no trial spawn chance would never appear normally,
                // so it is not guaranteed either.
                if (Run.instance.isRunWeekly && spawnCard.prismaticTrialSpawnChance <= 0f)
                {
                    continue;
                }

                Device device = Classify(spawnCard.prefab);
                if (device == Device.None) continue;
                if (!families.TryGetValue(device, out WeightedSelection<DirectorCard> filtered))
                {
                    families.Add(device, filtered = new WeightedSelection<DirectorCard>(8));
                }
                filtered.AddChoice(choice);
            }

            // Exactly one card per family is queued; the dictionary's enumeration order decides
            // the order in which the picks are placed.
            foreach (KeyValuePair<Device, WeightedSelection<DirectorCard>> family in families)
            {
                DirectorCard card = family.Value.Evaluate(Run.instance.stageRng.nextNormalizedFloat);
                current.Pending.Enqueue(card);
                current.Requested.Add(card);
            }
            return normal;
        }

        /// <summary>
        /// Components are checked in this order and the first match wins. A cleansing pool is
        /// recognised either by its behaviour or, failing that, by its purchase name token.
        /// </summary>
        private static Device Classify(GameObject prefab)
        {
            if (prefab.GetComponent<HalcyoniteShrineInteractable>())
            {
                return Device.Halcyon;
            }
            if (prefab.GetComponent<PortalStatueBehavior>() is PortalStatueBehavior portal &&
                portal.portalType == PortalStatueBehavior.PortalType.Goldshores)
            {
                return Device.Gold;
            }
            if (prefab.GetComponent<DroneScrapperController>()) return Device.DroneScrapper;
            if (prefab.GetComponent<DroneCombinerController>()) return Device.DroneCombiner;
            if (prefab.GetComponent<ShrineCleanseBehavior>())
            {
                return Device.CleansingPool;
            }
            if (prefab.GetComponent<PurchaseInteraction>() is PurchaseInteraction purchase &&
                purchase.displayNameToken == "SHRINE_CLEANSE_NAME")
            {
                return Device.CleansingPool;
            }
            return Device.None;
        }

        /// <summary>
        /// While picks are queued, each call returns the next one and ignores deck and maxCost.
        /// Setting Current lets the IL delegates know that a forced card is being placed. Once the
        /// queue is empty, Current becomes null and the normal draw resumes.
        /// </summary>
        private static DirectorCard SelectCard(
            On.RoR2.SceneDirector.orig_SelectCard orig,
            SceneDirector self,
            WeightedSelection<DirectorCard> deck,
            int maxCost)
        {
            Population current = population;
            if (current != null && current.Director == self)
            {
                current.Current = current.Pending.Count > 0 ? current.Pending.Dequeue() : null;
                if (current.Current != null)
                {
                    return current.Current;
                }
            }
            return orig(self, deck, maxCost);
        }

        /// <summary>
        /// Spawned.Add returns false for a card that is already recorded, so each guaranteed card
        /// is logged only once.
        /// </summary>
        private static void OnSpawned(SceneDirector director, GameObject instance, DirectorCard card)
        {
            Population current = population;
            if (current != null && current.Director == director &&
                current.Requested.Contains(card) && current.Spawned.Add(card))
            {
                log.LogInfo(
                    $"Stability guaranteed: {card.GetSpawnCard().name}, cost={card.cost}, remainingCredits={director.interactableCredit}.");
            }
        }

        /// <summary>
        /// Makes three edits to the native PopulateScene. First, the delegate is inserted between
        /// the read of interactableCredit and the constant 0 it is compared against; Ldarg_0
        /// supplies the director. While picks are pending, a credit of 0 becomes 1 so the loop runs
        /// again, and a credit of 5 stays 5. Once the queue is empty the real value passes through,
        /// so the loop exits and native credit deduction is unchanged.
        /// </summary>
        private static void PreserveGuaranteeBudget(ILContext il)
        {
            var cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(
                MoveType.After,
                i => i.MatchCallOrCallvirt<SceneDirector>("get_interactableCredit"),
                i => i.MatchLdcI4(0)))
            {
                throw new InvalidOperationException("Stability: native population budget loop anchor missing.");
            }
            // Insert after the credit is read but before the comparison,
            // preserving normal consumption once a candidate is spawned.
            cursor.Index--;
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<int, SceneDirector, int>>((credit, director) =>
            {
                Population current = population;
                return current != null && current.Director == director && current.Pending.Count > 0
                    ? Math.Max(1, credit)
                    : credit;
            });

            // The first constant 10 in the method is taken as the placement retry count; it
            // becomes 100 only while a forced card is being placed.
            cursor.Index = 0;
            if (!cursor.TryGotoNext(MoveType.After, i => i.MatchLdcI4(10)))
            {
                throw new InvalidOperationException("Stability: native placement retry anchor missing.");
            }
            cursor.EmitDelegate<Func<int, int>>(count => population?.Current != null ? 100 : count);

            cursor.Index = 0;
            // Each read of prismaticTrialSpawnChance is replaced by 1 during a forced placement,
            // so weekly-run gating cannot reject the pick.
            if (!cursor.TryGotoNext(MoveType.After, i => i.MatchLdfld<InteractableSpawnCard>("prismaticTrialSpawnChance")))
            {
                throw new InvalidOperationException("Stability: native trial availability anchor missing.");
            }
            cursor.EmitDelegate<Func<float, float>>(chance => population?.Current != null ? 1f : chance);
            populationPatchReady = true;
            log.LogInfo("Stability native population hooks installed: credit deduction and spawn callbacks preserved.");
        }

        private static void InstallNewtHooks()
        {
            On.RoR2.SceneObjectToggleGroup.Generate += GenerateNewtActivations;
            On.RoR2.SceneObjectSpawnGroup.DoSpawns += SpawnAllNewtPoints;
            On.RoR2.InstantiatePrefabBehavior.InstantiatePrefab += TrackSpawnPoint;
        }

        private static void UninstallNewtHooks()
        {
            On.RoR2.SceneObjectToggleGroup.Generate -= GenerateNewtActivations;
            On.RoR2.SceneObjectSpawnGroup.DoSpawns -= SpawnAllNewtPoints;
            On.RoR2.InstantiatePrefabBehavior.InstantiatePrefab -= TrackSpawnPoint;
            spawnedPoints = null;
        }

        /// <summary>
        /// A Newt statue is a portal statue of the Shop type; a missing prefab counts as no match.
        /// </summary>
        private static bool IsNewtPrefab(GameObject prefab)
        {
            return prefab && prefab.GetComponent<PortalStatueBehavior>() is PortalStatueBehavior portal &&
                   portal.portalType == PortalStatueBehavior.PortalType.Shop;
        }

        /// <summary>
        /// An object counts as a Newt toggle if it is a Newt statue itself, spawns one, or has at
        /// least one child and every child is a Newt toggle. For example, a parent of two Newt
        /// statues counts, but one Newt child plus any other child does not. A leaf with no match
        /// does not count.
        /// </summary>
        private static bool IsNewtToggle(GameObject toggleObject)
        {
            if (!toggleObject)
            {
                return false;
            }
            if (IsNewtPrefab(toggleObject))
            {
                return true;
            }
            if (toggleObject.GetComponent<InstantiatePrefabBehavior>() is InstantiatePrefabBehavior spawnPoint &&
                IsNewtPrefab(spawnPoint.prefab))
            {
                return true;
            }
            if (toggleObject.transform.childCount == 0)
            {
                return false;
            }
            foreach (Transform child in toggleObject.transform)
            {
                if (!IsNewtToggle(child.gameObject))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs after the normal random choice and only turns activations on, so toggles that are
        /// not Newt statues keep whatever state was rolled.
        /// </summary>
        private static void GenerateNewtActivations(On.RoR2.SceneObjectToggleGroup.orig_Generate orig, SceneObjectToggleGroup self)
        {
            orig(self);
            if (!Enabled)
            {
                return;
            }
            var objects = (GameObject[])ToggleObjectsField.GetValue(self);
            var activations = (bool[])ActivationsField.GetValue(self);
            int enabled = 0;
            for (int i = 0; i < objects.Length; i++)
            {
                if (IsNewtToggle(objects[i]))
                {
                    activations[i] = true;
                    enabled++;
                }
            }
            if (enabled > 0)
            {
                log.LogInfo($"Stability Newt toggles: {self.name}, enabled={enabled}.");
            }
        }

        /// <summary>
        /// Runs the normal spawns with a fresh set that TrackSpawnPoint fills, then instantiates
        /// every active Newt point that is not in that set.
        /// </summary>
        private static void SpawnAllNewtPoints(On.RoR2.SceneObjectSpawnGroup.orig_DoSpawns orig, SceneObjectSpawnGroup self)
        {
            if (!Enabled)
            {
                orig(self);
                return;
            }
            HashSet<InstantiatePrefabBehavior> previous = spawnedPoints;
            HashSet<InstantiatePrefabBehavior> normal = new HashSet<InstantiatePrefabBehavior>();
            spawnedPoints = normal;
            try
            {
                orig(self);
                int additional = 0;
                foreach (object group in (Array)SpawnGroupsField.GetValue(self))
                {
                    foreach (InstantiatePrefabBehavior point in (InstantiatePrefabBehavior[])SpawnPointsField.GetValue(group))
                    {
                        if (point && point.isActiveAndEnabled && IsNewtPrefab(point.prefab) && !normal.Contains(point))
                        {
                            // This call also passes through TrackSpawnPoint and is added to the
                            // set, so a point listed in two groups spawns only once.
                            point.InstantiatePrefab();
                            additional++;
                        }
                    }
                }
                if (additional > 0)
                {
                    log.LogInfo($"Stability Newt points: {self.name}, additional={additional}.");
                }
            }
            finally
            {
                spawnedPoints = previous;
            }
        }

        /// <summary>
        /// Records the point only after it has instantiated, and only while SpawnAllNewtPoints has
        /// a set open.
        /// </summary>
        private static void TrackSpawnPoint(On.RoR2.InstantiatePrefabBehavior.orig_InstantiatePrefab orig, InstantiatePrefabBehavior self)
        {
            orig(self);
            spawnedPoints?.Add(self);
        }
    }
}
