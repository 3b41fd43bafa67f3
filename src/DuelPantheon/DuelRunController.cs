/*
 * Runs a player-versus-player duel inside a game run, with one player as the boss on the monster
 * team and the rest as challengers on the player team. On the server, PrepareArena builds spawn
 * points from the ground node graph, and StageBegin starts PreparePlayers, which fixes the roster
 * and the boss. The Readiness event then starts BeginBattle, FixedUpdate judges the fight, and
 * Finish ends the run. Clients only receive settings, phase and status through ReceiveState and
 * use bossId to recognise the boss. DuelRuntimeAudit checks that the network state survives a
 * serialize and deserialize round trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HurricaneDifficulty.Debugging;
using HurricaneDifficulty.Pantheon;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HurricaneDifficulty.DuelPantheon
{
    /// <summary>
    /// Lives on the same object as the Run, which Awake fetches with GetComponent, and exposes
    /// itself through Instance while enabled.
    /// </summary>
    internal sealed class DuelRunController : MonoBehaviour
    {
        internal static DuelRunController Instance { get; private set; }
        /// <summary>
        /// On the server this is a config snapshot taken in Awake. On clients it is replaced
        /// wholesale by each ReceiveState.
        /// </summary>
        internal DuelSettings Settings { get; private set; } = new DuelSettings();
        internal PantheonPhase Phase { get; private set; }
        /// <summary>
        /// Assigned only on the server in PreparePlayers, so clients recognise the boss through
        /// bossId instead.
        /// </summary>
        internal CharacterMaster BossMaster { get; private set; }
        internal string Status { get; private set; } = "等待玩家进入竞技场";
        internal bool Ending { get; private set; }

        private readonly List<RoR2.NetworkUser> roster = new List<RoR2.NetworkUser>();
        /// <summary>
        /// Roster masters that died while fighting. Entries are never removed, so a body that later
        /// starts for one of these masters is destroyed in BodyStart.
        /// </summary>
        private readonly HashSet<CharacterMaster> eliminated = new HashSet<CharacterMaster>();
        /// <summary>
        /// Filled once by PrepareArena. Nearest depends on it being non-empty, which is guaranteed
        /// whenever arenaPrepared is true.
        /// </summary>
        private readonly List<Vector3> groundPositions = new List<Vector3>();
        private Vector3 challengerSpawn;
        private Vector3 bossSpawn;
        private NetworkInstanceId bossId = NetworkInstanceId.Invalid;
        private bool arenaPrepared;
        private Run run;
        private bool preparing;
        private float combatTime;
        /// <summary>
        /// Unscaled-time deadline that throttles the maintenance block in FixedUpdate to once every
        /// half second.
        /// </summary>
        private float nextMaintenance;

        /// <summary>
        /// Drops destroyed users and, while a run exists, users who are not participating. Sorting
        /// by the id string with ordinal comparison gives an order that does not depend on list
        /// order, so roster[0] is a stable fallback boss.
        /// </summary>
        internal static RoR2.NetworkUser[] ConnectedUsers() =>
            RoR2.NetworkUser.readOnlyInstancesList
                .Where(user => user && (!Run.instance || user.isParticipating))
                .OrderBy(user => user.id.ToString(), StringComparer.Ordinal)
                .ToArray();

        internal bool Participates(RoR2.NetworkUser user) => roster.Contains(user);
        /// <summary>
        /// The server matches BossMaster directly. Clients match by netId against the broadcast
        /// bossId, and the empty and Invalid checks keep an unset id from matching anything.
        /// </summary>
        internal bool IsBoss(CharacterMaster master) => master && (master == BossMaster || (!bossId.IsEmpty() && bossId != NetworkInstanceId.Invalid && master.netId == bossId));
        /// <summary>
        /// Passes whether this user's master is the boss, along with both point settings, to
        /// DuelRules.Budget. A user without a master counts as a challenger.
        /// </summary>
        internal int Budget(RoR2.NetworkUser user) => DuelRules.Budget(user && user.master && IsBoss(user.master), Settings.ChallengerPoints, Settings.BossPoints);

        /// <summary>
        /// Runs at most once per controller. An early return before the end leaves arenaPrepared
        /// false, and PreparePlayers then ends the duel in a draw. A DirectorCore is created in the
        /// director's scene if none exists.
        /// </summary>
        internal void PrepareArena(SceneDirector director)
        {
            if (arenaPrepared || !SceneInfo.instance) return;
            if (!DirectorCore.instance)
            {
                GameObject core = new GameObject("DuelArenaDirectorCore");
                SceneManager.MoveGameObjectToScene(core, director.gameObject.scene);
                PantheonRunAccess.InitializeDirectorCore(core.AddComponent<DirectorCore>());
            }
            var nodes = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
            if (!nodes) return;
            // Only nodes usable by the Golem hull and not flagged NoCharacterSpawn are kept, so
            // spawns sit on ground roomy enough for large bodies.
            const HullMask requiredHull = HullMask.Golem;
            const NodeFlags forbiddenFlags = NodeFlags.NoCharacterSpawn;
            foreach (NodeGraph.NodeIndex node in nodes.GetActiveNodesForHullMaskWithFlagConditions(requiredHull, 0, forbiddenFlags))
                if (nodes.GetNodePosition(node, out Vector3 position)) groundPositions.Add(position);
            if (groundPositions.Count == 0) return;
            // The mean of all node positions can fall off the graph, for example over a gap, so
            // the challenger spawn is snapped to the node nearest that mean.
            Vector3 center = groundPositions.Aggregate(Vector3.zero, (sum, point) => sum + point) / groundPositions.Count;
            challengerSpawn = Nearest(center);
            bossSpawn = groundPositions.OrderBy(point => Mathf.Abs(Vector3.Distance(point, challengerSpawn) - Settings.SpawnDistance) + Mathf.Abs(point.y - challengerSpawn.y) * 2f + (Physics.Linecast(challengerSpawn + Vector3.up * 3f, point + Vector3.up * 3f, LayerIndex.world.mask) ? 1000f : 0f)).First();
            // Walks a copy of the spawn point list while destroying them, so that new players
            // appear only at the points added below.
            foreach (SpawnPoint existing in SpawnPoint.readOnlyInstancesList.ToArray()) if (existing) Destroy(existing.gameObject);
            // Makes at least 16 spawn points, or two more than the connected users when there are
            // more users.
            int spawnPointCount = Math.Max(16, RoR2.NetworkUser.readOnlyInstancesList.Count + 2);
            for (int index = 0; index < spawnPointCount; index++)
            {
                // Golden-angle spiral around the challenger spawn. Index 0 aims 4 m forward, and
                // index 1 aims 5 m out turned 137.5°. Each point is snapped to a node, so several
                // points can coincide, and each one faces the boss spawn.
                Vector3 desired = challengerSpawn + Quaternion.Euler(0f, index * 137.5f, 0f) * Vector3.forward * (4f + index);
                Vector3 spawn = Nearest(desired);
                SpawnPoint.AddSpawnPoint(spawn, Facing(spawn, bossSpawn));
            }
            arenaPrepared = true;
            SuppressStageSystems();
            DuelModule.Log.LogInfo($"Duel arena prepared: challenger={challengerSpawn}, boss={bossSpawn}, separation={Vector3.Distance(challengerSpawn, bossSpawn):F1}m.");
        }

        /// <summary>
        /// Sorts every ground node by squared distance to find one point. First throws if the list
        /// is empty, so this must only be called after nodes were found.
        /// </summary>
        private Vector3 Nearest(Vector3 desired) => groundPositions.OrderBy(point => (point - desired).sqrMagnitude).First();

        /// <summary>
        /// Returns the identity rotation when the points are within 0.1 m (squared 0.01), which
        /// avoids a zero look direction.
        /// </summary>
        private static Quaternion Facing(Vector3 position, Vector3 target)
        {
            Vector3 direction = target - position;
            return direction.sqrMagnitude > 0.01f ? Quaternion.LookRotation(direction, Vector3.up) : Quaternion.identity;
        }

        /// <summary>
        /// The boss goes to bossSpawn. Challengers are spread 4 m apart along +x from the
        /// challenger spawn and snapped to nodes, so the third placed challenger aims at
        /// challengerSpawn + (8,0,0). Users without a body are skipped and do not advance the
        /// index.
        /// </summary>
        private void PlacePlayers()
        {
            if (!arenaPrepared) throw new InvalidOperationException("Duel arena has no usable ground nodes.");
            int challengerIndex = 0;
            foreach (RoR2.NetworkUser user in roster)
            {
                CharacterBody body = user ? user.GetCurrentBody() : null;
                if (!body) continue;
                Vector3 position = IsBoss(user.master) ? bossSpawn : Nearest(challengerSpawn + Vector3.right * (challengerIndex++ * 4f));
                // Lifts flyers 8 units and walkers 2 units above the node, then zeroes velocity so
                // nobody arrives moving.
                position += Vector3.up * (body.isFlying ? 8f : 2f);
                TeleportHelper.TeleportBody(body, position, true);
                if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Disables combat directors and fog, clears scene director credits and hides teleporters.
        /// FixedUpdate calls this again every maintenance tick to catch objects created later.
        /// </summary>
        private static void SuppressStageSystems()
        {
            foreach (CombatDirector director in FindObjectsOfType<CombatDirector>()) director.enabled = false;
            foreach (FogDamageController fog in FindObjectsOfType<FogDamageController>()) fog.enabled = false;
            foreach (SceneDirector director in FindObjectsOfType<SceneDirector>()) PantheonRunAccess.ClearSceneCredits(director);
            foreach (TeleporterInteraction teleporter in FindObjectsOfType<TeleporterInteraction>()) teleporter.gameObject.SetActive(false);
        }

        private void Awake()
        {
            Instance = this;
            run = GetComponent<Run>();
            // The server starts with an unset boss id. A client starts from whatever settings and
            // boss id DuelNetwork last received.
            Settings = NetworkServer.active ? DuelConfig.Snapshot() : DuelNetwork.Settings;
            bossId = NetworkServer.active ? NetworkInstanceId.Invalid : DuelNetwork.BossMaster;
        }

        /// <summary>
        /// Each subscription here has a matching removal in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            Stage.onServerStageBegin += StageBegin;
            CharacterBody.onBodyStartGlobal += BodyStart;
            GlobalEventManager.onCharacterDeathGlobal += Death;
            PantheonLoadoutManager.ServerReadinessChanged += Readiness;
        }

        private void OnDisable()
        {
            Stage.onServerStageBegin -= StageBegin;
            CharacterBody.onBodyStartGlobal -= BodyStart;
            GlobalEventManager.onCharacterDeathGlobal -= Death;
            PantheonLoadoutManager.ServerReadinessChanged -= Readiness;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Server only. Forces Normal difficulty, turns off every artifact, and pauses the run
        /// stopwatch through both the public call and PantheonRunAccess.
        /// </summary>
        private void Start()
        {
            if (!NetworkServer.active) return;
            run.selectedDifficulty = DifficultyIndex.Normal;
            for (ArtifactIndex artifact = 0; (int)artifact < ArtifactCatalog.artifactCount; artifact++)
                if (RunArtifactManager.instance) RunArtifactManager.instance.SetArtifactEnabledServer(ArtifactCatalog.GetArtifactDef(artifact), false);
            run.SetForcePauseRunStopwatch(true);
            PantheonRunAccess.SetRunStopwatchPaused(run, true);
        }

        internal void ReceiveState(DuelNetwork.State state)
        {
            if (NetworkServer.active) return;
            // Compared before overwriting. Only a change in boss id or in one of the four health
            // or damage multipliers triggers the stat refresh below.
            bool changed = bossId != state.BossMaster || Settings.BossHealth != state.Settings.BossHealth || Settings.BossDamage != state.Settings.BossDamage || Settings.ChallengerHealth != state.Settings.ChallengerHealth || Settings.ChallengerDamage != state.Settings.ChallengerDamage;
            Settings = state.Settings;
            bossId = state.BossMaster;
            Phase = state.Phase;
            Status = state.Status;
            // Marks every player-controlled body dirty so its stats are recalculated with the new
            // values.
            if (changed) foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) if (body && body.isPlayerControlled) body.MarkAllStatsDirty();
        }

        private void StageBegin(Stage stage)
        {
            // preparing is never reset, so later stage begins cannot start a second preparation.
            if (!NetworkServer.active || preparing) return;
            preparing = true;
            StartCoroutine(PreparePlayers());
        }

        private IEnumerator PreparePlayers()
        {
            // Polls each frame for up to 90 unscaled seconds until at least two users each have a
            // master and a body. After that the state is checked again, and any gap ends in a
            // draw.
            float deadline = Time.unscaledTime + 90f;
            while (Time.unscaledTime < deadline)
            {
                RoR2.NetworkUser[] users = ConnectedUsers();
                if (users.Length >= 2 && users.All(user => user.master && user.GetCurrentBody())) break;
                yield return null;
            }
            RoR2.NetworkUser[] roster = ConnectedUsers();
            if (roster.Length < 2 || roster.Any(user => !user.master || !user.GetCurrentBody()) || !DuelModule.ValidBody(Settings.BossBody) || !arenaPrepared)
            {
                Finish(DuelOutcome.Draw, "玩家未能全部进入竞技场，或 Boss 类型不可用。");
                yield break;
            }
            this.roster.AddRange(roster);
            // The boss is the user whose id matches the configured BossPlayer, else the host's
            // local player, else the first user in sorted order. BossPlayer is then overwritten
            // with the chosen id.
            RoR2.NetworkUser boss = roster.FirstOrDefault(user => user.id.ToString() == Settings.BossPlayer) ?? roster.FirstOrDefault(user => user.isLocalPlayer) ?? roster[0];
            BossMaster = boss.master;
            bossId = BossMaster.netId;
            Settings.BossPlayer = boss.id.ToString();
            // BossMaster must be assigned before ApplyTeam, because ApplyTeam decides the team
            // through IsBoss.
            foreach (RoR2.NetworkUser user in this.roster) ApplyTeam(user.master);
            BossMaster.TransformBody(Settings.BossBody);
            EnforceLevels();
            DuelNetwork.Broadcast();
            // Waits one frame so the transformed boss body exists before it is checked and placed.
            yield return null;
            if (!BossMaster || !BossMaster.GetBody()) { Finish(DuelOutcome.Draw, "Boss 角色生成失败。"); yield break; }
            PlacePlayers();
            RestorePlayers();
            Phase = PantheonPhase.Resting;
            Status = $"Boss：{boss.userName} · {DuelModule.BodyName(Settings.BossBody)}\n双方配装并准备后开始";
            DuelNetwork.Broadcast();
            PantheonLoadoutManager.BeginRest(0, Settings.ChallengerPoints, 0, 0, 0, 0);
            Announce($"{boss.userName} 将操控 {DuelModule.BodyName(Settings.BossBody)}。所有玩家准备后开战。");
            DuelModule.Log.LogInfo($"Duel prepared: boss={boss.userName}/{bossId}/{Settings.BossBody}, challengers={this.roster.Count - 1}, levels={Settings.ChallengerLevel}/{Settings.BossLevel}, budgets={Settings.ChallengerPoints}/{Settings.BossPoints}, map={Settings.Map}.");
        }

        /// <summary>
        /// Acts only while resting. Losing the boss user, or having fewer than two live roster
        /// entries, ends in a draw.
        /// </summary>
        private void Readiness()
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Resting) return;
            if (!BossMaster || !roster.Any(user => user && user.master == BossMaster) || roster.Count(user => user) < 2)
            {
                Finish(DuelOutcome.Draw, "准备期间一方离开了对决。");
                return;
            }
            if (!PantheonLoadoutManager.AreAllParticipatingPlayersReady()) return;
            // Moving to Transitioning before starting the coroutine makes further readiness events
            // return early, so only one BeginBattle runs.
            Phase = PantheonPhase.Transitioning;
            StartCoroutine(BeginBattle());
        }

        private IEnumerator BeginBattle()
        {
            PantheonLoadoutManager.ApplySelectionsAndCloseRest();
            // Announces once per second. A Countdown of 3 shows 3, 2 and 1 and then starts the
            // fight about 3 s later, while zero or a negative value starts at once. Ending is
            // checked each step so a Finish during the countdown stops it.
            for (int remaining = Settings.Countdown; remaining > 0; remaining--)
            {
                if (Ending) yield break;
                Status = $"{remaining} 秒后开战";
                Announce(Status);
                DuelNetwork.Broadcast();
                yield return new WaitForSeconds(1f);
            }
            if (Ending) yield break;
            PlacePlayers();
            // Removes leftover projectiles before refilling health, so nothing fired during the
            // countdown lands at the start.
            foreach (var projectile in FindObjectsOfType<RoR2.Projectile.ProjectileController>()) NetworkServer.Destroy(projectile.gameObject);
            RestorePlayers();
            combatTime = 0f;
            Phase = PantheonPhase.Fighting;
            Status = "战斗中";
            DuelNetwork.Broadcast();
            Announce("对决开始！");
            DuelModule.Log.LogInfo("Duel combat started.");
        }

        private void FixedUpdate()
        {
            // Server only. Nothing runs after Finish has set Ending.
            if (!NetworkServer.active || Ending) return;
            if (Phase == PantheonPhase.Resting) PantheonLoadoutManager.MaintainFrozenCooldowns();
            if (Phase == PantheonPhase.Fighting)
            {
                combatTime += Time.fixedDeltaTime;
                bool bossAlive = roster.Any(user => user && user.master == BossMaster && Alive(user.master));
                int challengers = roster.Count(user => user && user.master && user.master != BossMaster && Alive(user.master));
                // A limit of 0 minutes turns the timeout off. Otherwise it trips once combatTime
                // reaches minutes times 60. DuelRules.Evaluate returns None while the fight should
                // continue.
                DuelOutcome outcome = DuelRules.Evaluate(bossAlive, challengers, Settings.TimeLimitMinutes > 0 && combatTime >= Settings.TimeLimitMinutes * 60f);
                if (outcome != DuelOutcome.None) { Finish(outcome); return; }
                // The remaining time is rounded up. With a 2-minute limit and 30.2 s elapsed, it
                // shows 90 seconds.
                Status = $"Boss：{DuelModule.BodyName(Settings.BossBody)}  |  挑战者存活：{challengers}\n" + (Settings.TimeLimitMinutes > 0 ? $"剩余 {Mathf.CeilToInt(Settings.TimeLimitMinutes * 60f - combatTime)} 秒" : $"已战斗 {Mathf.FloorToInt(combatTime)} 秒");
            }
            if (Time.unscaledTime < nextMaintenance) return;
            nextMaintenance = Time.unscaledTime + .5f;
            EnforceLevels();
            SuppressStageSystems();
            DuelNetwork.Broadcast();
            // Once the roster is fixed, any connected user outside it who has a body loses that
            // body.
            if (roster.Count > 0) foreach (RoR2.NetworkUser user in ConnectedUsers()) if (!roster.Contains(user) && user.master && user.GetCurrentBody()) user.master.DestroyBody();
            // Before combat starts, a side with no living member ends the duel in a draw.
            if ((Phase == PantheonPhase.Resting || Phase == PantheonPhase.Transitioning) && roster.Count > 0 && (!roster.Any(user => user && user.master == BossMaster && Alive(user.master)) || !roster.Any(user => user && user.master != BossMaster && Alive(user.master)))) Finish(DuelOutcome.Draw, "开战前一方离开了对决。");
        }

        /// <summary>
        /// A master counts as alive only if it was not eliminated and currently has a body whose
        /// health component is alive.
        /// </summary>
        private bool Alive(CharacterMaster master) => master && !eliminated.Contains(master) && master.GetBody() && master.GetBody().healthComponent.alive;
        /// <summary>
        /// Records deaths only during Fighting and only for roster masters. Deaths while resting
        /// leave no mark.
        /// </summary>
        private void Death(DamageReport report)
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Fighting || !report.victimMaster) return;
            if (roster.Any(user => user && user.master == report.victimMaster)) eliminated.Add(report.victimMaster);
        }

        /// <summary>
        /// Runs on every machine. The server destroys new bodies of eliminated masters and of
        /// player masters outside the roster, and reapplies teams to respawned roster bodies. Boss
        /// bodies on any machine get the player camera and a stat refresh.
        /// </summary>
        private void BodyStart(CharacterBody body)
        {
            if (!body || !body.master) return;
            CharacterMaster master = body.master;
            if (NetworkServer.active && roster.Count > 0 && master.playerCharacterMasterController)
            {
                if (eliminated.Contains(master) || !roster.Any(user => user && user.master == master)) { master.DestroyBody(); return; }
                ApplyTeam(master);
            }
            if (!IsBoss(master)) return;
            DebugCharacterModule.EnsurePlayerCamera(body);
            body.MarkAllStatsDirty();
        }

        /// <summary>
        /// The boss joins the monster team and everyone else the player team. Both the master and
        /// its current body's team component are set so they stay consistent.
        /// </summary>
        private void ApplyTeam(CharacterMaster master)
        {
            TeamIndex team = IsBoss(master) ? TeamIndex.Monster : TeamIndex.Player;
            master.teamIndex = team;
            CharacterBody body = master.GetBody();
            if (body && body.teamComponent) body.teamComponent.teamIndex = team;
        }

        /// <summary>
        /// Both team levels are capped at TeamManager.naturalLevelCap, and the ambient level is
        /// pinned to 1. The maintenance tick repeats this so the levels cannot drift.
        /// </summary>
        private void EnforceLevels()
        {
            if (!TeamManager.instance) return;
            TeamManager.instance.SetTeamLevel(TeamIndex.Player, Math.Min((uint)Settings.ChallengerLevel, TeamManager.naturalLevelCap));
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, Math.Min((uint)Settings.BossLevel, TeamManager.naturalLevelCap));
            PantheonRunAccess.SetAmbientLevels(run, 1);
        }

        private void RestorePlayers()
        {
            foreach (RoR2.NetworkUser user in roster)
            {
                CharacterBody body = user ? user.GetCurrentBody() : null;
                if (!body) continue;
                // Recalculates first so fullHealth and fullShield reflect the current level and
                // items before the refill.
                body.RecalculateStats();
                body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
                body.healthComponent.Networkshield = body.healthComponent.fullShield;
                // Refills every skill's stock and restarts its recharge.
                foreach (GenericSkill skill in body.GetComponents<GenericSkill>()) { skill.stock = skill.maxStock; skill.rechargeStopwatch = 0f; }
            }
        }

        /// <summary>
        /// The Ending flag makes this run once. Any outcome other than Challengers or Boss,
        /// including None, is reported as a draw.
        /// </summary>
        private void Finish(DuelOutcome outcome, string detail = "")
        {
            if (Ending) return;
            Ending = true;
            Phase = PantheonPhase.Complete;
            Status = outcome == DuelOutcome.Challengers ? "挑战者获胜" : outcome == DuelOutcome.Boss ? "Boss 获胜" : "平局";
            // Appends the detail after a full stop when one is given, otherwise ends the message
            // with an exclamation mark.
            Announce(Status + (detail.Length > 0 ? "。" + detail : "！"));
            DuelNetwork.Broadcast();
            PantheonLoadoutManager.BroadcastPhase();
            DuelModule.Log.LogInfo($"Duel finished: {outcome}, elapsed={combatTime:F1}s. {detail}");
            run.BeginGameOver(DuelModule.GetEnding(outcome));
        }

        /// <summary>
        /// Sends the message as a colored base token in a broadcast chat message.
        /// </summary>
        private static void Announce(string message) => Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = $"<color=#BBA0FF>{message}</color>" });
    }

    /// <summary>
    /// Builds a state with distinct values in every field and sends it through Serialize and
    /// Deserialize. It then checks that every field matches and that changing the decoded
    /// BossPoints leaves the original at 0, which proves the decoded settings are a separate
    /// object. It also checks that the game mode is registered and that debug characters exist, and
    /// logs an error if any check fails.
    /// </summary>
    internal static class DuelRuntimeAudit
    {
        internal static void Check()
        {
            DuelNetwork.State state = new DuelNetwork.State
            {
                Settings = new DuelSettings { BossPlayer = "duel-audit", BossBody = "TitanBody", Map = "itancientloft", BossLevel = 123, ChallengerLevel = 37, BossPoints = 0, ChallengerPoints = 149, BossHealth = 3.5f, ChallengerHealth = .5f, BossDamage = 2.25f, ChallengerDamage = 1.75f, Countdown = 7, SpawnDistance = 95, TimeLimitMinutes = 0 },
                BossMaster = new NetworkInstanceId(67), Phase = PantheonPhase.Transitioning, Status = "开战倒计时"
            };
            NetworkWriter writer = new NetworkWriter();
            state.Serialize(writer);
            DuelNetwork.State decoded = new DuelNetwork.State();
            decoded.Deserialize(new NetworkReader(writer.ToArray()));
            DuelSettings expected = state.Settings;
            DuelSettings actual = decoded.Settings;
            bool exact = expected.BossPlayer == actual.BossPlayer && expected.BossBody == actual.BossBody && expected.Map == actual.Map && expected.BossLevel == actual.BossLevel && expected.ChallengerLevel == actual.ChallengerLevel && expected.BossPoints == actual.BossPoints && expected.ChallengerPoints == actual.ChallengerPoints && expected.BossHealth == actual.BossHealth && expected.ChallengerHealth == actual.ChallengerHealth && expected.BossDamage == actual.BossDamage && expected.ChallengerDamage == actual.ChallengerDamage && expected.Countdown == actual.Countdown && expected.SpawnDistance == actual.SpawnDistance && expected.TimeLimitMinutes == actual.TimeLimitMinutes && state.BossMaster == decoded.BossMaster && state.Phase == decoded.Phase && state.Status == decoded.Status;
            decoded.Settings.BossPoints = 9;
            bool independent = expected.BossPoints == 0;
            bool mode = GameModeCatalog.FindGameModeIndex("ResonatorsDuelPantheonRun") >= 0;
            int debugCharacters = DebugCharacterModule.Candidates.Length;
            DuelModule.Log.LogInfo($"Duel audit: registered={mode}, networkRoundTrip={exact}, independentSnapshot={independent}, debugCharacters={debugCharacters}.");
            if (!exact || !independent || !mode || debugCharacters == 0) DuelModule.Log.LogError("Duel audit failed.");
        }
    }
}
