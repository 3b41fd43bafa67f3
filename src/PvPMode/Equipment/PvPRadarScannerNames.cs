/*
 * Makes the radar scanner equipment team-private during PvP. On the server, the vanilla scan is
 * replaced by a reveal message sent to each participating teammate. Each client that accepts the
 * message spawns its own local chest scanner and places enemy-colored nameplates over players on
 * enemy PvP teams. Client reveal state lives in static fields and is reset by ClearClientReveal on
 * expiry, a scene or stage change, a team change, client stop, run destroy or Uninstall, while
 * ClientUpdate refreshes or ends the reveal every frame. Pulses from the private scanners are
 * counted so the teleporter hook can stop them from marking the teleporter as discovered on the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PvPMode.Config;
using PvPMode.Teams;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace PvPMode.Equipment
{
    internal static class PvPRadarScannerNames
    {
        /// <summary>
        /// Network message id used both to register the client handler and to send from the server,
        /// so both sides must use the same value.
        /// </summary>
        private const short ScannerRevealMessageType = 19738;
        /// <summary>
        /// Used when the prefab yields no finite positive duration, or when a received duration is
        /// invalid.
        /// </summary>
        private const float FallbackScannerDuration = 10f;
        /// <summary>
        /// Upper bound for durations taken from the prefab or the network; the lower bound is 0.1
        /// seconds.
        /// </summary>
        private const float MaximumAcceptedDuration = 60f;
        /// <summary>
        /// One nameplate object per revealed enemy body; keying by body prevents duplicates on each
        /// refresh.
        /// </summary>
        private static readonly Dictionary<CharacterBody, GameObject> ClientIndicators = new Dictionary<CharacterBody, GameObject>();
        /// <summary>
        /// Local scanner copies spawned for reveals; ClearClientReveal destroys them together.
        /// </summary>
        private static readonly List<GameObject> ClientScanners = new List<GameObject>();
        private static readonly Color EnemyNameColor = new Color(1.0f, 0.12f, 0.08f, 1.0f);

        private static bool installed;
        /// <summary>
        /// Set from the scanner prefab in ResolveVanillaAssets, otherwise keeps the fallback.
        /// </summary>
        private static float scannerDuration = FallbackScannerDuration;
        /// <summary>
        /// Negative infinity means no reveal is active; ClientUpdate relies on it to skip clearing
        /// when there is nothing to clear.
        /// </summary>
        private static float clientRevealEndTime = float.NegativeInfinity;
        /// <summary>
        /// Scene, stage count and team of the active reveal, or -1 when there is none; a mismatch
        /// with the current state ends the reveal.
        /// </summary>
        private static int clientRevealSceneIndex = -1;
        private static int clientRevealStageStamp = -1;
        private static int clientRevealTeamId = -1;
        /// <summary>
        /// Nesting count of ChestRevealer pulses running on private scanners; while it is above
        /// zero, teleporter discovery is blocked.
        /// </summary>
        private static int privateScannerPulseDepth;
        private static GameObject playerIndicatorPrefab;
        private static GameObject chestScannerPrefab;

        internal static void Install()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            ResolveVanillaAssets();
            On.RoR2.EquipmentSlot.FireScanner += EquipmentSlotFireScanner;
            On.RoR2.ChestRevealer.Pulse += ChestRevealerPulse;
            On.RoR2.TeleporterInteraction.TrySetTeleporterIndicatorDiscovered += TeleporterInteractionTrySetTeleporterIndicatorDiscovered;
            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            NetworkManagerSystem.onStopClientGlobal += OnStopClient;
            RoR2Application.onUpdate += ClientUpdate;
            Run.onRunDestroyGlobal += OnRunDestroy;
            // A client already running at install time gets its handler registered here, because
            // onStartClientGlobal will not fire for it.
            NetworkClient existingClient = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
            if (existingClient != null)
            {
                OnStartClient(existingClient);
            }
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            On.RoR2.EquipmentSlot.FireScanner -= EquipmentSlotFireScanner;
            On.RoR2.ChestRevealer.Pulse -= ChestRevealerPulse;
            On.RoR2.TeleporterInteraction.TrySetTeleporterIndicatorDiscovered -= TeleporterInteractionTrySetTeleporterIndicatorDiscovered;
            NetworkManagerSystem.onStartClientGlobal -= OnStartClient;
            NetworkManagerSystem.onStopClientGlobal -= OnStopClient;
            RoR2Application.onUpdate -= ClientUpdate;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            NetworkClient client = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
            // The handler is removed only when a network manager with a client exists.
            client?.UnregisterHandler(ScannerRevealMessageType);
            // Reset so that teleporter discovery is not left blocked after Uninstall.
            privateScannerPulseDepth = 0;
            ClearClientReveal();
        }

        private static void ResolveVanillaAssets()
        {
            playerIndicatorPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/PositionIndicators/PlayerPositionIndicator");
            chestScannerPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/ChestScanner");
            if (!chestScannerPrefab)
            {
                return;
            }

            // Prefers the prefab's destroy timer, then its reveal duration; either value is
            // clamped to 0.1 to 60 seconds, so a 90 second timer becomes 60.
            DestroyOnTimer destroyOnTimer = chestScannerPrefab.GetComponent<DestroyOnTimer>();
            if (destroyOnTimer && IsFinitePositive(destroyOnTimer.duration))
            {
                scannerDuration = Mathf.Clamp(destroyOnTimer.duration, 0.1f, MaximumAcceptedDuration);
                return;
            }

            ChestRevealer chestRevealer = chestScannerPrefab.GetComponent<ChestRevealer>();
            if (chestRevealer && IsFinitePositive(chestRevealer.revealDuration))
            {
                scannerDuration = Mathf.Clamp(chestRevealer.revealDuration, 0.1f, MaximumAcceptedDuration);
            }
        }

        private static void OnStartClient(NetworkClient client)
        {
            client.RegisterHandler(ScannerRevealMessageType, ClientHandleScannerReveal);
        }

        private static void OnStopClient()
        {
            ClearClientReveal();
        }

        private static void OnRunDestroy(Run run)
        {
            ClearClientReveal();
        }

        /// <summary>
        /// Falls back to the vanilla scanner when PvP is off, on clients, or when the user has no
        /// body, no master or no PvP team.
        /// </summary>
        private static bool EquipmentSlotFireScanner(On.RoR2.EquipmentSlot.orig_FireScanner orig, EquipmentSlot slot)
        {
            if (!Plugin.IsPvPModeActive
                || !NetworkServer.active
                || !slot
                || !slot.characterBody
                || !slot.characterBody.master
                || !PvPTeamManager.TryGetTeamId(slot.characterBody.master, out int authorizedTeamId))
            {
                return orig(slot);
            }

            // Reloads the prefabs so that scannerDuration is current before it is sent.
            ResolveVanillaAssets();
            ScannerRevealMessage message = new ScannerRevealMessage
            {
                Duration = SanitizeDuration(scannerDuration),
                Origin = slot.characterBody.corePosition,
                SceneIndex = GetCurrentSceneIndex(),
                StageStamp = Run.instance ? Run.instance.stageClearCount : -1,
                AuthorizedTeamId = authorizedTeamId,
            };

            // Only participating users on the firing user's team receive the reveal; local users
            // are activated directly instead of being sent a message.
            foreach (KeyValuePair<NetworkUser, int> pair in PvPTeamManager.GetAssignments())
            {
                NetworkUser user = pair.Key;
                if (!user || !user.isParticipating || pair.Value != authorizedTeamId)
                {
                    continue;
                }

                if (user.isLocalPlayer)
                {
                    ActivateClientReveal(message);
                    continue;
                }

                NetworkConnection connection = user.connectionToClient;
                connection?.Send(ScannerRevealMessageType, message);
            }

            // Returning true reports the equipment as used, without running the vanilla scan.
            return true;
        }

        private static void ClientHandleScannerReveal(NetworkMessage networkMessage)
        {
            ActivateClientReveal(networkMessage.ReadMessage<ScannerRevealMessage>());
        }

        private static void ActivateClientReveal(ScannerRevealMessage message)
        {
            // Drops messages from another scene or stage, with an out-of-range team or a
            // non-finite origin, or when the local player is not on the authorized team; the
            // host's direct calls get the same checks.
            if (!Plugin.IsPvPModeActive
                || message.SceneIndex != GetCurrentSceneIndex()
                || !Run.instance
                || message.StageStamp != Run.instance.stageClearCount
                || message.AuthorizedTeamId < 0
                || message.AuthorizedTeamId >= PvPTeamRegistry.Count
                || !IsFinite(message.Origin)
                || !TryGetLocalTeamId(out int localTeamId)
                || localTeamId != message.AuthorizedTeamId)
            {
                return;
            }

            // A reveal for a different team replaces the current one instead of merging with it.
            if (clientRevealTeamId >= 0 && clientRevealTeamId != message.AuthorizedTeamId)
            {
                ClearClientReveal();
            }

            SpawnLocalVanillaScanner(message.Origin);
            clientRevealSceneIndex = message.SceneIndex;
            clientRevealStageStamp = message.StageStamp;
            clientRevealTeamId = message.AuthorizedTeamId;
            // Overlapping reveals only extend the end time: with 4 seconds left, a 10 second
            // message moves the end to now plus 10, while a 3 second message leaves it unchanged.
            clientRevealEndTime = Mathf.Max(clientRevealEndTime, Time.time + SanitizeDuration(message.Duration));
            RefreshClientIndicators();
        }

        private static void SpawnLocalVanillaScanner(Vector3 origin)
        {
            if (!chestScannerPrefab)
            {
                ResolveVanillaAssets();
                if (!chestScannerPrefab)
                {
                    return;
                }
            }

            GameObject scanner = Object.Instantiate(
                chestScannerPrefab,
                origin,
                Quaternion.identity);
            scanner.name = "PvP Team-Private ChestScanner";
            // The marker lets ChestRevealerPulse tell these local copies apart from other
            // scanners.
            scanner.AddComponent<PvPTeamPrivateScannerMarker>();
            ClientScanners.Add(scanner);
        }

        private static void ChestRevealerPulse(On.RoR2.ChestRevealer.orig_Pulse orig, ChestRevealer self)
        {
            // Only pulses from revealers on or under a marked private scanner are counted.
            if (!self || !self.GetComponentInParent<PvPTeamPrivateScannerMarker>())
            {
                orig(self);
                return;
            }

            privateScannerPulseDepth++;
            try
            {
                orig(self);
            }
            finally
            {
                // Decremented in finally so that an exception in the pulse still lifts the block;
                // Math.Max keeps the count from going below zero.
                privateScannerPulseDepth = Math.Max(0, privateScannerPulseDepth - 1);
            }
        }

        private static bool TeleporterInteractionTrySetTeleporterIndicatorDiscovered(
            On.RoR2.TeleporterInteraction.orig_TrySetTeleporterIndicatorDiscovered orig,
            TeleporterInteraction self,
            bool newDiscoveredState)
        {
            // While a private pulse runs on the server, discovery requests are refused and report
            // false.
            if (privateScannerPulseDepth > 0 && NetworkServer.active)
            {
                return false;
            }

            return orig(self, newDiscoveredState);
        }

        private static void ClientUpdate()
        {
            // Compares the active reveal with the current scene, stage count and local team; any
            // difference ends it.
            bool sceneChanged = clientRevealSceneIndex != GetCurrentSceneIndex()
                || !Run.instance
                || clientRevealStageStamp != Run.instance.stageClearCount;
            bool localTeamChanged = !TryGetLocalTeamId(out int localTeamId) || localTeamId != clientRevealTeamId;
            if (Time.time >= clientRevealEndTime || !Plugin.IsPvPModeActive || sceneChanged || localTeamChanged)
            {
                // Clears only when something remains, so idle frames do no destroy work.
                if (!float.IsNegativeInfinity(clientRevealEndTime)
                    || ClientIndicators.Count > 0
                    || ClientScanners.Count > 0)
                {
                    ClearClientReveal();
                }
                return;
            }

            RefreshClientIndicators();
        }

        private static void RefreshClientIndicators()
        {
            NetworkUser localUser = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            // A missing local user, or a team other than the reveal team, removes every indicator,
            // because a null team makes RemoveInvalidIndicators drop all entries.
            if (localUser == null
                || !localUser
                || !localUser.master
                || !PvPTeamRegistry.TryGetPvPTeamId(localUser.master.teamIndex, out int localPvPTeamId)
                || localPvPTeamId != clientRevealTeamId)
            {
                RemoveInvalidIndicators(null);
                return;
            }

            TeamIndex localTeam = PvPTeamRegistry.GetTeamIndex(clientRevealTeamId);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Bodies already in the dictionary are skipped, so each enemy gets one nameplate.
                if (ShouldReveal(body, localTeam) && !ClientIndicators.ContainsKey(body))
                {
                    TryCreateVanillaNameplate(body);
                }
            }

            RemoveInvalidIndicators(localTeam);
        }

        private static bool ShouldReveal(CharacterBody body, TeamIndex localTeam)
        {
            // Reveals only player-controlled bodies that have a master and belong to a registered
            // PvP team that is an enemy of the local team; the null check and the Unity truth test
            // together reject destroyed bodies.
            return body != null
                && body
                && body.isPlayerControlled
                && body.master
                && body.teamComponent
                && PvPTeamRegistry.IsPvPTeam(body.teamComponent.teamIndex)
                && PvPRelationService.AreEnemies(localTeam, body.teamComponent.teamIndex);
        }

        private static void TryCreateVanillaNameplate(CharacterBody body)
        {
            if (!playerIndicatorPrefab)
            {
                ResolveVanillaAssets();
                if (!playerIndicatorPrefab)
                {
                    return;
                }
            }

            // The nameplate is parented to the body and is destroyed along with it;
            // RemoveInvalidIndicators then drops the dead entry.
            GameObject nameplateObject = Object.Instantiate(playerIndicatorPrefab, body.gameObject.transform);
            PositionIndicator positionIndicator = nameplateObject.GetComponent<PositionIndicator>();
            Nameplate nameplate = nameplateObject.GetComponent<Nameplate>();
            if (positionIndicator == null
                || !positionIndicator
                || nameplate == null
                || !nameplate)
            {
                // A copy missing either component is destroyed, so no half-built nameplate stays
                // in the scene.
                Object.Destroy(nameplateObject);
                return;
            }

            positionIndicator.targetTransform = body.coreTransform;
            nameplate.baseColor = EnemyNameColor;
            nameplate.combatColor = EnemyNameColor;
            nameplate.Initialize(body);
            ClientIndicators[body] = nameplateObject;
        }

        private static void RemoveInvalidIndicators(TeamIndex? localTeam)
        {
            // Iterates over a copy because entries are removed during the loop.
            foreach (KeyValuePair<CharacterBody, GameObject> entry in ClientIndicators.ToArray())
            {
                CharacterBody body = entry.Key;
                GameObject indicator = entry.Value;
                // With no local team every entry is removed; otherwise an entry goes when its body
                // no longer qualifies or its indicator has been destroyed.
                if (!localTeam.HasValue || !ShouldReveal(body, localTeam.Value) || !indicator)
                {
                    if (indicator)
                    {
                        Object.Destroy(indicator);
                    }
                    ClientIndicators.Remove(body);
                }
            }
        }

        private static void ClearClientReveal()
        {
            clientRevealEndTime = float.NegativeInfinity;
            clientRevealSceneIndex = -1;
            clientRevealStageStamp = -1;
            clientRevealTeamId = -1;
            foreach (GameObject indicator in ClientIndicators.Values)
            {
                if (indicator)
                {
                    Object.Destroy(indicator);
                }
            }
            ClientIndicators.Clear();

            for (int index = 0; index < ClientScanners.Count; index++)
            {
                if (ClientScanners[index])
                {
                    Object.Destroy(ClientScanners[index]);
                }
            }
            ClientScanners.Clear();
        }

        private static bool IsFinitePositive(float value)
        {
            // NaN already fails the greater-than test, and positive infinity is caught by the
            // IsInfinity check.
            return value > 0.0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static float SanitizeDuration(float duration)
        {
            if (!IsFinitePositive(duration))
            {
                // Non-positive, NaN or infinite durations, such as from a malformed message,
                // become 10 seconds, while 0.05 becomes 0.1 and 120 becomes 60.
                return FallbackScannerDuration;
            }

            return Mathf.Clamp(duration, 0.1f, MaximumAcceptedDuration);
        }

        private static int GetCurrentSceneIndex()
        {
            SceneInfo sceneInfo = SceneInfo.instance;
            if (!sceneInfo || !sceneInfo.sceneDef)
            {
                // Returns -1 when no scene info or scene definition is available.
                return -1;
            }

            return (int)sceneInfo.sceneDef.sceneDefIndex;
        }

        private static bool TryGetLocalTeamId(out int teamId)
        {
            // teamId stays -1 when the local user, their master or their PvP team is missing.
            teamId = -1;
            NetworkUser localUser = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            return localUser != null
                && localUser
                && localUser.master
                && PvPTeamRegistry.TryGetPvPTeamId(localUser.master.teamIndex, out teamId);
        }

        /// <summary>
        /// Fields are written and read in the same order, so changing only one side breaks
        /// decoding.
        /// </summary>
        private sealed class ScannerRevealMessage : MessageBase
        {
            internal float Duration;
            internal Vector3 Origin;
            internal int SceneIndex;
            internal int StageStamp;
            internal int AuthorizedTeamId;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Duration);
                writer.Write(Origin);
                writer.Write(SceneIndex);
                writer.Write(StageStamp);
                writer.Write(AuthorizedTeamId);
            }

            public override void Deserialize(NetworkReader reader)
            {
                Duration = reader.ReadSingle();
                Origin = reader.ReadVector3();
                SceneIndex = reader.ReadInt32();
                StageStamp = reader.ReadInt32();
                AuthorizedTeamId = reader.ReadInt32();
            }
        }
    }

    /// <summary>
    /// Empty component that serves only as a tag on locally spawned private scanners.
    /// </summary>
    internal sealed class PvPTeamPrivateScannerMarker : MonoBehaviour
    {
    }
}
