/*
 * Plays a recorded tape back on a puppet body on the server, and defines the tape and the pose
 * snapshots it holds. Begin gives the playback a tape and its source body. Each FixedUpdate maps
 * the tape's elapsed time through its replay window, moves the puppet to the interpolated pose and
 * runs the actions now due. It removes body and master when the window completes or playback
 * becomes invalid. Recorded actions run inside Attack or Equipment, which set the Executing flags
 * while they run.
 */
using KinematicCharacterController;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

// Replays a recorded tape on the server: pose snapshots are interpolated and the
// recorded actions are drained at their recorded times.
internal sealed class EchoResonancePlayback : MonoBehaviour
{
    private CharacterBody body;
    private CharacterMaster master;
    private EchoResonanceTape tape;
    private CharacterBody source;
    /// <summary>
    /// Only moves forward, so poses must be in ascending time order; if time went backwards, the
    /// clamp in ApplyPose would hold the puppet at the current pose.
    /// </summary>
    private int poseIndex;
    /// <summary>
    /// cloak mirrors whether this component has added the Cloak buff, so each add is paired with
    /// one remove; destroying stops teardown from running twice.
    /// </summary>
    private bool cloak, destroying;
    /// <summary>
    /// The scene at Begin; any later scene change ends playback.
    /// </summary>
    private SceneDef scene;
    private Vector3 lastClientPosition;
    private bool hasClientPosition;

    /// <summary>
    /// True while a replayed action runs through Attack. Nested calls restore the outer value on
    /// exit.
    /// </summary>
    internal bool ExecutingAttack { get; private set; }
    internal bool ExecutingEquipment { get; private set; }

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        // No locomotion system may write, sweep, or alter collision for the puppet.
        CharacterMotor motor = GetComponent<CharacterMotor>();
        // Both the CharacterMotor and its kinematic motor are disabled, yet ApplyPose still places
        // the body through the motor.
        if (motor) { motor.enabled = false; if (motor.Motor) motor.Motor.enabled = false; }
        CharacterDirection direction = GetComponent<CharacterDirection>();
        if (direction) direction.enabled = false;
        foreach (Collider collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
    }

    internal void Begin(EchoResonanceTape recording, CharacterBody source)
    {
        // The master is kept so it can be destroyed with the body, and ApplyPose(0) moves the
        // puppet to the first pose straight away.
        tape = recording; this.source = source; master = body.master;
        scene = SceneCatalog.mostRecentSceneDef; ApplyPose(0f);
    }

    private void FixedUpdate()
    {
        // Playback runs only on the server, and it stops once the tape is cleared or teardown has
        // begun.
        if (!NetworkServer.active || tape == null || destroying) return;
        // Ends early on cancellation, a scene change or the run ending. For a streaming window it
        // also ends when the source body is gone or dead.
        if (tape.Cancelled || SceneCatalog.mostRecentSceneDef != scene || !Run.instance
                || (tape.Window.IsStreaming && (!source || !source.healthComponent.alive)))
        { Finish(); return; }
        float captured = tape.Elapsed;
        // Elapsed recording time is mapped through the window to playback time. Poses and actions
        // both use this one value, so they stay in step.
        float time = tape.Window.PlaybackTime(captured);
        ApplyPose(time);
        tape.Actions.Drain(time, action => Replay(action));
        if (tape.Window.PlaybackComplete(captured)) Finish();
    }

    // Clients derive the puppet's velocity from its observed per-frame position change.
    private void Update()
    {
        // Server frames and zero-delta frames are skipped; the second case avoids dividing by
        // zero.
        if (NetworkServer.active || !body || !body.characterMotor || Time.deltaTime <= 0f) return;
        Vector3 position = gameObject.transform.position;
        // The first frame only stores the position. For example, a 0.5-unit move over 0.02 s gives
        // a speed of 25 units per second.
        if (hasClientPosition)
            body.characterMotor.velocity = (position - lastClientPosition) / Time.deltaTime;
        lastClientPosition = position;
        hasClientPosition = true;
    }

    private void Replay(Action<CharacterBody> action)
    {
        // Catching here keeps one throwing action from escaping into Drain and FixedUpdate.
        try { action(body); }
        catch (Exception error)
        {
            EchoSurvivorModule.Log.LogWarning($"Echo phantom skipped a failed replay action: {error}");
        }
    }

