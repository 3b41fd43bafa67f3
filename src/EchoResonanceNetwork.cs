/*
 * Carries Echo's primary hitscan shots into the server's resonance recording. FireTap fires the
 * local shot, rebuilds its spread direction from the saved random state, and then either records
 * it directly on a host or sends a Tap message to the server. On the server, Receive accepts the
 * message only for a body owned by the sending connection and passes it to Record. Record rejects
 * non-finite values and stores a closure that fires the shot again from the phantom. The message
 * handler is registered while a server runs, through the start and stop hooks set by Install.
 */
using RoR2;
using RoR2.Networking;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

internal static class EchoResonanceNetwork
{
    /// <summary>
    /// Message id used both to register the server handler and to send from clients, so both ends
    /// must use this same value.
    /// </summary>
    private const short TapMessage = 19743;

    internal static void Install()
    {
        NetworkManagerSystem.onStartServerGlobal += StartServer;
        NetworkManagerSystem.onStopServerGlobal += StopServer;
        // Covers installing while a server is already running, when the start event has already
        // fired.
        if (NetworkServer.active) StartServer();
    }

    internal static void Uninstall()
    {
        NetworkManagerSystem.onStartServerGlobal -= StartServer;
        NetworkManagerSystem.onStopServerGlobal -= StopServer;
        // Unregisters here too, so the handler does not outlive an uninstall made while a server
        // is running.
        StopServer();
    }

    private static void StartServer()
    {
        NetworkServer.RegisterHandler(TapMessage, Receive);
    }

    private static void StopServer()
    {
        NetworkServer.UnregisterHandler(TapMessage);
    }

    // Forwards only an active recording's client-predicted hitscan; inactive play is untouched.
    internal static void FireTap(BulletAttack attack)
    {
        EchoResonanceRecorder recorder = attack.owner.GetComponent<EchoResonanceRecorder>();
        // Without a recorder that is recording locally, the shot fires as usual and nothing is
        // sent.
        if (!recorder || !recorder.RecordingLocally) { attack.Fire(); return; }

        // BulletAttack applies two Unity Range calls for spread during Fire. Mirror those
        // exact calls from the saved random state so the server simulates the same direction.
        Tap tap = new()
        {
            Body = attack.owner.GetComponent<NetworkIdentity>().netId, Origin = attack.origin,
            Damage = attack.damage, Force = attack.force, Crit = attack.isCrit,
            Left = attack.muzzleName == "MuzzleLeft"
        };
        // The generator state is captured before and after the local Fire. Restoring the 'after'
        // state in the finally block leaves the local random sequence exactly where Fire left it.
        var random = UnityEngine.Random.state;
        attack.Fire(); // the ordinary local shot; its state is saved immediately after this call
        var after = UnityEngine.Random.state;
        try
        {
            UnityEngine.Random.state = random;
            // The same two draws, in the same order, that the local shot took from the restored
            // state.
            float angle = UnityEngine.Random.Range(attack.minSpread, attack.maxSpread);
            float rotation = UnityEngine.Random.Range(0f, 360f);
            Vector3 spread = Quaternion.Euler(0f, 0f, rotation) * (Quaternion.Euler(angle, 0f, 0f) * Vector3.forward);
            // The spread vector is split into a vertical part and a horizontal part. For an
            // unspread shot (0,0,1), yaw is atan2(1,0) = 90° minus 90° = 0° and pitch is 0°, so
            // Direction equals aimVector.
            float sourcePitch = spread.y;
            spread.y = 0f;
            float yaw = (Mathf.Atan2(spread.z, spread.x) * Mathf.Rad2Deg - 90f) * attack.spreadYawScale;
            float pitch = Mathf.Atan2(sourcePitch, spread.magnitude) * Mathf.Rad2Deg * attack.spreadPitchScale;
            // Pitch turns the aim about the horizontal axis perpendicular to it, and yaw then
            // turns it about world up; both angles are scaled by the attack's factors.
            tap.Direction = Quaternion.AngleAxis(yaw, Vector3.up)
                * (Quaternion.AngleAxis(pitch, Vector3.Cross(Vector3.up, attack.aimVector)) * attack.aimVector);
        }
        finally { UnityEngine.Random.state = after; }

        // A host records directly. A client sends the message over its ready connection, and sends
        // nothing when it has no connection.
        if (NetworkServer.active) Record(recorder, tap);
        else ClientScene.readyConnection?.Send(TapMessage, tap);
    }

