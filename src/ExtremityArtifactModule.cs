/*
 * Lets player-team experience grow past the game's natural level cap, up to level 16,777,215,
 * while the Extremity artifact is enabled. ExtremityExperience builds a curve from the game's
 * threshold table: native entries first, then a recurrence up to level 9,999, then a closed form,
 * with Level inverting it by binary search. ExtremityArtifactModule hooks TeamManager on the
 * server to keep a WideExperience total beside the native ulong, one for the team or, under
 * Solitude, one per master. It broadcasts that total in a custom message on each change and every
 * two seconds so clients can apply it. InfinityLevelIL locates a 9999 constant feeding Mathf.Min
 * for IL patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class ExtremityExperience
    {
        /// <summary>
        /// Highest level the curve supports; Level returns it for any value at or above Maximum.
        /// </summary>
        internal const uint LevelCap = 16_777_215;
        /// <summary>
        /// Levels up to this are answered from the precomputed thresholds array; above it AtLevel
        /// computes and caches.
        /// </summary>
        private const uint ExactCap = 9_999;
        internal WideExperience Maximum { get; }
        private readonly BigInteger[] thresholds = new BigInteger[ExactCap + 1];
        /// <summary>
        /// powers[i] holds Growth raised to 2^i; 24 entries suffice because the largest distance,
        /// LevelCap − 9,999 = 16,767,216, fits in 24 bits.
        /// </summary>
        private readonly WideExperience[] powers = new WideExperience[24];
        private readonly Dictionary<uint, WideExperience> cache = new();

        internal ExtremityExperience(ulong[] native)
        {
            // Needs at least three native thresholds and no more than the 10,000 the table holds.
            if (native.Length < 3 || native.Length > thresholds.Length)
                throw new ArgumentException("Invalid native XP table.");
            for (var i = 0; i < native.Length; i++) thresholds[i] = native[i];
            for (var i = native.Length; i < thresholds.Length; i++)
                thresholds[i] = thresholds[i - 1] * 31 / 20 + 20;
            powers[0] = WideExperience.Growth;
            for (var i = 1; i < powers.Length; i++) powers[i] = powers[i - 1] * powers[i - 1];
            // Computed once, after powers is filled, because AtLevel needs powers for levels above
            // 9,999.
            Maximum = AtLevel(LevelCap);
        }

        internal WideExperience AtLevel(uint level)
        {
            // Levels are clamped to 1..LevelCap, so 0 behaves as level 1 and anything larger as
            // the cap.
            level = Math.Min(LevelCap, Math.Max(1u, level));
            if (level <= ExactCap) return thresholds[(int)level];
            if (cache.TryGetValue(level, out var result)) return result;
            // Working on u = 11·t + 400 makes each level above 9,999 a multiplication by Growth,
            // so u is scaled by Growth^distance with square-and-multiply; e.g. distance 5 (binary
            // 101) multiplies by powers[0] and powers[2], Growth^1·Growth^4. Converting back with
            // (u − 400) / 11 and flooring gives the threshold.
            result = thresholds[ExactCap] * 11 + 400;
            var distance = level - ExactCap;
            for (var bit = 0; distance != 0; distance >>= 1, bit++)
                if ((distance & 1) != 0) result *= powers[bit];
            result = ((result - 400) / 11).Floor();
            // Once 128 levels are stored the whole cache is dropped, keeping memory bounded during
            // the many lookups Level's search makes.
            if (cache.Count >= 128) cache.Clear();
            return cache[level] = result;
        }

        internal WideExperience Clamp(WideExperience value) => value > Maximum ? Maximum : value;

        internal uint Level(WideExperience value)
        {
            if (value >= Maximum) return LevelCap;
            var min = 1u;
            // Values within the exact table are searched only over 1..9,999, so they never reach
            // the computed branch.
            var max = value <= thresholds[ExactCap] ? ExactCap : LevelCap;
            while (min < max)
            {
                // Rounding the midpoint up lets min advance when max = min + 1; the search ends on
                // the highest level whose threshold is at most value, or 1 for values below level
                // 1's threshold.
                var middle = (min + max + 1) / 2;
                if (AtLevel(middle) <= value) min = middle;
                else max = middle - 1;
            }
            return min;
        }

        internal float Fraction(WideExperience value)
        {
            value = Clamp(value);
            var level = Level(value);
            // Progress inside the current level as the Ratio of experience past its threshold to
            // the level's width; e.g. thresholds 100 and 200 with value 150 pass 50 and 100. At
            // the cap it is 1.
            return level == LevelCap ? 1 : WideExperience.Ratio(value - AtLevel(level), AtLevel(level + 1) - AtLevel(level));
        }
    }

    internal static class ExtremityArtifactModule
    {
        /// <summary>
        /// Custom message id used both for sending and for the client handler.
        /// </summary>
        private const short MessageType = 19_746;
        internal static ulong NativeMirror(WideExperience value) => value.Mirror(TeamManager.hardExpCap);
        /// <summary>
        /// Per-master totals keyed by network id, used while Solitude is enabled.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, WideExperience> Personal = new();
        /// <summary>
        /// Non-public native setter that SetLevel calls to write the native mirror.
        /// </summary>
        private static readonly MethodInfo SetNativeExperience = typeof(TeamManager).GetMethod("SetTeamExperience", BindingFlags.Instance | BindingFlags.NonPublic);
        private static ExtremityExperience curve;
        private static WideExperience? shared;
        /// <summary>
        /// Nonzero while this module is itself writing the native value; Set then passes calls
        /// straight to the game instead of treating them as a new shared total.
        /// </summary>
        private static int nativeWrite;
        private static NetworkClient client;
        private static float nextSync;
        private static ManualLogSource log;
        internal static bool Active => ArtifactRegistry.IsEnabled(ArtifactRegistry.Extremity);
        private static bool PersonalMode => ArtifactRegistry.IsEnabled(ArtifactRegistry.Solitude);
        /// <summary>
        /// Built lazily from the game's thresholds for levels 0 through naturalLevelCap.
        /// </summary>
        private static ExtremityExperience Curve => curve ??= new(Enumerable.Range(0, (int)TeamManager.naturalLevelCap + 1).Select(i => TeamManager.GetExperienceForLevel((uint)i)).ToArray());
        /// <summary>
        /// Seeded lazily from the native player-team experience at exponent 0, or 0 without a
        /// TeamManager; Clear resets it to null for the next run.
        /// </summary>
        private static WideExperience Shared => shared ??= new WideExperience(TeamManager.instance ? TeamManager.instance.GetTeamExperience(TeamIndex.Player) : 0UL, 0);

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            On.RoR2.TeamManager.GiveTeamExperience += Give;
            On.RoR2.TeamManager.SetTeamExperience += Set;
            On.RoR2.TeamManager.SetTeamLevel += SetLevel;
            On.RoR2.TeamManager.GetTeamLevel += Level;
            On.RoR2.UI.ExpBar.Update += Bar;
            NetworkManagerSystem.onStartClientGlobal += StartClient;
            NetworkManagerSystem.onStopClientGlobal += StopClient;
            RoR2Application.onFixedUpdate += Tick;
            Run.onRunDestroyGlobal += Clear;
            RunArtifactManager.onArtifactEnabledGlobal += ArtifactChanged;
            RunArtifactManager.onArtifactDisabledGlobal += ArtifactChanged;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            On.RoR2.TeamManager.GiveTeamExperience -= Give;
            On.RoR2.TeamManager.SetTeamExperience -= Set;
            On.RoR2.TeamManager.SetTeamLevel -= SetLevel;
            On.RoR2.TeamManager.GetTeamLevel -= Level;
            On.RoR2.UI.ExpBar.Update -= Bar;
            NetworkManagerSystem.onStartClientGlobal -= StartClient;
            NetworkManagerSystem.onStopClientGlobal -= StopClient;
            RoR2Application.onFixedUpdate -= Tick;
            Run.onRunDestroyGlobal -= Clear;
            RunArtifactManager.onArtifactEnabledGlobal -= ArtifactChanged;
            RunArtifactManager.onArtifactDisabledGlobal -= ArtifactChanged;
            RoR2Application.onLoad -= Audit;
            StopClient();
            Clear(null);
        }

        private static void Give(On.RoR2.TeamManager.orig_GiveTeamExperience orig, TeamManager manager, TeamIndex team, ulong amount)
        {
            // Off the server, with the artifact off, under Solitude or for other teams, the game
            // handles the gain unchanged.
            if (!NetworkServer.active || !Active || PersonalMode || team != TeamIndex.Player)
            {
                orig(manager, team, amount);
                return;
            }
            var before = Curve.Level(Shared);
            // The wide total gets the same amount, clamped to Maximum, and the native value still
            // receives the gain inside the nativeWrite guard.
            shared = Curve.Clamp(Shared + amount);
            nativeWrite++;
            try { orig(manager, team, amount); } finally { nativeWrite--; }
            SharedChanged(before);
        }

        private static void Set(On.RoR2.TeamManager.orig_SetTeamExperience orig, TeamManager manager, TeamIndex team, ulong amount)
        {
            if (!NetworkServer.active || !Active || PersonalMode || team != TeamIndex.Player || nativeWrite != 0)
            {
                orig(manager, team, amount);
                return;
            }
            var before = Curve.Level(Shared);
            // A write from outside this module replaces the shared total with the given native
            // amount.
            shared = Curve.Clamp(amount);
            orig(manager, team, amount);
            SharedChanged(before);
        }

        private static void SetLevel(On.RoR2.TeamManager.orig_SetTeamLevel orig, TeamManager manager, TeamIndex team, uint level)
        {
            if (!NetworkServer.active || !Active || team != TeamIndex.Player)
            {
                orig(manager, team, level);
                return;
            }
            var levelExperience = Curve.AtLevel(level);
            // Under Solitude every player's personal total is set to the level's threshold, their
            // master is refreshed and the value is broadcast; the shared total and native
            // experience are left alone.
            if (PersonalMode)
            {
                foreach (var player in PlayerCharacterMasterController.instances)
                    if (player && player.master)
                    {
                        Personal[player.master.netId] = levelExperience;
                        Dirty(player.master);
                        Send(player.master.netId, levelExperience);
                    }
                return;
            }
            var before = Curve.Level(Shared);
            shared = levelExperience;
            nativeWrite++;
            // The native value gets NativeMirror of the threshold rather than the wide value, and
            // nativeWrite keeps Set from overwriting shared with it.
            try { SetNativeExperience.Invoke(manager, new object[] { team, NativeMirror(levelExperience) }); }
            finally { nativeWrite--; }
            SharedChanged(before);
        }

        /// <summary>
        /// Reports the level from the shared wide total, except with the artifact off, under
        /// Solitude, for other teams or when Destiny is enabled, where the game's own level stands.
        /// </summary>
        private static uint Level(On.RoR2.TeamManager.orig_GetTeamLevel orig, TeamManager manager, TeamIndex team) => Active && !PersonalMode && team == TeamIndex.Player && !ArtifactRegistry.IsEnabled(ArtifactRegistry.Destiny) ? Curve.Level(Shared) : orig(manager, team);
        /// <summary>
        /// The first lookup for a master stores seed as its personal total; later seeds are
        /// ignored.
        /// </summary>
        private static WideExperience PersonalExperience(RoR2.CharacterMaster master, ulong seed) => Personal.TryGetValue(master.netId, out var value) ? value : Personal[master.netId] = seed;
        internal static uint PersonalLevel(RoR2.CharacterMaster master, ulong seed) => Curve.Level(PersonalExperience(master, seed));
        internal static float PersonalFraction(RoR2.CharacterMaster master, ulong seed) => Curve.Fraction(PersonalExperience(master, seed));
        /// <summary>
        /// Adds to a master's personal total, clamps it, broadcasts it and returns the native
        /// mirror for the caller to store.
        /// </summary>
        internal static ulong AddPersonal(RoR2.CharacterMaster master, ulong seed, ulong amount)
        {
            var experience = Curve.Clamp(PersonalExperience(master, seed) + amount);
            Personal[master.netId] = experience;
            Send(master.netId, experience);
            return NativeMirror(experience);
        }

        private static void Bar(On.RoR2.UI.ExpBar.orig_Update orig, RoR2.UI.ExpBar bar)
        {
            orig(bar);
            // Runs after the game's update so the fill width from the wide curve overrides the
            // native one.
            if (Active && !PersonalMode && bar.source && bar.source.teamIndex == TeamIndex.Player && bar.fillRectTransform)
                bar.fillRectTransform.anchorMax = new UnityEngine.Vector2(Curve.Fraction(Shared), 1);
        }

        private static void SharedChanged(uint before)
        {
            var after = Curve.Level(Shared);
            if (before != after)
            {
                Dirty(null);
                // Level-up events are fired here only for rises starting at or above the natural
                // cap, and not under Destiny; a single large gain past the cap fires one event
                // however many levels it crosses.
                if (after > before && before >= TeamManager.naturalLevelCap && !ArtifactRegistry.IsEnabled(ArtifactRegistry.Destiny))
                    GlobalEventManager.OnTeamLevelUp(TeamIndex.Player);
            }
            // Only the server broadcasts; on clients this method just refreshes bodies.
            if (NetworkServer.active) Send(NetworkInstanceId.Invalid, Shared);
        }
        private static void Dirty(RoR2.CharacterMaster owner)
        {
            // With an owner only that master is refreshed through SolitudeArtifactModule; with
            // null every player-team body recomputes its level.
            if (owner != null) SolitudeArtifactModule.Dirty(owner);
            else foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player) body.OnTeamLevelChanged();
        }
        private static void ArtifactChanged(RunArtifactManager manager, ArtifactDef artifact) { if (artifact == ArtifactRegistry.Extremity) Dirty(null); }

        /// <summary>
        /// NetworkInstanceId.Invalid as master marks the shared total; any other id names a
        /// master's personal total.
        /// </summary>
        private static void Send(NetworkInstanceId master, WideExperience value) =>
            NetworkServer.SendToAll(MessageType, new ProgressMessage { Master = master, Value = value });
        private static void StartClient(NetworkClient value)
        {
            // Unregisters any previous client first so the handler is not left on a stale
            // connection.
            StopClient();
            client = value;
            client.RegisterHandler(MessageType, Receive);
        }
        private static void StopClient()
        {
            client?.UnregisterHandler(MessageType);
            client = null;
        }
        private static void Clear(Run run)
        {
            shared = null;
            Personal.Clear();
            // Resetting nextSync lets the next run's first fixed update broadcast at once.
            nextSync = 0;
            nativeWrite = 0;
        }
        private static void Tick()
        {
            if (!NetworkServer.active || !Active || Time.fixedTime < nextSync) return;
            // Resends current values every two seconds of fixed time, in addition to the sends
            // made on each change.
            nextSync = Time.fixedTime + 2;
            if (PersonalMode) foreach (var entry in Personal) Send(entry.Key, entry.Value);
            else Send(NetworkInstanceId.Invalid, Shared);
        }

        private sealed class ProgressMessage : MessageBase
        {
            internal NetworkInstanceId Master;
            internal WideExperience Value;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Master);
                // Wire layout: network id, exponent as a 32-bit integer, then the mantissa's
                // BigInteger bytes with a length prefix.
                writer.Write(Value.Exponent);
                var bytes = Value.Mantissa.ToByteArray();
                writer.WriteBytesAndSize(bytes, bytes.Length);
            }

            public override void Deserialize(NetworkReader reader)
            {
                Master = reader.ReadNetworkId();
                var exponent = reader.ReadInt32();
                var bytes = reader.ReadBytesAndSize();
                // Mantissas longer than MaxBytes or exponents outside 0..LevelCap decode to the
                // default value instead of a BigInteger.
                Value = bytes.Length <= WideExperience.MaxBytes && exponent >= 0 && exponent <= (int)ExtremityExperience.LevelCap
                    ? new WideExperience(new BigInteger(bytes), exponent)
                    : default;
            }
        }

        private static void Receive(NetworkMessage message)
        {
            // The host also receives its own SendToAll broadcast; its state is already current, so
            // it is ignored.
            if (NetworkServer.active) return;
            var progress = message.ReadMessage<ProgressMessage>();
            if (progress.Master == NetworkInstanceId.Invalid)
            {
                var before = Curve.Level(Shared);
                // Clamped before use; SharedChanged then refreshes bodies without rebroadcasting
                // because NetworkServer is inactive here.
                shared = Curve.Clamp(progress.Value);
                SharedChanged(before);
                return;
            }
            var value = Curve.Clamp(progress.Value);
            var changed = !Personal.TryGetValue(progress.Master, out var old) || old != value;
            Personal[progress.Master] = value;
            var body = ClientScene.FindLocalObject(progress.Master);
            // Refreshes only when the value differs and the master exists locally; otherwise the
            // value is just stored for later lookups.
            if (changed && body && body.GetComponent<RoR2.CharacterMaster>()) Dirty(body.GetComponent<RoR2.CharacterMaster>());
        }
        private static void Audit()
        {
            // Checks that the curve reproduces every native threshold for levels
            // 1..naturalLevelCap, then round-trips Maximum through ProgressMessage and checks the
            // cap, level 100, the fraction at the cap and the artifact's registration; failure is
            // only logged.
            var nativeMatches = Enumerable.Range(1, (int)TeamManager.naturalLevelCap).All(i => Curve.AtLevel((uint)i) == TeamManager.GetExperienceForLevel((uint)i));
            var writer = new NetworkWriter();
            new ProgressMessage { Value = Curve.Maximum }.Serialize(writer);
            var round = new ProgressMessage();
            round.Deserialize(new NetworkReader(writer.ToArray()));
            var passed = nativeMatches && Curve.Level(Curve.Maximum) == ExtremityExperience.LevelCap &&
                Curve.Level(Curve.AtLevel(100)) == 100 && round.Value == Curve.Maximum && Curve.Fraction(Curve.Maximum) == 1 &&
                ArtifactRegistry.Extremity.artifactIndex != ArtifactIndex.None && ArtifactRegistry.Extremity.smallIconSelectedSprite;
            log.LogInfo($"Extremity audit: nativeCap={TeamManager.naturalLevelCap}, nativeCurvePreserved={nativeMatches}, " +
                        $"cap={ExtremityExperience.LevelCap}, wireBytes={writer.ToArray().Length}, valid={passed}.");
            if (!passed) log.LogError("Extremity experience/registration audit failed.");
        }
    }

    internal static class InfinityLevelIL
    {
        internal static void Tower(MonoMod.Cil.ILContext il, Action<MonoMod.Cil.ILCursor> emit)
        {
            var cursor = new MonoMod.Cil.ILCursor(il);
            // Moves the cursor just past a float 9999 load that must be immediately followed by a
            // Mathf.Min call, so emit inserts code between the constant and the call; if that
            // pattern is absent the method throws rather than patching elsewhere.
            if (!cursor.TryGotoNext(MonoMod.Cil.MoveType.After, i => MonoMod.Cil.ILPatternMatchingExt.MatchLdcR4(i, 9999f)) ||
                !MonoMod.Cil.ILPatternMatchingExt.MatchCallOrCallvirt(cursor.Next, "UnityEngine.Mathf", "Min"))
                throw new InvalidOperationException("Infinity: missing Simulacrum ambient cap before Mathf.Min.");
            emit(cursor);
        }
    }
}
