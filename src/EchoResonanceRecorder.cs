/*
 * Records a body's movement and actions so that a phantom can replay them. EchoRecordingState runs
 * for one step when the skill fires. It takes the start pose on the authority, syncs it, and calls
 * Begin on each peer, but only the server creates a tape. While tapes exist, FixedUpdate adds a
 * pose each step, spawns the phantom once the window allows it, and drops finished tapes. Skill
 * activations are stored as actions that reactivate the same slot on the phantom. Death or disable
 * cancels all tapes.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class EchoResonanceRecorder : MonoBehaviour
    {
        /// <summary>
        /// Several tapes can be active at once if the skill is used again before an earlier window
        /// ends, and each one receives every recorded action.
        /// </summary>
        private readonly List<EchoResonanceTape> tapes = new List<EchoResonanceTape>();
        private CharacterBody body;
        /// <summary>
        /// Time until which this peer counts itself as recording. Begin only ever extends it, so a
        /// shorter overlapping window does not cut a longer one short.
        /// </summary>
        private float localEnd = float.NegativeInfinity;
        internal object LastEquipmentTarget;

        internal bool RecordingLocally => Time.fixedTime < localEnd;
        internal bool RecordingServer => NetworkServer.active && tapes.Count > 0;

        private void Awake() { body = GetComponent<CharacterBody>(); }
        private void OnEnable() { body.onSkillActivatedServer += SkillActivated; }

        /// <summary>
        /// The action stores the slot rather than the skill, so replay activates the phantom's own
        /// skill in that slot. Special is skipped because that slot holds the recording skills.
        /// </summary>
        private void SkillActivated(GenericSkill skill)
        {
            if (!RecordingServer || skill == null) return;
            SkillSlot slot = body.skillLocator.FindSkillSlot(skill);
            if (slot == SkillSlot.Special) return;
            Record(delegate(CharacterBody phantom)
            {
                GenericSkill copy = phantom.skillLocator.GetSkill(slot);
                if (copy) phantom.OnSkillActivated(copy);
            });
        }

        internal void Begin(Vector3 position, Quaternion rotation, EchoReplayWindow window)
        {
            // This is set on every peer, before the server-only check, so clients also know a
            // recording is running.
            localEnd = Mathf.Max(localEnd, Time.fixedTime + window.Duration);
            if (!NetworkServer.active || !body || !body.healthComponent.alive) return;
            EchoResonanceTape tape = new EchoResonanceTape(window);
            // The first pose is stamped at time 0 but takes the synced start position and
            // rotation; Spawn places the phantom there.
            EchoResonancePose initial = EchoResonancePose.Capture(body, 0f);
            initial.Position = position;
            initial.Rotation = rotation;
            tape.Poses.Add(initial);
            tapes.Add(tape);
            // States already running when recording starts go into this tape only, so the phantom
            // begins in them too.
            foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
                EchoResonanceSkill.RecordState(machine, tape);
        }

        internal void Record(System.Action<CharacterBody> action)
        {
            if (!RecordingServer) return;
            foreach (EchoResonanceTape tape in tapes) tape.Record(action);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || tapes.Count == 0) return;
            // If the body dies or is destroyed, every tape is cancelled and cleared, so tapes that
            // have not spawned a phantom never will.
            if (!body || !body.healthComponent.alive) { CancelRecordings(); return; }
            for (int i = 0; i < tapes.Count; i++)
            {
                EchoResonanceTape tape = tapes[i];
                float elapsed = tape.Elapsed;
                // Pose time is clamped to Duration, so a step that lands past the end is stamped
                // at the end.
                tape.Poses.Add(EchoResonancePose.Capture(body, Mathf.Min(elapsed, tape.Window.Duration)));
                // Spawned prevents a second spawn. For Resonance, spawn and removal happen in the
                // same step because Delay equals Duration.
                if (!tape.Spawned && tape.Window.CanSpawn(elapsed))
                {
                    tape.Spawned = true;
                    EchoResonanceSkill.Spawn(body, tape);
                }
                // The i-- keeps the loop from skipping the tape that shifts into the removed
                // index.
                if (tape.Window.RecordingComplete(elapsed)) tapes.RemoveAt(i--);
            }
        }

        private void CancelRecordings()
        {
            foreach (EchoResonanceTape tape in tapes) tape.Cancelled = true;
            tapes.Clear();
            localEnd = float.NegativeInfinity;
        }

        private void OnDisable()
        {
            if (body) body.onSkillActivatedServer -= SkillActivated;
            CancelRecordings();
            LastEquipmentTarget = null;
            localEnd = float.NegativeInfinity;
        }
    }

    /// <summary>
    /// Skill state that starts a recording and hands back to the main state at once; Window chooses
    /// the timing.
    /// </summary>
    public abstract class EchoRecordingState : BaseSkillState
    {
        private Vector3 origin;
        private Quaternion rotation;
        internal abstract EchoReplayWindow Window { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority samples the start pose. Other peers take origin and rotation from
            // OnDeserialize.
            if (isAuthority)
            {
                origin = gameObject.transform.position;
                rotation = characterDirection ? Quaternion.Euler(characterDirection.pitch, characterDirection.yaw, 0f) : gameObject.transform.rotation;
            }
            // A phantom replaying this state has a playback component and must not start a
            // recording of its own.
            if (!GetComponent<EchoResonancePlayback>())
                GetComponent<EchoResonanceRecorder>()?.Begin(origin, rotation, Window);
            // The state lasts one step, and interrupt priority Any lets any other skill replace
            // it.
            if (isAuthority) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(origin);
            writer.Write(rotation);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            origin = reader.ReadVector3();
            rotation = reader.ReadQuaternion();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
    }

    public sealed class EchoUncertainResonanceState : EchoRecordingState
    {
        internal override EchoReplayWindow Window { get { return EchoReplayWindow.Resonance; } }
    }

    public sealed class EchoUncertainConjunctionState : EchoRecordingState
    {
        internal override EchoReplayWindow Window { get { return EchoReplayWindow.Conjunction; } }
    }
}
