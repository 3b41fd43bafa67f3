/*
 * Builds the Foregone Conclusion route's assets once at registration. It creates a networked
 * run-state prefab and two shop-portal clones, each with its own spawn card: an entry portal fixed
 * on the void raid scene and a continuation portal whose destination is filled in on the server
 * when it spawns. It also makes a tinted orb visual from the lunar teleporter model.
 * ForegoneConclusionPortalPlacement uses the entry card to place a portal on a free ground node
 * near a teleporter, away from other exits.
 */
using System;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty.Routes
{
    /// <summary>
    /// Every property stays null until Register runs, so Register must come before any spawn, hook
    /// or audit reads them.
    /// </summary>
    internal static class ForegoneConclusionPortalContent
    {
        internal static GameObject RunStatePrefab { get; private set; }
        internal static GameObject OrbPrefab { get; private set; }
        internal static InteractableSpawnCard PortalCard { get; private set; }
        internal static InteractableSpawnCard ContinuationCard { get; private set; }
        internal static ExpansionDef VoidExpansion { get; private set; }

        internal static void Register()
        {
            VoidExpansion = Load<ExpansionDef>("RoR2/DLC1/Common/DLC1.asset");
            // The true argument registers the prefab for networking, which lets the route module
            // NetworkServer.Spawn copies of it.
            RunStatePrefab = PrefabAPI.CreateEmptyPrefab("ResonatorsForegoneConclusionRunState", true);
            RunStatePrefab.AddComponent<ForegoneConclusionRunState>();
            var shop = Load<GameObject>("RoR2/Base/PortalShop/PortalShop.prefab");
            var entry = PrefabAPI.InstantiateClone(
                shop, "ResonatorsForegoneConclusionPortal", true);
            var entryExit = entry.GetComponent<SceneExitController>();
            entryExit.destinationScene = Load<SceneDef>("RoR2/DLC1/voidraid/voidraid.asset");
            // With useRunNextStageScene off, the exit uses the fixed destinationScene above
            // instead of the run's planned next stage.
            entryExit.useRunNextStageScene = false;
            entryExit.isAlternatePath = false;
            // The marker component is how the route module's ExitFinished tells this entry portal
            // apart from any other shop portal.
            entry.AddComponent<ForegoneConclusionPortalMarker>();
            entry.GetComponent<GenericInteraction>().contextToken =
                "RESONATORS_FOREGONE_PORTAL_CONTEXT";
            HurricaneDifficulty.Pantheon.ForegoneConclusionVisuals.Tint(entry);
            // The vanilla card is copied so that changing prefab and name does not alter the
            // shared shop portal card.
            PortalCard = UnityEngine.Object.Instantiate(
                Load<InteractableSpawnCard>("RoR2/Base/PortalShop/iscShopPortal.asset"));
            PortalCard.name = "iscForegoneConclusionPortal";
            PortalCard.prefab = entry;
            PortalCard.occupyPosition = true;
            var continuation = PrefabAPI.InstantiateClone(
                shop, "ResonatorsForegoneContinuationPortal", true);
            var exit = continuation.GetComponent<SceneExitController>();
            // Left null on purpose: ForegoneConclusionContinuationPortal.Awake sets the real
            // destination on the server each time the portal spawns.
            exit.destinationScene = null;
            exit.useRunNextStageScene = false;
            exit.isAlternatePath = false;
            continuation.GetComponent<GenericInteraction>().contextToken =
                "RESONATORS_FOREGONE_CONTINUE";
            continuation.AddComponent<ForegoneConclusionContinuationPortal>();
            HurricaneDifficulty.Pantheon.ForegoneConclusionVisuals.Tint(continuation);
            // Cloned from PortalCard so it inherits the same placement settings, including
            // occupyPosition; only name and prefab differ.
            ContinuationCard = UnityEngine.Object.Instantiate(PortalCard);
            ContinuationCard.name = "iscForegoneConclusionContinuationPortal";
            ContinuationCard.prefab = continuation;
            var teleporter = Load<GameObject>("RoR2/Base/Teleporters/LunarTeleporter Variant.prefab");
            Transform orb = teleporter.GetComponent<ModelLocator>().modelTransform
                .GetComponent<ChildLocator>().FindChild("ShopPortalIndicator")
                .Find("SmallOrb");
            // Registration fails with an explicit error if the orb child is missing, instead of
            // leaving OrbPrefab null for later callers.
            if (!orb) throw new InvalidOperationException(
                "Primordial teleporter orb visual was not found.");
            // False skips network registration; the orb is only a local visual.
            OrbPrefab = PrefabAPI.InstantiateClone(orb.gameObject,
                "ForegoneConclusionPortalOrb", false);
            HurricaneDifficulty.Pantheon.ForegoneConclusionVisuals.Tint(OrbPrefab);
        }

        /// <summary>
        /// Blocks until the addressable load finishes. The cast to object makes this a plain
        /// reference check, and a missing asset becomes an exception that names the path.
        /// </summary>
        private static T Load<T>(string path) where T : UnityEngine.Object
        {
            var result = Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
            if ((object)result == null) throw new InvalidOperationException(
                "Missing route asset: " + path);
            return result;
        }
    }

    internal sealed class ForegoneConclusionPortalMarker : MonoBehaviour { }

    internal sealed class ForegoneConclusionContinuationPortal : MonoBehaviour
    {
        /// <summary>
        /// Server only. The destination falls back in three steps: the scene saved when the entry
        /// portal was taken, then the run's next stage, then the first stage-order-1 scene the run
        /// can pick. Each step skips voidraid so the portal cannot lead back into the raid. If no
        /// scene passes the last filter, Enumerable.First throws.
        /// </summary>
        private void Awake()
        {
            if (!UnityEngine.Networking.NetworkServer.active || !Run.instance) return;
            var destination = ForegoneConclusionRunState.Instance?.ContinuationScene;
            if (!destination || destination.baseSceneName == "voidraid")
                destination = Run.instance.nextStageScene;
            if (!destination || destination.baseSceneName == "voidraid")
                destination = System.Linq.Enumerable.First(SceneCatalog.allStageSceneDefs,
                    scene => scene.stageOrder == 1 && Run.instance.CanPickStage(scene));
            GetComponent<SceneExitController>().destinationScene = destination;
            HurricaneDifficulty.Pantheon.PantheonModule.Log.LogInfo(
                "Foregone Conclusion continuation portal: destination=" + destination.baseSceneName + ".");
        }
    }

    internal static class ForegoneConclusionPortalPlacement
    {
        /// <summary>
        /// Resolved once, when the type initialises. If the private method is absent, the exception
        /// surfaces on first use of this class.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckFree =
            typeof(DirectorCore).GetMethod("CheckPositionFree",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?? throw new System.MissingMethodException("DirectorCore.CheckPositionFree");

        /// <summary>
        /// Searches nodes 10 to 40 units from the teleporter, then widens to 70. Nodes are drawn at
        /// random without replacement, and a node is rejected if the director reports it occupied
        /// or it lies within PortalSeparation of an exit in the teleporter's scene. Returns the
        /// spawned portal, or null if both rings run out.
        /// </summary>
        internal static GameObject TrySpawn(TeleporterInteraction teleporter, Xoroshiro128Plus rng)
        {
            var card = ForegoneConclusionPortalContent.PortalCard;
            var director = DirectorCore.instance;
            if (!director ||
                !SceneInfo.instance) return null;
            var graph = SceneInfo.instance.GetNodeGraph(card.nodeGraphType);
            if (!graph) return null;
            var center = teleporter.gameObject.transform.position;
            var exits = UnityEngine.Object.FindObjectsOfType<SceneExitController>();
            foreach (float maxDistance in new[] { 40f, 70f })
            {
                var nodes = graph.FindNodesInRangeWithFlagConditions(
                    center, 10f, maxDistance, (HullMask)(1 << (int)card.hullSize),
                    card.requiredFlags, card.forbiddenFlags, true);
                while (nodes.Count > 0)
                {
                    int index = rng.RangeInt(0, nodes.Count);
                    var node = nodes[index];
                    nodes.RemoveAt(index);
                    if (!graph.GetNodePosition(node, out Vector3 position) ||
                        !(bool)CheckFree.Invoke(director, new object[] { graph, node, card }))
                        continue;
                    bool clear = true;
                    foreach (var exit in exits)
                    {
                        if (!exit ||
                            exit.gameObject.scene != teleporter.gameObject.scene) continue;
                        var distance = exit.gameObject.transform.position - position;
                        // Height is ignored, so only horizontal distance counts. With
                        // PortalSeparation 10, an exit offset (6, 3, 8) gives a squared distance
                        // of 100, which is not below 100, so the node stays clear.
                        distance.y = 0f;
                        if (distance.sqrMagnitude < ForegoneConclusionProgress.PortalSeparation * ForegoneConclusionProgress.PortalSeparation) { clear = false; break; }
                    }
                    if (!clear) continue;
                    var spawned = director.TrySpawnObject(new DirectorSpawnRequest(card,
                        new DirectorPlacementRule
                        {
                            placementMode = DirectorPlacementRule.PlacementMode.Direct, position = position
                        }, rng));
                    if (spawned)
                    {
                        // The node is marked occupied so later director spawns avoid it.
                        director.AddOccupiedNode(graph, node);
                        return spawned;
                    }
                }
            }
            return null;
        }
    }
}