    private void ApplyPose(float time)
    {
        // With no poses the puppet stays where it is.
        if (tape == null || tape.Poses.Count == 0) return;
        while (poseIndex + 1 < tape.Poses.Count && tape.Poses[poseIndex + 1].Time <= time) poseIndex++;
        // At the last pose 'to' equals 'from', which gives t = 0 and holds that pose.
        var from = tape.Poses[poseIndex]; var to = tape.Poses[Mathf.Min(poseIndex + 1, tape.Poses.Count - 1)];
        // Fraction between the two pose times: with 'from' at 1.0 s, 'to' at 1.2 s and time at
        // 1.05 s, t = 0.25.
        float t = to.Time > from.Time ? Mathf.Clamp01((time - from.Time) / (to.Time - from.Time)) : 0f;
        Vector3 position = Vector3.Lerp(from.Position, to.Position, t);
        Quaternion rotation = Quaternion.Slerp(from.Rotation, to.Rotation, t);
        if (body.characterMotor && body.characterMotor.Motor)
        {
            body.characterMotor.Motor.SetPosition(position);
            body.characterMotor.Motor.SetRotation(rotation);
            body.characterMotor.velocity = Vector3.Lerp(from.Velocity, to.Velocity, t);
            // Grounded, sprinting and cloak are on/off values, so they come from the earlier pose
            // instead of being blended.
            body.characterMotor.netIsGrounded = from.Grounded;
        }
        // The transform is set as well, so the object's position matches even when there is no
        // motor.
        gameObject.transform.SetPositionAndRotation(position, rotation);
        body.inputBank.aimDirection = Vector3.Slerp(from.Aim, to.Aim, t);
        body.inputBank.moveVector = Vector3.Lerp(from.Move, to.Move, t);
        if (body.characterDirection) body.characterDirection.forward = rotation * Vector3.forward;
        body.isSprinting = from.Sprinting;
        // The buff changes only on a transition, so this component adds at most one Cloak stack.
        if (cloak != from.Cloaked)
        {
            cloak = from.Cloaked;
            if (cloak) body.AddBuff(RoR2Content.Buffs.Cloak);
            else body.RemoveBuff(RoR2Content.Buffs.Cloak);
        }
    }

    internal void Attack(Action action)
    {
        // The previous value is restored so that a nested Attack, such as the one inside
        // Equipment, does not clear the outer flag.
        bool previous = ExecutingAttack; ExecutingAttack = true;
        try { action(); }
        finally { ExecutingAttack = previous; }
    }

    internal void Equipment(Action action)
    {
        // Equipment runs through Attack, so both flags are true while the action runs.
        ExecutingEquipment = true;
        try { Attack(action); }
        finally { ExecutingEquipment = false; }
    }

    private void Finish()
    {
        // The destroying flag makes Finish run once, and clearing the tape also halts FixedUpdate.
        if (destroying) return; destroying = true; tape = null;
        NetworkServer.Destroy(gameObject);
        if (master) NetworkServer.Destroy(master.gameObject);
    }

    private void OnDestroy()
    {
        tape = null;
        // If the body is destroyed other than through Finish, its master is still removed on the
        // server.
        if (NetworkServer.active && !destroying && master) NetworkServer.Destroy(master.gameObject);
    }
}

/// <summary>
/// Holds one recording: the action timeline, the pose list and the fixed time at which recording
/// started.
/// </summary>
internal sealed class EchoResonanceTape
{
    internal readonly EchoResonanceTimeline<Action<CharacterBody>> Actions;
    internal readonly EchoReplayWindow Window;
    internal readonly List<EchoResonancePose> Poses = new();
    /// <summary>
    /// Fixed time, like Elapsed, so recorded times advance per physics step.
    /// </summary>
    internal readonly float Started = Time.fixedTime;
    internal bool Spawned, Cancelled;
    internal EchoResonanceTape(EchoReplayWindow window)
    {
        Window = window;
        // The action timeline is sized to the window's duration.
        Actions = new EchoResonanceTimeline<Action<CharacterBody>>(window.Duration);
    }
    internal float Elapsed => Time.fixedTime - Started;
    /// <summary>
    /// Each action is stamped with the time since the tape started.
    /// </summary>
    internal void Record(Action<CharacterBody> action) { Actions.Add(Elapsed, action); }
}

internal struct EchoResonancePose
{
    internal float Time; internal Vector3 Position, Aim, Move, Velocity; internal Quaternion Rotation;
    internal bool Grounded, Sprinting, Cloaked;
    /// <summary>
    /// Rotation is rebuilt from the direction component's pitch and yaw with zero roll when that
    /// component exists, and is otherwise taken from the transform. Velocity falls back to zero
    /// when there is no motor.
    /// </summary>
    internal static EchoResonancePose Capture(CharacterBody body, float time) => new()
    {
        Time = time, Position = body.gameObject.transform.position,
        Rotation = body.characterDirection ? Quaternion.Euler(body.characterDirection.pitch, body.characterDirection.yaw, 0f) : body.gameObject.transform.rotation,
        Aim = body.inputBank.aimDirection, Move = body.inputBank.moveVector,
        Velocity = body.characterMotor ? body.characterMotor.velocity : Vector3.zero,
        Grounded = body.characterMotor && body.characterMotor.isGrounded,
        Sprinting = body.isSprinting, Cloaked = body.HasBuff(RoR2Content.Buffs.Cloak)
    };
}
