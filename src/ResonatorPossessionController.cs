/*
 * A vehicle seat carries the owner in flight, and on the server each fixed step sweeps the
 * vehicle's last movement for a body that can be possessed, spawns a summon from it, hands the
 * summon the owner's client authority and syncs its network id. Every peer resolves that id in
 * FixedUpdate, pins the vehicle to the summon, hides the vehicle and the owner's hurt boxes, and
 * attaches a camera component so the camera hook treats the owner's network user as the summon's
 * controller. The server ends the session once, through Finish, when the summon, owner or
 * passenger is lost or an outside caller asks for it. Finish ejects the owner at the summon's
 * position and removes the owner's invincibility and the summon. CheckLookInput exercises the
 * camera path on an inactive scratch object.
 */
using BepInEx.Logging;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    // Hands the camera of a possessed summon to the owning player's view.
    internal sealed partial class ResonatorPossessionCamera : MonoBehaviour
    {
        /// <summary>
        /// The player body possessing this summon, set by PreparePossessionLocally.
        /// </summary>
        internal CharacterBody Owner;
        /// <summary>
        /// Makes sure the attach message is logged once per component.
        /// </summary>
        private bool reportedLocalControl;

        /// <summary>
        /// Runs after the original context is built. It rewrites the view only when the target body
        /// carries this component, its owner sits in a possession vehicle, and that vehicle's live
        /// controlled body is this same target, so a dead or ending possession leaves the normal
        /// camera untouched.
        /// </summary>
        internal static void GenerateContext(On.RoR2.CameraRigController.orig_GenerateCameraModeContext orig,
            CameraRigController self, out CameraModes.CameraModeBase.CameraModeContext result)
        {
            orig(self, out result);
            ResonatorPossessionCamera possession = result.targetInfo.body
                ? result.targetInfo.body.GetComponent<ResonatorPossessionCamera>() : null;
            if (!possession || !possession.Owner || !possession.Owner.currentVehicle)
                return;
            ResonatorPossessionController controller = possession.Owner.currentVehicle
                .GetComponent<ResonatorPossessionController>();
            if (!controller || controller.ControlledBody != result.targetInfo.body)
                return;
            NetworkUser owner = possession.Owner.master?.playerCharacterMasterController?.networkUser;
            if (!owner)
                return;
            // The local viewer can be null, and ApplyOwner then marks the view as not
            // viewer-controlled.
            ApplyOwner(ref result.targetInfo, owner, self.localUserViewer?.currentNetworkUser);
            if (result.targetInfo.isViewerControlled && !possession.reportedLocalControl)
            {
                possession.reportedLocalControl = true;
                ResonatorPossessionModule.Log.LogInfo($"Soul Possession camera attached: summon={result.targetInfo.body.bodyIndex}, "
                    + $"viewerControlled={result.targetInfo.isViewerControlled}, owner={owner.netId}.");
            }
        }

        private static void ApplyOwner(ref CameraModes.CameraModeBase.TargetInfo target, NetworkUser owner,
            NetworkUser viewer)
        {
            // Only the user, view angles and control flag change; target and inputBank stay as
            // they are, which the keepsTarget check relies on.
            target.networkUser = owner;
            target.networkedViewAngles = owner.GetComponent<RoR2.Networking.NetworkedViewAngles>();
            // This is true only on the owner's own machine; other players watching the summon get
            // a spectator view.
            target.isViewerControlled = owner && owner == viewer;
        }

        /// <summary>
        /// The yaw, in degrees, that the mode currently holds for this rig.
        /// </summary>
        private static float ReadYaw(CameraModes.CameraModePlayerBasic mode, CameraRigController rig) =>
            ((CameraModes.CameraModePlayerBasic.InstanceData)mode.FindInstanceData(rig)).yaw;

        /// <summary>
        /// Replays the camera flow on a scratch rig. Before an owner is applied, a 7° look input
        /// must leave yaw at 180°, the heading of the minion's backward aim. After MatchState and
        /// ApplyOwner with the owner as viewer, the same input must give 7°, and an empty input
        /// must hold it there. Re-applying the owner with another viewer must keep the owner as
        /// network user but drop viewer control.
        /// </summary>
        internal static bool CheckLookInput()
        {
            GameObject harness = new("SoulPossessionCameraAudit");
            harness.SetActive(false);
            CameraModes.CameraModePlayerBasic mode = new();
            CameraRigController rig = null;
            bool installed = false;
            try
            {
                rig = harness.AddComponent<CameraRigController>();
                GameObject ownerObject = new("Owner");
                ownerObject.transform.SetParent(harness.transform);
                NetworkUser owner = ownerObject.AddComponent<NetworkUser>();
                GameObject otherObject = new("OtherViewer");
                otherObject.transform.SetParent(harness.transform);
                NetworkUser other = otherObject.AddComponent<NetworkUser>();
                GameObject targetObject = new("Minion");
                targetObject.transform.SetParent(harness.transform);
                InputBankTest input = targetObject.AddComponent<InputBankTest>();
                input.aimDirection = Vector3.back;
                CameraModes.CameraModeBase.CameraModeContext result = new()
                {
                    cameraInfo = new CameraModes.CameraModeBase.CameraInfo { cameraRigController = rig },
                    targetInfo = new CameraModes.CameraModeBase.TargetInfo { inputBank = input, target = targetObject }
                };
                // Install creates the per-rig instance data that ReadYaw casts; the installed flag
                // makes sure OnUninstall runs only when this step succeeded.
                mode.OnInstall(rig);
                installed = true;
                var look = new CameraModes.CameraModeBase.ApplyLookInputArgs { lookInput = new Vector2(7f, 0f) };
                mode.ApplyLookInput(ref result, ref look);
                // DeltaAngle compares the angles modulo 360, so a yaw of -180° also passes.
                bool oldFeedback = Mathf.Abs(Mathf.DeltaAngle(ReadYaw(mode, rig), 180f)) < 0.001f;
                CameraState state = new() { rotation = Quaternion.identity };
                mode.MatchState(ref result, ref state);
                ApplyOwner(ref result.targetInfo, owner, owner);
                mode.ApplyLookInput(ref result, ref look);
                bool acceptsLook = Mathf.Abs(Mathf.DeltaAngle(ReadYaw(mode, rig), 7f)) < 0.001f;
                CameraModes.CameraModeBase.ApplyLookInputArgs empty = default;
                mode.ApplyLookInput(ref result, ref empty);
                bool holdsView = Mathf.Abs(Mathf.DeltaAngle(ReadYaw(mode, rig), 7f)) < 0.001f;
                bool keepsTarget = result.targetInfo.target == targetObject && result.targetInfo.inputBank == input;
                ApplyOwner(ref result.targetInfo, owner, other);
                bool spectator = !result.targetInfo.isViewerControlled
                    && result.targetInfo.networkUser == owner;
                bool success = oldFeedback && acceptsLook && holdsView && keepsTarget && spectator;
                string message = "Resonator possession camera audit: " + $"oldFeedback={oldFeedback}, acceptsLook={acceptsLook}, holdsView={holdsView}, keepsTarget={keepsTarget}, spectator={spectator}, valid={success}.";
                if (success)
                    ResonatorPossessionModule.Log.LogInfo(message);
                else
                    ResonatorPossessionModule.Log.LogError(message);
                return success;
            }
            finally
            {
                if (installed)
                    mode.OnUninstall(rig);
                UnityEngine.Object.Destroy(harness);
            }
        }
    }

    // Owns the server-backed flight-and-possession transaction.
    internal sealed class ResonatorPossessionController : NetworkBehaviour
    {
        /// <summary>
        /// Seat on the same object, whose enter and exit events drive the owner bookkeeping.
        /// </summary>
        private VehicleSeat seat;
        private CharacterBody owner;
        private CharacterBody controlled;
        private CharacterMaster summonMaster;
        private HurtBoxGroup hiddenHurtBoxes;
        /// <summary>
        /// Synced to clients; Possessing and the client-side lookup of the summon both derive from
        /// it.
        /// </summary>
        private NetworkInstanceId controlledId = NetworkInstanceId.Invalid;
        /// <summary>
        /// Position at the end of the last fixed step, used as the start of the contact sweep.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// Where the owner is ejected: kept in step with the summon every fixed step and refreshed
        /// once more in Finish.
        /// </summary>
        private Vector3 returnPosition;
        private Quaternion returnRotation;
        /// <summary>
        /// Taken from the summon's ghost controller on the server and synced, so clients initialize
        /// their ghost with the same values.
        /// </summary>
        private float damageMultiplier = 1f;
        private float healthMultiplier = 1f;
        /// <summary>
        /// visualsHidden, protectedOwner and summonStatsReady guard one-shot steps in
        /// PreparePossessionLocally, which runs every fixed step.
        /// </summary>
        private bool visualsHidden;
        private bool protectedOwner;
        /// <summary>
        /// Set once the session is closing; it stops FixedUpdate, and it makes Finish a no-op.
        /// </summary>
        private bool ending;
        /// <summary>
        /// Keeps the passenger-lost check from firing before anyone has entered the seat.
        /// </summary>
        private bool hadPassenger;
        private bool summonStatsReady;
        /// <summary>
        /// Starts at 0, so the first search runs on the first eligible step; after a target is
        /// found it waits 1 second before searching again.
        /// </summary>
        private float retryTimer;

        /// <summary>
        /// Both an id of 0 and Invalid mean no possession.
        /// </summary>
        internal bool Possessing
            => !controlledId.IsEmpty() && controlledId != NetworkInstanceId.Invalid;
        /// <summary>
        /// Returns null while ending or once the summon is missing or dead, which the camera hook
        /// treats as no possession.
        /// </summary>
        internal CharacterBody ControlledBody => ending || !controlled || !controlled.healthComponent.alive
            ? null : controlled;

        void Awake()
        {
            seat = GetComponent<VehicleSeat>();
            seat.onPassengerEnter += PassengerEntered;
            seat.onPassengerExit += PassengerExited;
            // Seeds the sweep start with the spawn position so the first contact sweep has no
            // false motion.
            previousPosition = transform.position;
        }

        private void PassengerEntered(GameObject passenger)
        {
            owner = passenger.GetComponent<CharacterBody>();
            hadPassenger = true;
            if (NetworkServer.active)
                ResonatorPossessionModule.Log.LogInfo($"Soul Possession flight entered: owner={owner.bodyIndex}, "
                    + $"resonance={ResonatorSkillModule.GetResonance(owner)}, possessing={Possessing}.");
        }

        void FixedUpdate()
        {
            if (ending)
                return;
            // Recovers the owner when the seat already holds a passenger but the owner reference
            // is unset.
            if (!owner && seat.currentPassengerBody)
                PassengerEntered(seat.currentPassengerBody.gameObject);
            if (Possessing)
            {
                if (!controlled)
                {
                    // The server and clients keep separate object tables, so the id is looked up
                    // in whichever one is active; clients keep retrying each step until the summon
                    // has spawned locally.
                    GameObject possessedObject = NetworkServer.active
                        ? NetworkServer.FindLocalObject(controlledId) : ClientScene.FindLocalObject(controlledId);
                    if (possessedObject)
                        controlled = possessedObject.GetComponent<CharacterBody>();
                }

                if (controlled)
                {
                    PreparePossessionLocally();
                    returnPosition = controlled.gameObject.transform.position;
                    returnRotation = controlled.gameObject.transform.rotation;
                    // The invisible vehicle follows the summon, so the owner is carried along and
                    // previousPosition tracks the summon while possessing.
                    transform.SetPositionAndRotation(returnPosition, returnRotation);
                    if (NetworkServer.active && (!controlled.healthComponent.alive || !owner
                        || !owner.healthComponent.alive))
                        Finish("summon or owner died");
                }
                else if (NetworkServer.active)
                    Finish("summon body lost");
            }
            else if (NetworkServer.active && owner && seat.hasPassenger)
            {
                retryTimer -= Time.fixedDeltaTime;
                // Searches only while the owner still has at least one unit of resonance.
                if (retryTimer <= 0f && ResonatorSkillModule.GetResonanceUnits(owner) > 0)
                    FindContact();
            }
            // Closes the session once the owner or the passenger is gone, but only after a
            // passenger has actually entered.
            if (NetworkServer.active && hadPassenger && (!owner || !seat.hasPassenger))
                Finish("passenger lost");
            previousPosition = transform.position;
        }

        /// <summary>
        /// Treats the last fixed step's movement as a segment and picks the qualifying body whose
        /// closest point lies earliest along it. Example: moving from (0,0,0) to (10,0,0), a body
        /// at (4,1,0) with radius 1 projects to fraction 0.4 with distance 1 within reach 2.5. A
        /// body at (2,2,0) with radius 0.3 has reach 2.0 and distance exactly 2 at fraction 0.2, so
        /// it wins as the earlier contact.
        /// </summary>
        private void FindContact()
        {
            CharacterBody target = null;
            float best = float.PositiveInfinity;
            Vector3 motion = transform.position - previousPosition;
            float motionSqr = motion.sqrMagnitude;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!candidate || !ResonatorSkillModule.IsPossessionTarget(owner, candidate))
                    continue;
                // With almost no movement the fraction is 0, so the test becomes a simple distance
                // check around the previous position.
                float fraction = motionSqr > 0.0001f
                    ? Mathf.Clamp01(Vector3.Dot(candidate.corePosition - previousPosition, motion) / motionSqr) : 0f;
                // Reach is never below 2.0, even for tiny bodies.
                float reach = Mathf.Max(candidate.radius, 0.5f) + 1.5f;
                if ((candidate.corePosition - (previousPosition + motion * fraction)).sqrMagnitude > reach * reach
                    || fraction >= best)
                    continue;
                target = candidate;
                best = fraction;
            }
            if (!target)
                return;

            // Set before the summon is created, so a failed creation also waits 1 second before
            // the next search.
            retryTimer = 1f;
            CharacterBody summonBody = ResonatorSkillModule.CreatePossessionSummon(target, owner);
            if (!summonBody)
                return;
            summonMaster = summonBody.master;
            summonMaster.gameObject.AddComponent<ResonatorPossessedMinion>();
            controlled = summonBody;
            returnPosition = summonBody.gameObject.transform.position;
            returnRotation = summonBody.gameObject.transform.rotation;
            // Turns off the AI so that only the owner's inputs steer the summon.
            foreach (var ai in summonMaster.GetComponents<global::RoR2.CharacterAI.BaseAI>())
                ai.SetBaseAIEnabled(false);

            ResonatorEchoGhostController ghost = summonMaster.GetComponent<ResonatorEchoGhostController>();
            damageMultiplier = ghost.BaseDamageMultiplier;
            healthMultiplier = ghost.BaseHealthMultiplier;
            // The summon no longer decays on its own; it lasts until CleanupServer kills it.
            ghost.StopNaturalDecayPermanently();

            NetworkIdentity identity = summonBody.GetComponent<NetworkIdentity>();
            NetworkConnection clientOwner = owner.GetComponent<NetworkIdentity>().clientAuthorityOwner;
            // Authority is transferred only when the owner is controlled through a client
            // connection. If the transfer fails, the summon is destroyed and the owner keeps
            // flying.
            if (clientOwner != null && !identity.AssignClientAuthority(clientOwner))
            {
                ResonatorPossessionModule.Log.LogWarning(
                    "Soul Possession: client authority transfer failed; discarded summon and kept flight.");
                summonMaster.TrueKill();
                NetworkServer.Destroy(summonMaster.gameObject);
                controlled = null;
                summonMaster = null;
                return;
            }
            controlledId = identity.netId;
            // Marks the state dirty so the next OnSerialize delta carries the new id and
            // multipliers to clients.
            SetDirtyBit(1u);
            PreparePossessionLocally();
            ResonatorPossessionModule.Log.LogInfo($"Soul Possession started: owner={owner.bodyIndex}, summon={summonBody.bodyIndex}, "
                + $"bodyNetId={controlledId}.");
        }

        /// <summary>
        /// Runs on every peer each step while the summon is known; the guards make each block run
        /// only once per vehicle. The stat block waits until both masters are present, which on
        /// clients can be later than the visual block.
        /// </summary>
        private void PreparePossessionLocally()
        {
            if (!summonStatsReady && controlled && controlled.master && owner && owner.master)
            {
                ResonatorEchoGhostController ghost = controlled.master.GetComponent<ResonatorEchoGhostController>()
                    ?? controlled.master.gameObject.AddComponent<ResonatorEchoGhostController>();
                ghost.Initialize(owner.master, damageMultiplier, healthMultiplier, false);
                controlled.MarkAllStatsDirty();
                (controlled.GetComponent<ResonatorPossessionCamera>() ?? controlled.gameObject
                    .AddComponent<ResonatorPossessionCamera>()).Owner = owner;
                summonStatsReady = true;
            }
            if (!visualsHidden)
            {
                visualsHidden = true;
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>()) renderer.enabled = false;
                foreach (Collider collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
                Rigidbody body = GetComponent<Rigidbody>();
                if (body)
                {
                    body.velocity = Vector3.zero;
                    body.isKinematic = true;
                }
                // Exit teleport is turned off so that Finish alone decides where the owner lands.
                seat.handleExitTeleport = false;
                if (owner && owner.modelLocator && owner.modelLocator.modelTransform)
                {
                    hiddenHurtBoxes = owner.modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
                    if (hiddenHurtBoxes)
                        hiddenHurtBoxes.hurtBoxesDeactivatorCounter += 1;
                }
                if (controlled)
                {
                    CameraTargetParams cameraParams = controlled.GetComponent<CameraTargetParams>();
                    if (!cameraParams) cameraParams = controlled.gameObject.AddComponent<CameraTargetParams>();
                    // An existing camera setup on the summon is kept; the owner's camera setup is
                    // copied only when the summon has none.
                    if (!cameraParams.cameraParams)
                    {
                        CameraTargetParams originalParams = owner ? owner.GetComponent<CameraTargetParams>() : null;
                        if (originalParams)
                            cameraParams.cameraParams = originalParams.cameraParams;
                    }
                    if (owner)
                        controlled.gameObject.AddComponent<ResonanceHudOverlayController>().SetResonanceSource(owner);
                }
            }
            // Invincibility is added only on the server and only once, and CleanupServer removes
            // it once.
            if (NetworkServer.active && owner && !protectedOwner)
            {
                protectedOwner = true;
                owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
        }

        /// <summary>
        /// Runs on the server only, and only once. The owner is teleported to the summon's last
        /// pose and then ejected there, with a plain eject as a fallback if the first one leaves
        /// them seated. Afterwards the summon is removed and the vehicle object is destroyed.
        /// </summary>
        private void Finish(string reason)
        {
            if (ending || !NetworkServer.active)
                return;
            ending = true;
            if (controlled)
            {
                returnPosition = controlled.gameObject.transform.position;
                returnRotation = controlled.gameObject.transform.rotation;
            }
            if (Possessing && owner && seat.hasPassenger)
            {
                TeleportHelper.TeleportGameObject(owner.gameObject, returnPosition);
                seat.EjectPassenger(returnPosition, returnRotation);
                if (seat.hasPassenger)
                    seat.EjectPassenger();
            }
            else if (seat.hasPassenger)
                seat.EjectPassenger();
            // Ejecting can already have run CleanupServer through PassengerExited; its guards make
            // this second call do nothing more.
            CleanupServer();
            NetworkServer.Destroy(gameObject);
            ResonatorPossessionModule.Log.LogInfo("Soul Possession ended: " + reason + ".");
        }

        /// <summary>
        /// Runs on every peer, so the owner's hurt boxes come back everywhere; only the server
        /// marks the session as ending and removes the summon here.
        /// </summary>
        private void PassengerExited(GameObject passenger)
        {
            if (passenger && passenger.TryGetComponent(out SeekerController seeker))
                seeker.doesExitVehicle = true;
            RestoreHurtBoxes();
            if (!NetworkServer.active)
                return;
            ending = true;
            CleanupServer();
        }

        /// <summary>
        /// Safe to call repeatedly: the buff is removed only while protectedOwner is set, and
        /// summonMaster is cleared before the kill so the summon is killed and destroyed only once.
        /// </summary>
        private void CleanupServer()
        {
            if (protectedOwner && owner)
            {
                protectedOwner = false;
                owner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            if (summonMaster)
            {
                CharacterMaster summon = summonMaster;
                summonMaster = null;
                summon.TrueKill();
                NetworkServer.Destroy(summon.gameObject);
            }
        }

        /// <summary>
        /// Unsubscribes from the seat and undoes the local and server side effects even if the
        /// object is destroyed without going through Finish.
        /// </summary>
        void OnDestroy()
        {
            if (seat)
            {
                seat.onPassengerEnter -= PassengerEntered;
                seat.onPassengerExit -= PassengerExited;
            }
            RestoreHurtBoxes();
            if (NetworkServer.active)
                CleanupServer();
        }

        /// <summary>
        /// Nulling the group after lowering the counter keeps repeated calls from lowering it
        /// twice.
        /// </summary>
        private void RestoreHurtBoxes()
        {
            if (hiddenHurtBoxes)
                hiddenHurtBoxes.hurtBoxesDeactivatorCounter -= 1;
            hiddenHurtBoxes = null;
        }

        /// <summary>
        /// Both entry points go through Finish, so calling them on a client has no effect.
        /// </summary>
        internal void EndForResonance() => Finish("Resonance exhausted");
        internal void HitWorld() { Finish("flight collided with world"); }

        /// <summary>
        /// Deltas are sent only after SetDirtyBit, while an initial state is always written; the
        /// field order must match OnDeserialize and the audit's ReadSnapshot.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState && syncVarDirtyBits == 0)
                return false;
            writer.Write(controlledId);
            writer.Write(damageMultiplier);
            writer.Write(healthMultiplier);
            return true;
        }

        /// <summary>
        /// Always reads all three values, so every packet must carry the full layout.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            controlledId = reader.ReadNetworkId();
            damageMultiplier = reader.ReadSingle();
            healthMultiplier = reader.ReadSingle();
        }
    }

    /// <summary>
    /// Declares no members, so it behaves exactly like Sojourn under its own type.
    /// </summary>
    internal sealed class ResonatorPossessionState : global::EntityStates.Seeker.Sojourn { }

    // Marks a summon master that is under player possession.
    internal sealed class ResonatorPossessedMinion : MonoBehaviour { }
}
