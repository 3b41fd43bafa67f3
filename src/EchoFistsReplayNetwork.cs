/*
 * Carries Uncertain Fists punches into an Echo Resonance recording. RecordPulse captures an
 * attack's hit box pose and damage values; a host records them directly, while a client sends them
 * to the server as a Pulse message. The server handler exists only while a server runs. Receive
 * accepts a pulse only for an object the sending connection owns, and Record stores a callback
 * that later fires the pulse through EchoFistsReplay on the playback body.
 */
using System;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
namespace HurricaneDifficulty;

static class EchoFistsReplayNetwork
{
    const short Message = 19744;

    internal static void Install()
    {
        NetworkManagerSystem.onStartServerGlobal += StartServer;
        NetworkManagerSystem.onStopServerGlobal += StopServer;
        // If a server is already running, its start event has passed, so the handler is registered
        // at once.
        if (NetworkServer.active) StartServer();
    }

    internal static void Uninstall()
    {
        NetworkManagerSystem.onStartServerGlobal -= StartServer;
        NetworkManagerSystem.onStopServerGlobal -= StopServer;
        // Unregisters unconditionally, whether or not a server is active.
        StopServer();
    }

    static void StartServer() => NetworkServer.RegisterHandler(Message, Receive);
    static void StopServer() => NetworkServer.UnregisterHandler(Message);

    internal static void RecordPulse(CharacterBody body, uint attackId, OverlapAttack attack)
    {
        var recorder = body.GetComponent<EchoResonanceRecorder>();
        // Skips when no recorder is recording locally or the group lacks exactly one box, since
        // only one box pose is captured.
        if (!recorder || !recorder.RecordingLocally || !attack.hitBoxGroup || attack.hitBoxGroup.hitBoxes.Length != 1) return;
        var box = attack.hitBoxGroup.hitBoxes[0].transform;
        var pulse = new Pulse {
            Body = body.GetComponent<NetworkIdentity>().netId,
            AttackId = attackId,
            Position = box.position,
            Rotation = box.rotation,
            Scale = box.lossyScale,
            Damage = attack.damage,
            Crit = attack.isCrit,
            Proc = attack.procCoefficient,
            Force = attack.forceVector,
            PushAway = attack.pushAwayForce,
            DamageType = attack.damageType,
            FinalBox = attack.hitBoxGroup.groupName == "PunchLollypop"
        };
        if (NetworkServer.active) Record(recorder, pulse);
        else ClientScene.readyConnection?.Send(Message, pulse);
    }

    static void Receive(NetworkMessage message)
    {
        if (!NetworkServer.active) return;
        var pulse = message.ReadMessage<Pulse>();
        // The connection must own the body named in the pulse, or the pulse is dropped.
        if (message.conn.clientOwnedObjects == null || !message.conn.clientOwnedObjects.Contains(pulse.Body)) return;
        var recording = NetworkServer.FindLocalObject(pulse.Body);
        var recorder = recording ? recording.GetComponent<EchoResonanceRecorder>() : null;
        if (recorder) Record(recorder, pulse);
    }

    static void Record(EchoResonanceRecorder recorder, Pulse pulse)
    {
        // Keeps only pulses the server is recording: all values finite, damage and proc not
        // negative, every scale axis positive.
        if (!recorder.RecordingServer || !pulse.Valid()) return;
        // The callback captures the pulse and fires it later on the playback body, inside that
        // body's EchoResonancePlayback.Attack.
        recorder.Record(body => body.GetComponent<EchoResonancePlayback>().Attack(() => body.GetComponent<EchoFistsReplay>().Fire(pulse)));
    }

    internal sealed class Pulse : MessageBase
    {
        internal NetworkInstanceId Body;
        internal uint AttackId;
        internal Vector3 Position, Scale, Force;
        internal Quaternion Rotation;
        internal float Damage, Proc, PushAway;
        internal bool Crit, FinalBox;
        internal DamageTypeCombo DamageType;

        internal bool Valid() => Finite(Damage) && Damage >= 0f && Finite(Proc) && Proc >= 0f && Finite(PushAway) && Finite(Position.sqrMagnitude) && Finite(Scale.sqrMagnitude) &&
            Scale.x > 0f && Scale.y > 0f && Scale.z > 0f && Finite(Force.sqrMagnitude) && Finite(Rotation.x) && Finite(Rotation.y) && Finite(Rotation.z) && Finite(Rotation.w);
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Deserialize reads these fields back in the same order, so both methods change together.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Body); writer.Write(AttackId); writer.Write(Position); writer.Write(Rotation); writer.Write(Scale);
            writer.Write(Damage); writer.Write(Proc); writer.Write(Force); writer.Write(PushAway); writer.Write(Crit); writer.Write(FinalBox);
            writer.WriteDamageType(DamageType);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Body = reader.ReadNetworkId(); AttackId = reader.ReadUInt32(); Position = reader.ReadVector3(); Rotation = reader.ReadQuaternion(); Scale = reader.ReadVector3();
            Damage = reader.ReadSingle(); Proc = reader.ReadSingle(); Force = reader.ReadVector3(); PushAway = reader.ReadSingle(); Crit = reader.ReadBoolean(); FinalBox = reader.ReadBoolean();
            DamageType = reader.ReadDamageType();
        }
    }
}