    private static void Receive(NetworkMessage message)
    {
        if (!NetworkServer.active) return;
        var tap = message.ReadMessage<Tap>();
        // This is the server's registered connection, not the client's id value, so one
        // connection cannot spoof another's recorder.
        if (message.conn.clientOwnedObjects == null || !message.conn.clientOwnedObjects.Contains(tap.Body)) return;
        // The id is resolved to the server's own object, and only a body with a recorder records
        // the shot.
        GameObject owner = NetworkServer.FindLocalObject(tap.Body);
        EchoResonanceRecorder recorder = owner ? owner.GetComponent<EchoResonanceRecorder>() : null;
        if (recorder) Record(recorder, tap);
    }

    private static void Record(EchoResonanceRecorder recorder, Tap shot)
    {
        // Non-finite values are rejected. Checking sqrMagnitude catches a NaN or infinite
        // component and also overflow: a component of 1e20 squares to 1e40, past float's maximum,
        // which gives infinity.
        if (!recorder.RecordingServer || !Valid(shot.Damage)
            || shot.Damage < 0f || !Valid(shot.Force) || !Valid(shot.Origin.sqrMagnitude)
            || !Valid(shot.Direction.sqrMagnitude)) return;
        // The closure keeps the shot and, on replay, fires it from the phantom body inside Attack,
        // so ExecutingAttack is true while the bullet is processed.
        recorder.Record(body => body.GetComponent<EchoResonancePlayback>().Attack(() => shot.Fire(body)));
    }

    private static bool Valid(float value)
    {
        return !(float.IsNaN(value) || float.IsInfinity(value));
    }

    /// <summary>
    /// Serialize and Deserialize must write and read the same fields in the same order and types.
    /// </summary>
    private sealed class Tap : MessageBase
    {
        internal NetworkInstanceId Body;
        internal Vector3 Origin, Direction;
        internal float Damage, Force;
        internal bool Crit, Left;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Body); writer.Write(Origin); writer.Write(Direction);
            writer.Write(Damage); writer.Write(Force); writer.Write(Crit); writer.Write(Left);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Body = reader.ReadNetworkId();
            Origin = reader.ReadVector3(); Direction = reader.ReadVector3();
            Damage = reader.ReadSingle(); Force = reader.ReadSingle();
            Crit = reader.ReadBoolean(); Left = reader.ReadBoolean();
        }

        internal void Fire(CharacterBody body)
        {
            // Spread is zero because Direction already carries the spread worked out on the firing
            // side. The muzzle is picked from the Left flag.
            new BulletAttack
            {
                owner = body.gameObject, weapon = body.gameObject,
                origin = Origin, aimVector = Direction,
                damage = Damage, force = Force, isCrit = Crit, minSpread = 0f, maxSpread = 0f,
                allowTrajectoryAimAssist = false, radius = 0.1f, smartCollision = true,
                procCoefficient = EchoUncertainTapState.ProcCoefficient,
                tracerEffectPrefab = EntityStates.Commando.CommandoWeapon.FirePistol2.tracerEffectPrefab,
                hitEffectPrefab = EntityStates.Commando.CommandoWeapon.FirePistol2.hitEffectPrefab,
                muzzleName = Left ? "MuzzleLeft" : "MuzzleRight",
                damageType = new DamageTypeCombo { damageType = DamageType.Generic,
                    damageSource = DamageSource.Primary }
            }.Fire();
        }
    }
}
