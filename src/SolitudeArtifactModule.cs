/*
 * Keeps a separate experience total for each player, in place of the shared team pool, while the
 * Solitude artifact is enabled. Install hooks the game's gold and experience paths so that rewards
 * are routed to the player who earned them. Most reward paths reach that player through minion
 * ownership, while team gold or XP reaching TeamMoney or TeamExperience goes to whoever
 * WithRecipient last set. The server keeps the totals in Experience and sends them to clients in
 * ProgressMessage packets, both on each change and every two seconds. During RecalculateStats the
 * team-level query is answered with the body owner's personal level, and the experience bar is
 * redrawn to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HurricaneDifficulty;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class SolitudeArtifactModule
    {
        private static bool Active => ArtifactRegistry.IsEnabled(ArtifactRegistry.Solitude);
        /// <summary>
        /// Network message id used both by the server's SendToAll calls and by the handler
        /// registered in StartClient, so both ends must agree on it.
        /// </summary>
        private const short MessageType = 19745;
        /// <summary>
        /// Personal experience totals keyed by the player master's netId. The server writes them in
        /// Add, and clients mirror them in Receive.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, ulong> Experience = [];
        /// <summary>
        /// Player who should receive team-wide gold or XP during the reward call currently wrapped
        /// by WithRecipient. It is null outside such a call.
        /// </summary>
        private static CharacterMaster recipient;
        /// <summary>
        /// Owning player of the body whose stats are being recalculated. Level reads it to answer
        /// with that player's personal level.
        /// </summary>
        private static CharacterMaster statSource;
        /// <summary>
        /// Set only while Award runs the original method, so that Pending can drop the team pending
        /// award it would queue.
        /// </summary>
        private static bool personalAward;
        private static NetworkClient client;
        private static Hook costHook;
        private static float nextSync;

        /// <summary>
        /// Every IL and On hook added here has a matching removal in Uninstall, so additions must
        /// be mirrored there.
        /// </summary>
        internal static void Install()
        {
            IL.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate += Conversion;
            IL.RoR2.InfiniteTowerWaveController.OnFinishedServer += Conversion;
            On.RoR2.DeathRewards.OnKilledServer += Killed;
            On.RoR2.BarrelInteraction.OnInteractionBegin += Barrel;
            On.RoR2.MoneyPickup.OnTriggerStay += MoneyPickup;
            On.RoR2.CharacterMaster.GiveMoney_uint_bool += GiveMoney;
            On.RoR2.TeamManager.GiveTeamMoney_TeamIndex_uint += TeamMoney;
            On.RoR2.ExperienceManager.AwardExperience += Award;
            On.RoR2.ExperienceManager.AddPendingAward += Pending;
            On.RoR2.CharacterMaster.GiveExperience += GiveExperience;
            On.RoR2.TeamManager.GiveTeamExperience += TeamExperience;
            On.RoR2.CharacterBody.RecalculateStats += Stats;
            On.RoR2.TeamManager.GetTeamLevel += Level;
            On.RoR2.UI.ExpBar.Update += Bar;
            // There is no On event for this static method, so a RuntimeDetour Hook wraps it with
            // Cost. Uninstall disposes that hook.
            costHook = new(typeof(TeamManager).GetMethod(nameof(TeamManager.AdjustCostForLongstandingSolitude),
                BindingFlags.Public | BindingFlags.Static), (Func<Func<CostTypeIndex, int, CharacterBody, int>, CostTypeIndex, int, CharacterBody, int>)Cost);
            NetworkManagerSystem.onStartClientGlobal += StartClient;
            NetworkManagerSystem.onStopClientGlobal += StopClient;
            RoR2Application.onFixedUpdate += Tick;
            Run.onRunDestroyGlobal += Clear;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall()
        {
            IL.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate -= Conversion;
            IL.RoR2.InfiniteTowerWaveController.OnFinishedServer -= Conversion;
            On.RoR2.DeathRewards.OnKilledServer -= Killed;
            On.RoR2.BarrelInteraction.OnInteractionBegin -= Barrel;
            On.RoR2.MoneyPickup.OnTriggerStay -= MoneyPickup;
            On.RoR2.CharacterMaster.GiveMoney_uint_bool -= GiveMoney;
            On.RoR2.TeamManager.GiveTeamMoney_TeamIndex_uint -= TeamMoney;
            On.RoR2.ExperienceManager.AwardExperience -= Award;
            On.RoR2.ExperienceManager.AddPendingAward -= Pending;
            On.RoR2.CharacterMaster.GiveExperience -= GiveExperience;
            On.RoR2.TeamManager.GiveTeamExperience -= TeamExperience;
            On.RoR2.CharacterBody.RecalculateStats -= Stats;
            On.RoR2.TeamManager.GetTeamLevel -= Level;
            On.RoR2.UI.ExpBar.Update -= Bar;
            costHook?.Dispose();
            costHook = null;
            NetworkManagerSystem.onStartClientGlobal -= StartClient;
            NetworkManagerSystem.onStopClientGlobal -= StopClient;
            RoR2Application.onFixedUpdate -= Tick;
            Run.onRunDestroyGlobal -= Clear;
            RoR2Application.onLoad -= Audit;
            // Unregisters the message handler, then drops all stored totals so that nothing leaks
            // into a later install.
            StopClient();
            Experience.Clear();
        }

        /// <summary>
        /// Runs at load as a self-check. It round-trips a sample message through the writer and
        /// reader, using a value near ulong.MaxValue to exercise the packed encoding. It also
        /// checks that both artifacts are registered with icons and that the level table starts at
        /// zero XP for level 1.
        /// </summary>
        private static void Audit()
        {
            var source = new ProgressMessage { Master = new NetworkInstanceId(17), Value = ulong.MaxValue - 1 };
            var writer = new NetworkWriter();
            source.Serialize(writer);
            var read = new ProgressMessage();
            read.Deserialize(new NetworkReader(writer.ToArray()));
            bool registered = read.Master == source.Master && read.Value == source.Value
                && ArtifactRegistry.BlueMoon.artifactIndex != ArtifactIndex.None
                && ArtifactRegistry.Solitude.artifactIndex != ArtifactIndex.None
                && ArtifactRegistry.BlueMoon.smallIconSelectedSprite && ArtifactRegistry.Solitude.smallIconSelectedSprite
                && TeamManager.GetExperienceForLevel(1) == 0 && TeamManager.GetExperienceForLevel(2) != 0;
            Debug.Log($"Resonators artifact audit: blueMoonAndSolitude={registered}, personalExperienceWireRoundTrip={read.Value == source.Value}.");
            if (!registered) Debug.LogError("Blue Moon / Solitude artifact registration audit failed.");
        }

        /// <summary>
        /// Rewrites two methods that convert gold to experience. The first edit stops the amount
        /// from being divided by the player count. The second edit gives the experience to the
        /// player instead of the team.
        /// </summary>
        private static void Conversion(ILContext il)
        {
            ILCursor c = new(il);
            if (!c.TryGotoNext(MoveType.After,
                i => i.MatchCallOrCallvirt(out var m) && m.Name == "get_Count",
                i => i.OpCode == OpCodes.Conv_R4,
                i => i.OpCode == OpCodes.Div))
                throw new InvalidOperationException("Solitude could not locate the shared gold-to-XP divisor in " + il.Method.Name);
            // The cursor sits after the three-instruction match; stepping back two puts the emit
            // after the count call and before the float conversion, so the delegate swaps the
            // shared player count for 1 and each player's gold converts to experience undivided.
            c.Index -= 2;
            c.EmitDelegate<Func<int, int>>(count => Active ? 1 : count);
            // Rewinds the cursor, because the teamIndex load comes before the divisor in the
            // method body.
            c.Index = 0;
            if (!c.TryGotoNext(i => i.MatchLdfld<CharacterMaster>("teamIndex") || i.MatchCallOrCallvirt<CharacterMaster>("get_teamIndex")))
                throw new InvalidOperationException("Solitude could not locate the absent-body reward owner in " + il.Method.Name);
            // Removing only the teamIndex load leaves the master itself on the stack, so the stack
            // holds manager, master, value for the replacement below.
            c.Remove();
            if (!c.TryGotoNext(i => i.MatchCallOrCallvirt<TeamManager>("GiveTeamExperience")))
                throw new InvalidOperationException("Solitude could not locate the absent-body XP reward in " + il.Method.Name);
            c.Remove();
            // Takes the place of the removed GiveTeamExperience call with the same three stack
            // values. When inactive it reads teamIndex itself, which reproduces the original call.
            c.EmitDelegate<Action<TeamManager, CharacterMaster, ulong>>((manager, master, value) =>
            {
                if (Active) master.GiveExperience(value);
                else manager.GiveTeamExperience(master.teamIndex, value);
            });
        }

        /// <summary>
        /// Walks up minion ownership until it reaches a master with a player controller. Example: a
        /// drone owned by a turret owned by a player returns the player at depth 2. Non-player
        /// chains, or chains deeper than 16, return null.
        /// </summary>
        private static CharacterMaster Owner(CharacterMaster master)
        {
            for (int depth = 0; master && depth < 16; depth++)
            {
                if (master.playerCharacterMasterController) return master;
                master = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            }
            return null;
        }

        /// <summary>
        /// Saves and restores the previous recipient in a finally block, so nested reward calls
        /// restore the outer recipient even if the inner call throws.
        /// </summary>
        private static void WithRecipient(CharacterMaster master, Action action)
        {
            var previous = recipient;
            recipient = Owner(master);
            try { action(); } finally { recipient = previous; }
        }

        private static void Killed(On.RoR2.DeathRewards.orig_OnKilledServer orig, DeathRewards self, DamageReport report)
            => WithRecipient(report.attackerMaster, () => orig(self, report));

        /// <summary>
        /// A barrel's reward is credited to the player behind the interacting body, which may be
        /// null if the interactor has no body.
        /// </summary>
        private static void Barrel(On.RoR2.BarrelInteraction.orig_OnInteractionBegin orig, BarrelInteraction self, Interactor who)
            => WithRecipient(who ? who.GetComponent<CharacterBody>()?.master : null, () => orig(self, who));

        private static void MoneyPickup(On.RoR2.MoneyPickup.orig_OnTriggerStay orig, MoneyPickup self, Collider other)
            => WithRecipient(other ? other.GetComponent<CharacterBody>()?.master : null, () => orig(self, other));

        /// <summary>
        /// Routing a direct GiveMoney through WithRecipient means any team gold paid out inside it
        /// also goes to this master's owner.
        /// </summary>
        private static void GiveMoney(On.RoR2.CharacterMaster.orig_GiveMoney_uint_bool orig, CharacterMaster self, uint amount, bool bypassStatManager)
            => WithRecipient(self, () => orig(self, amount, bypassStatManager));

        private static void TeamMoney(On.RoR2.TeamManager.orig_GiveTeamMoney_TeamIndex_uint orig, TeamManager self, TeamIndex team, uint amount)
        {
            // When active on the server, player-team gold goes only to the current recipient. With
            // no recipient set, the amount is not given to anyone.
            if (!NetworkServer.active || !Active || team != TeamIndex.Player) { orig(self, team, amount); return; }
            if (recipient) recipient.GiveMoney(amount);
        }

        /// <summary>
        /// Masters with no entry yet count as zero experience.
        /// </summary>
        private static ulong GetExperience(CharacterMaster master)
            => Experience.TryGetValue(master.netId, out var value) ? value : 0;

        private static uint GetLevel(CharacterMaster master)
            => ExtremityArtifactModule.Active
                ? ExtremityArtifactModule.PersonalLevel(master, GetExperience(master))
                : TeamManager.instance.FindLevelForBeadExperience(GetExperience(master));

        /// <summary>
        /// Adds to a player's total, then marks the owned bodies for stat refresh and broadcasts
        /// the new value. Without Extremity, the sum saturates instead of wrapping. For example,
        /// with before = ulong.MaxValue - 5 and amount 10, the result becomes ulong.MaxValue and is
        /// then capped at hardExpCap.
        /// </summary>
        private static void Add(CharacterMaster master, ulong amount)
        {
            ulong before = GetExperience(master);
            ulong value = ExtremityArtifactModule.Active
                ? ExtremityArtifactModule.AddPersonal(master, before, amount)
                : Math.Min(TeamManager.hardExpCap, ulong.MaxValue - before < amount ? ulong.MaxValue : before + amount);
            Experience[master.netId] = value;
            master.TrackBeadExperience(amount);
            Dirty(master);
            NetworkServer.SendToAll(MessageType, new ProgressMessage { Master = master.netId, Value = value });
        }

        /// <summary>
        /// Calls OnTeamLevelChanged on every body owned by this player, including minions, so they
        /// pick up the new personal level. Both server and client call this.
        /// </summary>
        internal static void Dirty(CharacterMaster master)
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (body && Owner(body.master) == master) body.OnTeamLevelChanged();
        }

        /// <summary>
        /// Credits the player's total right away, then still runs the original method. While
        /// personalAward is set, Pending drops the pending team award that the original would
        /// queue, so the XP is not counted twice.
        /// </summary>
        private static void Award(On.RoR2.ExperienceManager.orig_AwardExperience orig, ExperienceManager self, Vector3 origin, CharacterBody body, ulong amount)
        {
            var owner = body ? Owner(body.master) : null;
            if (!NetworkServer.active || !Active || !owner) { orig(self, origin, body, amount); return; }
            Add(owner, amount);
            bool previous = personalAward;
            personalAward = true;
            try { orig(self, origin, body, amount); } finally { personalAward = previous; }
        }

        private static void Pending(On.RoR2.ExperienceManager.orig_AddPendingAward orig, ExperienceManager self, float time, TeamIndex team, ulong amount)
        {
            if (!personalAward) orig(self, time, team, amount);
        }

        /// <summary>
        /// XP given straight to a master goes to the owning player's personal total. Masters with
        /// no player owner fall through to the original.
        /// </summary>
        private static void GiveExperience(On.RoR2.CharacterMaster.orig_GiveExperience orig, CharacterMaster self, ulong amount)
        {
            var owner = Owner(self);
            if (NetworkServer.active && Active && owner) Add(owner, amount);
            else orig(self, amount);
        }

        private static void TeamExperience(On.RoR2.TeamManager.orig_GiveTeamExperience orig, TeamManager self, TeamIndex team, ulong amount)
        {
            // As with gold, player-team XP goes only to the current recipient, and it is dropped
            // when none is set.
            if (!NetworkServer.active || !Active || team != TeamIndex.Player) { orig(self, team, amount); return; }
            if (recipient) Add(recipient, amount);
        }

        /// <summary>
        /// Publishes the owning player for the length of the recalculation, restoring the previous
        /// value so nested recalculations stay correct.
        /// </summary>
        private static void Stats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            var previous = statSource;
            statSource = Owner(self.master);
            try { orig(self); } finally { statSource = previous; }
        }

        /// <summary>
        /// Inside RecalculateStats this returns the personal level in place of the team level.
        /// Enabling Destiny turns this substitution off.
        /// </summary>
        private static uint Level(On.RoR2.TeamManager.orig_GetTeamLevel orig, TeamManager self, TeamIndex team)
            => Active && statSource && !ArtifactRegistry.IsEnabled(ArtifactRegistry.Destiny) ? GetLevel(statSource) : orig(self, team);

        /// <summary>
        /// Runs after the original draw and overwrites the fill width. Example: with personal XP
        /// halfway between the thresholds of its level and the next, anchorMax.x is 0.5. If the two
        /// thresholds are equal, the bar shows full.
        /// </summary>
        private static void Bar(On.RoR2.UI.ExpBar.orig_Update orig, ExpBar self)
        {
            orig(self);
            var master = Owner(self.source);
            if (!Active || !master || !self.fillRectTransform || !TeamManager.instance) return;
            if (ExtremityArtifactModule.Active)
            {
                self.fillRectTransform.anchorMax = new Vector2(ExtremityArtifactModule.PersonalFraction(master, GetExperience(master)), 1f);
                return;
            }
            uint level = GetLevel(master);
            ulong before = TeamManager.GetExperienceForLevel(level);
            ulong after = TeamManager.GetExperienceForLevel(level + 1);
            float fraction = after > before ? (float)((double)(GetExperience(master) - before) / (after - before)) : 1f;
            self.fillRectTransform.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
        }

        /// <summary>
        /// Lowers money costs in runs with more than one player. Example: coefficient 3, 4 players,
        /// 0 stages cleared gives solitude = 3 - 0.3*3 = 2.1, so a cost of 100 becomes ceil(100 *
        /// 0.7^1.25 - 0.0001) = 65. With one player and a coefficient of at least 1, the ratio is 1
        /// and the small subtraction keeps float noise from rounding the cost up.
        /// </summary>
        private static int Cost(Func<CostTypeIndex, int, CharacterBody, int> orig, CostTypeIndex type, int cost, CharacterBody viewer)
        {
            int result = orig(type, cost, viewer);
            Run run = Run.instance;
            if (!Active || !run || type != CostTypeIndex.Money || result <= 0) return result;
            float coefficient = run.difficultyCoefficient;
            float solitude = Math.Max(1, coefficient - 0.3f * Math.Max(0, run.participatingPlayerCount - 1) * Mathf.Pow(1.15f, run.stageClearCount));
            return coefficient > 0 ? Math.Max(1, Mathf.CeilToInt(result * Mathf.Pow(solitude / coefficient, 1.25f) - 0.0001f)) : result;
        }

        private static void StartClient(NetworkClient value)
        {
            // Unregisters from any earlier client first, so only one client holds the handler at a
            // time.
            StopClient();
            client = value;
            client.RegisterHandler(MessageType, Receive);
        }

        private static void StopClient()
        {
            client?.UnregisterHandler(MessageType);
            client = null;
        }

        /// <summary>
        /// Resets every piece of shared state when a run ends, so totals never carry into the next
        /// run.
        /// </summary>
        private static void Clear(Run run)
        {
            Experience.Clear();
            statSource = null;
            recipient = null;
            nextSync = 0;
        }

        private static void Tick()
        {
            if (!NetworkServer.active || !Active || Time.fixedTime < nextSync) return;
            // Resends every player's total every 2 seconds of fixed time. A client that missed a
            // message in Add, or that joined later, still converges on the server's values.
            nextSync = Time.fixedTime + 2;
            foreach (var controller in PlayerCharacterMasterController.instances)
                if (controller && controller.master) NetworkServer.SendToAll(MessageType, new ProgressMessage { Master = controller.master.netId, Value = GetExperience(controller.master) });
        }

        private static void Receive(NetworkMessage message)
        {
            // The host already holds the server's dictionary, so it ignores its own broadcasts.
            if (NetworkServer.active) return;
            var payload = message.ReadMessage<ProgressMessage>();
            // The periodic resend usually repeats unchanged values. Refreshing bodies only when a
            // value differs avoids recalculating stats every two seconds.
            bool changed = !Experience.TryGetValue(payload.Master, out var before) || before != payload.Value;
            Experience[payload.Master] = payload.Value;
            var local = ClientScene.FindLocalObject(payload.Master);
            var master = local ? local.GetComponent<CharacterMaster>() : null;
            if (master && changed) Dirty(master);
        }

        /// <summary>
        /// Wire format is the master's network id followed by the value as a packed 64-bit integer.
        /// Serialize and Deserialize must keep the same order.
        /// </summary>
        private sealed class ProgressMessage : MessageBase
        {
            internal NetworkInstanceId Master;
            internal ulong Value;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Master);
                writer.WritePackedUInt64(Value);
            }
            public override void Deserialize(NetworkReader reader)
            {
                Master = reader.ReadNetworkId();
                Value = reader.ReadPackedUInt64();
            }
        }
    }
}
