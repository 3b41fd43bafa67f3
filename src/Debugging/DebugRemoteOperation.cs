/*
 * Changes how the remote-operation drone mechanic treats debug-selected characters. The spawn hook
 * records which master is spawning a death drone in shared static state. GetInRemoteOp, the
 * spawn-prefab choice and the handling config all read that state, and so does
 * DebugRemoteOperationBody, whose Awake tags the new body as a death drone. A selected living
 * character that is a remote-op body stops counting as remote-operated, while bodies spawned or
 * flagged as death drones keep the native behaviour. After the catalog loads, marker components
 * are added to controllable prefabs and an audit runs every rule against the drone catalog.
 */
using System;
using System.Linq;
using HG;
using HurricaneDifficulty.DuelPantheon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Debugging
{
    internal static class DebugRemoteOperation
    {
        /// <summary>
        /// Master whose SpawnRemoteOperationDrone call is running, or null outside such a call;
        /// static and shared by every hook in this file.
        /// </summary>
        private static CharacterMaster spawningMaster;

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a destroyed master also reads as false.
        /// </summary>
        internal static bool SpawningDeathDrone => spawningMaster;

        internal static void Install()
        {
            On.RoR2.CharacterMaster.SpawnRemoteOperationDrone += SpawnRemoteDrone;
            On.RoR2.CharacterMaster.GetInRemoteOp += GetInRemoteOp;
            RoR2Application.onLoad += PrepareCatalog;
        }

        internal static void Uninstall()
        {
            On.RoR2.CharacterMaster.SpawnRemoteOperationDrone -= SpawnRemoteDrone;
            On.RoR2.CharacterMaster.GetInRemoteOp -= GetInRemoteOp;
            RoR2Application.onLoad -= PrepareCatalog;
        }

        /// <summary>
        /// Sets the spawning master for the whole original call and restores the earlier value in
        /// finally, even if it throws, so nested or failing spawns never leave a stale master
        /// behind.
        /// </summary>
        private static void SpawnRemoteDrone(
            On.RoR2.CharacterMaster.orig_SpawnRemoteOperationDrone orig,
            CharacterMaster master,
            string bodyName,
            uint money)
        {
            var previous = spawningMaster;
            spawningMaster = master;
            try { orig(master, bodyName, money); }
            finally { spawningMaster = previous; }
        }

        /// <summary>
        /// Adds a DebugRemoteOperationBody to every controllable prefab that lacks one, so every
        /// instance carries the death-drone flag, then runs Audit.
        /// </summary>
        private static void PrepareCatalog()
        {
            foreach (var body in BodyCatalog.allBodyPrefabs.Where(DebugCharacterModule.Controllable))
            {
                if (!body.GetComponent<DebugRemoteOperationBody>())
                    body.AddComponent<DebugRemoteOperationBody>();
            }
            Audit();
        }

        /// <summary>
        /// Combines the native answer with this file's death-drone and selection checks; a
        /// body-less master counts as not a death drone.
        /// </summary>
        private static bool GetInRemoteOp(
            On.RoR2.CharacterMaster.orig_GetInRemoteOp orig,
            CharacterMaster master)
        {
            return ResolveRemoteState(
                orig(master),
                master == spawningMaster,
                IsDeathDrone(master.GetBody()),
                DebugCharacterModule.IsSelectedRunPrefab(master));
        }

        /// <summary>
        /// Never true when the native result is false. With native true, the result is false only
        /// for a living selected body: (true, false, false, true) gives false, and setting any of
        /// the last three to its opposite gives true.
        /// </summary>
        internal static bool ResolveRemoteState(
            bool nativeRemote,
            bool deathSpawn,
            bool deathBody,
            bool selected)
        {
            return nativeRemote && (deathSpawn || deathBody || !selected);
        }

        /// <summary>
        /// While this master's drone spawn is in progress, it keeps its own body prefab and ignores
        /// the selection.
        /// </summary>
        internal static GameObject SelectSpawnPrefab(CharacterMaster master, GameObject selected)
        {
            return master == spawningMaster ? master.bodyPrefab : selected;
        }

        /// <summary>
        /// Runs only when the prefab is itself a drone's remote-op body, meaning its drone index
        /// maps back to the same body index. It pushes the allied default handling with healing
        /// turned on. Audit expects the result to seek targets and to be neither targetable nor
        /// damageable.
        /// </summary>
        internal static void PrepareSelectedBody(CharacterMaster master)
        {
            if (master == spawningMaster || !master.bodyPrefab)
                return;
            var body = master.bodyPrefab.GetComponent<CharacterBody>();
            if (!body)
                return;
            var drone = DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex);
            if (drone == DroneIndex.None ||
                DroneCatalog.GetRemoteOpBodyIndexFromDroneIndex(drone) != body.bodyIndex)
                return;
            var config = new BodyHandlingConfig(body.bodyIndex, BodyHandlingPresetIndex.AlliedDefault);
            config[BodyHandlingOption.CanBeHealed] = true;
            master.PushBodyHandlingConfig(config, master.bodyPrefab, true);
        }

        /// <summary>
        /// The marker's flag wins when present; without a marker it falls back to native remote-op
        /// on a master that lost its body to death.
        /// </summary>
        internal static bool IsDeathDrone(CharacterBody body)
        {
            if (!body)
                return false;
            var marker = body.GetComponent<DebugRemoteOperationBody>();
            return marker ? marker.IsDeathDrone : body.isRemoteOp && body.master && body.master.lostBodyToDeath;
        }

        /// <summary>
        /// Every check runs on an inactive probe, so the added CharacterMaster and the instantiated
        /// children never get Awake. Each drone with a remote-op body prefab is one case. Results
        /// are ANDed into flags and logged as info only if all hold and at least one drone was
        /// tested; an exception is logged as an error.
        /// </summary>
        internal static void Audit()
        {
            var probe = new GameObject("DebugRemoteOperationAudit");
            probe.SetActive(false);
            try
            {
                var master = probe.AddComponent<CharacterMaster>();
                var selected = BodyCatalog.FindBodyPrefab("ClayBossBody");
                master.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
                // No spawn is in progress here, so the selected prefab must win.
                var ordinaryReached =
                    SelectSpawnPrefab(master, selected) == selected;
                var remotePreserved = true;
                var reviveRestored = true;
                var distinctOrigins = true;
                var catalogClassifies = true;
                var handlingRules = true;
                var tested = 0;
                for (var index = 0; index < DroneCatalog.droneCount; index++)
                {
                    if (!DroneCatalog.GetDroneDef((DroneIndex)index).remoteOpBody)
                        continue;
                    var bodyIndex = DroneCatalog.GetRemoteOpBodyIndexFromDroneIndex((DroneIndex)index);
                    if (bodyIndex == BodyIndex.None)
                        continue;
                    var bodyPrefab = BodyCatalog.GetBodyPrefab(bodyIndex);
                    if (!bodyPrefab)
                        continue;
                    master.bodyPrefab = bodyPrefab;
                    PrepareSelectedBody(master);
                    var selectedHandling = master.currentBodyHandlingConfig;
                    handlingRules &=
                        selectedHandling.bodyIndex == bodyIndex &&
                        selectedHandling[BodyHandlingOption.SeekTarget] &&
                        selectedHandling[BodyHandlingOption.CanBeHealed] &&
                        !selectedHandling[BodyHandlingOption.CanBeTargetted] &&
                        !selectedHandling[BodyHandlingOption.CanBeDamaged];
                    // Goes through the installed GetInRemoteOp hook like any caller. With no body
                    // attached, IsDeathDrone is false.
                    var nativeState = master.GetInRemoteOp();
                    catalogClassifies &=
                        nativeState &&
                        !ResolveRemoteState(nativeState, false, false, true) &&
                        ResolveRemoteState(nativeState, true, false, true) &&
                        ResolveRemoteState(nativeState, false, true, true);
                    // Passes a lambda as orig, so nothing is spawned; inside it this master is the
                    // spawning one and must keep the drone prefab before and after reassignment.
                    SpawnRemoteDrone(
                        (requestedMaster, _, __) =>
                        {
                            remotePreserved &= SelectSpawnPrefab(requestedMaster, selected) == bodyPrefab;
                            requestedMaster.bodyPrefab = SelectSpawnPrefab(requestedMaster, selected);
                            remotePreserved &= SelectSpawnPrefab(requestedMaster, selected) == bodyPrefab;
                        },
                        master,
                        bodyPrefab.name,
                        0);
                    // The finally in SpawnRemoteDrone must have cleared the spawning state again.
                    ordinaryReached &= SelectSpawnPrefab(master, selected) == selected && !SpawningDeathDrone;

                    // Awake never ran under the inactive probe, so Initialize sets each flag by
                    // hand. Serializing the death copy into the living copy must then carry the
                    // flag across, as a client's initial sync would.
                    if (bodyPrefab.GetComponent<DebugRemoteOperationBody>())
                    {
                        var life = UnityEngine.Object.Instantiate(bodyPrefab, probe.transform);
                        var death = UnityEngine.Object.Instantiate(bodyPrefab, probe.transform);
                        var living = life.GetComponent<DebugRemoteOperationBody>();
                        var dying = death.GetComponent<DebugRemoteOperationBody>();
                        living.Initialize(false);
                        dying.Initialize(true);
                        distinctOrigins &= !IsDeathDrone(life.GetComponent<CharacterBody>())
                            && IsDeathDrone(death.GetComponent<CharacterBody>());
                        var writer = new NetworkWriter();
                        dying.OnSerialize(writer, true);
                        living.OnDeserialize(new NetworkReader(writer.ToArray()), true);
                        distinctOrigins &= IsDeathDrone(life.GetComponent<CharacterBody>());
                        UnityEngine.Object.DestroyImmediate(life);
                        UnityEngine.Object.DestroyImmediate(death);
                    }

                    // Revival restores the persisted prefab.
                    master.originalBodyPrefab = selected;
                    master.RestoreOriginalBodyPrefab();
                    reviveRestored &= master.bodyPrefab == selected && SelectSpawnPrefab(master, selected) == selected;
                    tested++;
                }
                // Fixed truth-table checks of ResolveRemoteState that do not depend on the
                // catalog.
                var livingSelection = !ResolveRemoteState(true, false, false, true);
                var deathClassification =
                    ResolveRemoteState(true, true, false, true) &&
                    ResolveRemoteState(true, false, true, true) &&
                    ResolveRemoteState(true, false, false, false);
                var normalUnchanged = !ResolveRemoteState(false, false, false, false);
                var valid =
                    tested > 0 && ordinaryReached && remotePreserved && reviveRestored &&
                    distinctOrigins && livingSelection && deathClassification &&
                    normalUnchanged && catalogClassifies && handlingRules;
                var result =
                    $"Debug remote operation audit: drones={tested}, ordinarySelection={ordinaryReached}, " +
                    $"remotePreserved={remotePreserved}, realReviveRestored={reviveRestored}, " +
                    $"distinctOrigins={distinctOrigins}, livingSelection={livingSelection}, " +
                    $"deathStillRemote={deathClassification}, normalUnchanged={normalUnchanged}, " +
                    $"catalogClassification={catalogClassifies}, handlingRules={handlingRules}, valid={valid}.";
                if (valid)
                    DebugCharacterModule.Log.LogInfo(result);
                else
                    DebugCharacterModule.Log.LogError(result);
            }
            catch (Exception ex)
            {
                DebugCharacterModule.Log.LogError($"Debug remote operation audit failed: {ex}");
            }
            finally
            {
                // Destroying the probe also removes any instances still parented to it after a
                // failure.
                UnityEngine.Object.DestroyImmediate(probe);
            }
        }
    }

    /// <summary>
    /// Per-body death-drone flag, set on the server at creation and sent to clients only in the
    /// initial spawn payload.
    /// </summary>
    internal sealed class DebugRemoteOperationBody : NetworkBehaviour
    {
        internal bool IsDeathDrone { get; private set; }

        /// <summary>
        /// True only on the server while a SpawnRemoteDrone call is running, so only bodies created
        /// inside that call are tagged.
        /// </summary>
        private void Awake()
        {
            Initialize(NetworkServer.active && DebugRemoteOperation.SpawningDeathDrone);
        }

        internal void Initialize(bool deathDrone)
        {
            IsDeathDrone = deathDrone;
        }

        /// <summary>
        /// Writes only in the initial state and returns initialState, so the flag is never marked
        /// dirty and later changes are not resent.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (initialState)
                writer.Write(IsDeathDrone);
            return initialState;
        }

        /// <summary>
        /// Ignores delta updates, matching OnSerialize. A death drone received by a client also
        /// gets its Interactor marked as remote-op.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState)
                return;
            Initialize(reader.ReadBoolean());
            if (!IsDeathDrone)
                return;
            var interactor = GetComponent<Interactor>();
            if (interactor)
                interactor.isRemoteOp = true;
        }
    }
}
