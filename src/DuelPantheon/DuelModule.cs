/*
 * Adds a player-versus-player boss game mode by cloning the classic run prefab, attaching a
 * DuelRunController, and registering the mode, three endings and English/Chinese text. It then
 * hooks run, stage, damage, revive, input, HUD, stat and scene-director code. Each hook acts only
 * when a duel run is selected or running and otherwise defers to the game's code. DuelNetwork
 * copies the server's settings, boss master, phase and status to clients through one custom
 * message. DuelRules holds the outcome and level arithmetic. Shutdown undoes the hooks and network
 * subscriptions that Initialize installs.
 */
using System;
using System.Collections;
using System.Linq;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HurricaneDifficulty.Pantheon;

namespace HurricaneDifficulty.DuelPantheon
{
    internal static class DuelModule
    {
        internal const string PrefabName = "ResonatorsDuelPantheonRun";
        internal const string NameToken = "RESONATORS_DUEL_NAME";
        internal static ManualLogSource Log = null;
        static GameEndingDef bossEnding = null;
        static GameEndingDef challengerEnding = null;
        static GameEndingDef drawEnding = null;
        static Hook reviveHook;
        /// <summary>
        /// Base scene names. Scene resolves each one, and AuditCatalogs logs whether it resolved.
        /// </summary>
        internal static readonly string[] MapNames = new[]
        {
            "itgolemplains", "itfrozenwall", "itskymeadow", "itgoolake", "itancientloft", "itdampcave"
        };
        /// <summary>
        /// Body prefab names that AuditCatalogs checks with ValidBody once catalogs load.
        /// </summary>
        internal static readonly string[] BossNames = new[]
        {
            "VagrantBody", "TitanBody", "BeetleQueen2Body", "ClayBossBody", "ImpBossBody",
            "GravekeeperBody", "GrandParentBody", "RoboBallBossBody", "SuperRoboBallBossBody",
            "MegaConstructBody", "HalcyoniteBody", "FalseSonBossBody", "BrotherBody"
        };
        /// <summary>
        /// True only while a run exists and its object carries a DuelRunController.
        /// </summary>
        internal static bool IsActive => Run.instance && Run.instance.GetComponent<DuelRunController>();
        /// <summary>
        /// Reads the lobby's selected game mode prefab, so it works before any Run exists.
        /// StartLaunch relies on this.
        /// </summary>
        internal static bool IsSelected
        {
            get
            {
                var pregame = PreGameController.instance;
                var mode = pregame ? GameModeCatalog.GetGameModePrefabComponent(pregame.gameModeIndex) : null;
                return mode && mode.GetComponent<DuelRunController>();
            }
        }

        /// <summary>
        /// Order matters here: config is bound and text tokens are added before the mode is
        /// registered, and hooks go in after the network handlers. Either registration failing
        /// throws, which stops initialization partway.
        /// </summary>
        internal static void Initialize(BaseUnityPlugin owner, ManualLogSource log)
        {
            Log = log;
            DuelConfig.Bind(owner.Config);
            Add(NameToken, "Duel Pantheon", "对决万神殿");
            Add("RESONATORS_DUEL_DESCRIPTION",
                "One player boss against the challengers. Host-configured arena, levels and loadouts. One battle, then results.",
                "一名玩家操控 Boss 对抗挑战者。房主配置地图、等级和双方配装额度，单场战斗后结算。");
            Add("RESONATORS_DUEL_BOSS_WIN", "The Boss holds the arena.", "Boss 守住了万神殿。");
            Add("RESONATORS_DUEL_CHALLENGER_WIN", "The challengers have prevailed.", "挑战者征服了万神殿。");
            Add("RESONATORS_DUEL_DRAW", "The duel ends without a victor.", "本场对决未分胜负。");
            // The true argument asks PrefabAPI to register the clone for networking, so clients
            // can spawn the run object.
            var prefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab").WaitForCompletion(), PrefabName, true);
            var run = prefab.GetComponent<Run>();
            run.nameToken = NameToken;
            run.userPickable = true;
            run.startingSceneGroup = PantheonModule.CreateStartingSceneGroup();
            var classicDirector = prefab.GetComponent<DirectorCore>();
            // The clone keeps everything else from the classic run, but not its DirectorCore.
            if (classicDirector) UnityEngine.Object.DestroyImmediate(classicDirector);
            prefab.AddComponent<DuelRunController>();
            if (!ContentAddition.AddGameMode(prefab, "RESONATORS_DUEL_DESCRIPTION")) throw new InvalidOperationException("Duel Pantheon game mode registration failed.");
            bossEnding = Ending("Boss", "RESONATORS_DUEL_BOSS_WIN");
            challengerEnding = Ending("Challengers", "RESONATORS_DUEL_CHALLENGER_WIN");
            drawEnding = Ending("Draw", "RESONATORS_DUEL_DRAW");
            DuelNetwork.Install();
            InstallHooks();
            // Deferred to onLoad because the body catalog lookups in AuditCatalogs need loaded
            // catalogs.
            RoR2Application.onLoad += AuditCatalogs;
            Log.LogInfo("Duel Pantheon initialized: single-round player boss mode.");
        }

        /// <summary>
        /// Removes hooks and resets network state. The registered game mode and endings stay in
        /// place.
        /// </summary>
        internal static void Shutdown()
        {
            RoR2Application.onLoad -= AuditCatalogs;
            RemoveHooks();
            DuelNetwork.Uninstall();
        }

        /// <summary>
        /// Searches the scene of every encounter in every pantheon. If no scene has this base name,
        /// First throws InvalidOperationException, so the name must be one of those scenes.
        /// </summary>
        internal static SceneDef Scene(string name)
        {
            return PantheonModule.Pantheons
                .SelectMany(pantheon => pantheon.Encounters)
                .Select(encounter => encounter.Scene)
                .First(scene => scene && scene.baseSceneName == name);
        }

        /// <summary>
        /// Returns the localized body name, or the raw name when no prefab or CharacterBody is
        /// found.
        /// </summary>
        internal static string BodyName(string name)
        {
            var prefab = BodyCatalog.FindBodyPrefab(name);
            var body = prefab
                ? prefab.GetComponent<CharacterBody>()
                : null;
            return body
                ? Language.GetString(body.baseNameToken)
                : name;
        }
        /// <summary>
        /// A usable boss needs all three components: a CharacterBody, a SkillLocator for its
        /// skills, and a NetworkIdentity.
        /// </summary>
        internal static bool ValidBody(string name)
        {
            var prefab = BodyCatalog.FindBodyPrefab(name);
            return prefab && prefab.GetComponent<CharacterBody>() && prefab.GetComponent<SkillLocator>() && prefab.GetComponent<NetworkIdentity>();
        }

        private static void Add(string token, string en, string zh)
        {
            LanguageAPI.Add(token, en);
            LanguageAPI.Add(token, zh, "zh-CN");
        }

        /// <summary>
        /// All three endings are non-wins with no credits and no lunar coins. They differ only in
        /// name and text token.
        /// </summary>
        private static GameEndingDef Ending(string suffix, string token)
        {
            var ending = ScriptableObject.CreateInstance<GameEndingDef>();
            ending.name = "ResonatorsDuel" + suffix;
            ending.cachedName = "ResonatorsDuel" + suffix;
            ending.endingTextToken = token;
            ending.isWin = false;
            ending.showCredits = false;
            ending.lunarCoinReward = 0;
            ending.backgroundColor = new Color(0.05f, 0.03f, 0.12f);
            ending.foregroundColor = new Color(0.72f, 0.60f, 1f);
            if (!ContentAddition.AddGameEndingDef(ending)) throw new InvalidOperationException("Duel ending registration failed.");
            return ending;
        }

        /// <summary>
        /// Any outcome other than Challengers or Boss, including None, maps to the draw ending. The
        /// icon, material and controller state are copied from the Prismatic Trial ending into the
        /// shared def on every call.
        /// </summary>
        internal static GameEndingDef GetEnding(DuelOutcome outcome)
        {
            var ending = outcome == DuelOutcome.Challengers
                ? challengerEnding
                : outcome == DuelOutcome.Boss
                    ? bossEnding
                    : drawEnding;
            var prismatic = RoR2Content.GameEndings.PrismaticTrialEnding;
            ending.gameOverControllerState = prismatic.gameOverControllerState;
            ending.icon = prismatic.icon;
            ending.material = prismatic.material;
            return ending;
        }

        private static void AuditCatalogs()
        {
            foreach (var name in BossNames)
            {
                var prefab = BodyCatalog.FindBodyPrefab(name);
                var skills = prefab ? prefab.GetComponent<SkillLocator>() : null;
                Log.LogInfo($"Duel boss catalog: {name}, valid={ValidBody(name)}, skills=" +
                    (skills ? string.Join(",", prefab.GetComponents<GenericSkill>().Select(skill => skill.skillFamily ? skill.skillFamily.name : "empty")) : "none"));
            }
            foreach (var name in MapNames)
                Log.LogInfo($"Duel arena catalog: {name}, valid={(bool)Scene(name)}");
            DuelRuntimeAudit.Check();
        }

        /// <summary>
        /// TryReviveOnBodyDeath is non-public, so it is found by reflection and detoured with a
        /// MonoMod Hook. If it is missing, MissingMethodException aborts Initialize.
        /// </summary>
        private static void InstallHooks()
        {
            On.RoR2.Run.PickNextStageScene += PickScene;
            On.RoR2.Run.RecalculateDifficultyCoefficent += Difficulty;
            On.RoR2.Run.BeginGameOver += BeginGameOver;
            On.RoR2.Run.OverrideRuleChoices += OverrideRules;
            On.RoR2.Stage.Start += StageStart;
            On.RoR2.PreGameController.StartLaunch += StartLaunch;
            reviveHook = new Hook(typeof(CharacterMaster).GetMethod("TryReviveOnBodyDeath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) ?? throw new MissingMethodException("CharacterMaster.TryReviveOnBodyDeath"), new Func<Func<CharacterMaster, CharacterBody, bool>, CharacterMaster, CharacterBody, bool>(TryRevive));
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
            On.RoR2.PlayerCharacterMasterController.Update += PlayerUpdate;
            On.RoR2.PlayerCharacterMasterController.PollButtonInput += PollButtons;
            On.RoR2.UI.HUD.Awake += HudAwake;
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            SceneDirector.onPrePopulateSceneServer += PrePopulate;
            SceneDirector.onPreGeneratePlayerSpawnPointsServer += BeforeSpawnPoints;
        }

        /// <summary>
        /// Mirrors InstallHooks one for one. The revive Hook is disposed rather than unsubscribed.
        /// </summary>
        private static void RemoveHooks()
        {
            On.RoR2.Run.PickNextStageScene -= PickScene;
            On.RoR2.Run.RecalculateDifficultyCoefficent -= Difficulty;
            On.RoR2.Run.BeginGameOver -= BeginGameOver;
            On.RoR2.Run.OverrideRuleChoices -= OverrideRules;
            On.RoR2.Stage.Start -= StageStart;
            On.RoR2.PreGameController.StartLaunch -= StartLaunch;
            reviveHook?.Dispose();
            reviveHook = null;
            On.RoR2.HealthComponent.TakeDamage -= TakeDamage;
            On.RoR2.PlayerCharacterMasterController.Update -= PlayerUpdate;
            On.RoR2.PlayerCharacterMasterController.PollButtonInput -= PollButtons;
            On.RoR2.UI.HUD.Awake -= HudAwake;
            RecalculateStatsAPI.GetStatCoefficients -= Stats;
            SceneDirector.onPrePopulateSceneServer -= PrePopulate;
            SceneDirector.onPreGeneratePlayerSpawnPointsServer -= BeforeSpawnPoints;
        }

        /// <summary>
        /// Stops the launch when the duel is selected and fewer than two users are connected or the
        /// configured boss body fails ValidBody. Skipping orig leaves the lobby open; the players
        /// only see a chat broadcast.
        /// </summary>
        private static void StartLaunch(On.RoR2.PreGameController.orig_StartLaunch orig, PreGameController self)
        {
            if (IsSelected && (DuelRunController.ConnectedUsers().Length < 2 || !ValidBody(DuelConfig.BossBody.Value)))
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#BBA0FF>对决万神殿需要至少两名玩家，以及可用的 Boss 类型。</color>" });
                return;
            }
            orig(self);
        }

        /// <summary>
        /// A duel run always goes to the configured map and ignores the weighted choices.
        /// </summary>
        private static void PickScene(On.RoR2.Run.orig_PickNextStageScene orig, Run self, WeightedSelection<SceneDef> choices)
        {
            var controller = self.GetComponent<DuelRunController>();
            if (controller) { self.nextStageScene = Scene(controller.Settings.Map); return; }
            orig(self, choices);
        }
        /// <summary>
        /// Runs orig first, then pins every coefficient and the ambient level to 1, so elapsed time
        /// never raises enemy scaling.
        /// </summary>
        private static void Difficulty(On.RoR2.Run.orig_RecalculateDifficultyCoefficent orig, Run self)
        {
            orig(self);
            if (!self.GetComponent<DuelRunController>()) return;
            self.difficultyCoefficient = self.compensatedDifficultyCoefficient = 1f;
            self.oneOverCompensatedDifficultyCoefficientSquared = 1f;
            PantheonRunAccess.SetAmbientLevels(self, 1);
        }
        /// <summary>
        /// Bundles the include and exclude masks so Choose can edit both through one ref.
        /// </summary>
        private struct RuleOverrideRequest
        {
            public RuleChoiceMask include;
            public RuleChoiceMask exclude;
        }

        private static void OverrideRules(On.RoR2.Run.orig_OverrideRuleChoices orig, Run self, RuleChoiceMask include, RuleChoiceMask exclude, ulong seed)
        {
            var request = new RuleOverrideRequest { include = include, exclude = exclude };
            // The masks are edited after orig has run.
            orig(self, request.include, request.exclude, seed);
            if (!self.GetComponent<DuelRunController>()) return;
            // Forces Normal difficulty, then sets every artifact to its "Off" choice. Rules or
            // choices that cannot be found come back null and are skipped by Choose.
            Choose(RuleCatalog.FindRuleDef("Difficulty")?.choices.Find(choice => choice.difficultyIndex == DifficultyIndex.Normal), ref request);
            for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
                Choose(RuleCatalog.FindRuleDef("Artifacts." + ArtifactCatalog.GetArtifactDef((ArtifactIndex)i).cachedName)?.FindChoice("Off"), ref request);
        }
        
        /// <summary>
        /// Marks chosen as the only allowed choice of its rule. For example, with choices A, B and
        /// C and chosen B, include becomes {B} and exclude becomes {A, C}.
        /// </summary>
        private static void Choose(RuleChoiceDef chosen, ref RuleOverrideRequest request)
        {
            if (chosen == null) return;
            foreach (var choice in chosen.ruleDef.choices)
            {
                request.include[choice.globalIndex] = choice == chosen;
                request.exclude[choice.globalIndex] = choice != chosen;
            }
        }

        private static System.Collections.IEnumerator StageStart(On.RoR2.Stage.orig_Start orig, Stage self)
        {
            // Players spawn without the drop pod.
            if (IsActive) self.usePod = false;
            return orig(self);
        }

        /// <summary>
        /// Clears the scene director's credits before PrepareArena runs, so no regular population
        /// is bought.
        /// </summary>
        private static void PrePopulate(SceneDirector director)
        {
            if (!IsActive) return;
            PantheonRunAccess.ClearSceneCredits(director);
            DuelRunController.Instance?.PrepareArena(director);
        }
        /// <summary>
        /// Nulling generation skips spawn-point generation, but only when the scene already has
        /// spawn points. Otherwise generation runs so players still have somewhere to spawn.
        /// </summary>
        private static void BeforeSpawnPoints(SceneDirector director, ref Action generation)
        {
            if (!IsActive || SpawnPoint.readOnlyInstancesList.Count == 0) return;
            generation = null;
        }

        /// <summary>
        /// In a duel, every game-over call is swallowed until the controller sets Ending, so the
        /// game's own triggers, such as all players dying, cannot end the match.
        /// </summary>
        private static void BeginGameOver(On.RoR2.Run.orig_BeginGameOver orig, Run self, GameEndingDef ending)
        {
            var controller = self.GetComponent<DuelRunController>();
            if (!controller || controller.Ending) orig(self, ending);
        }

        /// <summary>
        /// During a duel, player masters never revive: the &amp;&amp; short-circuits and orig is
        /// not called. Non-player masters, and every master outside a duel, use orig.
        /// </summary>
        private static bool TryRevive(Func<CharacterMaster, CharacterBody, bool> orig, CharacterMaster self, CharacterBody body)
        {
            return (!IsActive || !self.playerCharacterMasterController) && orig(self, body);
        }

        /// <summary>
        /// Whenever a controller exists and the phase is not Fighting, all damage to any body is
        /// rejected, not just damage to players.
        /// </summary>
        private static void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damage)
        {
            var controller = DuelRunController.Instance;
            if (controller && controller.Phase != PantheonPhase.Fighting) { damage.rejected = true; return; }
            orig(self, damage);
        }

        /// <summary>
        /// Level bonus example: if the boss level is 20 and the monster team is at level 1,
        /// levelFlatAdd gets +19; the player team uses ChallengerLevel instead. Health and damage
        /// multipliers apply only to player-controlled bodies, so a setting of 1.5 adds +0.5.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            var controller = DuelRunController.Instance;
            if (!controller || !body || !body.teamComponent) return;
            var team = body.teamComponent.teamIndex;
            var settings = controller.Settings;
            if (TeamManager.instance && (team == TeamIndex.Player || team == TeamIndex.Monster))
                args.levelFlatAdd += DuelRules.LevelAdjustment(team == TeamIndex.Monster ? settings.BossLevel : settings.ChallengerLevel, TeamManager.instance.GetTeamLevel(team));
            if (!body.master || !body.master.playerCharacterMasterController) return;
            var boss = controller.IsBoss(body.master);
            args.healthMultAdd += (boss ? settings.BossHealth : settings.ChallengerHealth) - 1f;
            args.damageMultAdd += (boss ? settings.BossDamage : settings.ChallengerDamage) - 1f;
        }

        /// <summary>
        /// Locked during any duel phase other than Fighting, for example while loading.
        /// </summary>
        private static bool InputsLocked => IsActive && DuelRunController.Instance && DuelRunController.Instance.Phase != PantheonPhase.Fighting;
        /// <summary>
        /// Zeroing after orig overwrites the movement that orig just read from the player's input.
        /// </summary>
        private static void PlayerUpdate(On.RoR2.PlayerCharacterMasterController.orig_Update orig, PlayerCharacterMasterController self)
        {
            orig(self);
            var body = self.master ? self.master.GetBody() : null;
            if (InputsLocked && body && body.inputBank) body.inputBank.moveVector = Vector3.zero;
        }
        /// <summary>
        /// Runs after orig so every action button reads as released for this poll, whatever the
        /// player is holding.
        /// </summary>
        private static void PollButtons(On.RoR2.PlayerCharacterMasterController.orig_PollButtonInput orig, PlayerCharacterMasterController self)
        {
            orig(self);
            var body = self.master ? self.master.GetBody() : null;
            if (!InputsLocked || !body || !body.inputBank) return;
            var bank = body.inputBank;
            bank.skill1.PushState(false); bank.skill2.PushState(false); bank.skill3.PushState(false);
            bank.skill4.PushState(false); bank.jump.PushState(false); bank.sprint.PushState(false);
            bank.activateEquipment.PushState(false); bank.interact.PushState(false);
        }
        /// <summary>
        /// The duel HUD is attached to every HUD created while a duel run is active.
        /// </summary>
        private static void HudAwake(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
        {
            orig(self);
            if (self && IsActive) self.gameObject.AddComponent<DuelHud>();
        }
    }

    /// <summary>
    /// Holds the client-side copy of duel state. Reset restores the defaults when a duel run is
    /// destroyed or the module uninstalls, so values from an old run do not carry into the next
    /// one.
    /// </summary>
    internal static class DuelNetwork
    {
        private const short MessageType = 19830;
        internal static DuelSettings Settings { get; private set; } = new DuelSettings();
        internal static NetworkInstanceId BossMaster { get; private set; } = NetworkInstanceId.Invalid;
        internal static PantheonPhase Phase { get; private set; } = PantheonPhase.Loading;
        internal static string Status { get; private set; } = "";

        internal static void Install()
        {
            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        internal static void Uninstall() { NetworkManagerSystem.onStartClientGlobal -= OnStartClient; Run.onRunDestroyGlobal -= OnRunDestroy; Reset(); }
        /// <summary>
        /// The handler is registered on each client start, because every new NetworkClient needs it
        /// again.
        /// </summary>
        private static void OnStartClient(NetworkClient client) { client.RegisterHandler(MessageType, Receive); }
        private static void OnRunDestroy(Run run) { if (run.GetComponent<DuelRunController>()) Reset(); }
        private static void Reset() { Settings = new DuelSettings(); BossMaster = NetworkInstanceId.Invalid; Phase = PantheonPhase.Loading; Status = ""; }
        /// <summary>
        /// Updates the static copy first, then passes the state to a controller if one exists.
        /// </summary>
        private static void Receive(NetworkMessage message)
        {
            var state = message.ReadMessage<State>();
            Settings = state.Settings; BossMaster = state.BossMaster; Phase = state.Phase; Status = state.Status;
            DuelRunController.Instance?.ReceiveState(state);
        }
        /// <summary>
        /// Server only. With no controller, it sends the current config snapshot, an invalid boss
        /// ID, the Loading phase and an empty status.
        /// </summary>
        internal static void Broadcast()
        {
            if (!NetworkServer.active) return;
            var controller = DuelRunController.Instance;
            var state = new State { Settings = controller ? controller.Settings : DuelConfig.Snapshot(), BossMaster = controller && controller.BossMaster ? controller.BossMaster.netId : NetworkInstanceId.Invalid, Phase = controller ? controller.Phase : PantheonPhase.Loading, Status = controller ? controller.Status : "" };
            NetworkServer.SendToAll(MessageType, state);
        }

        /// <summary>
        /// Serialize and Deserialize must read and write fields in the same order. Phase travels as
        /// one byte, so its values must fit in 0–255.
        /// </summary>
        internal sealed class State : MessageBase
        {
            internal DuelSettings Settings = new DuelSettings();
            internal NetworkInstanceId BossMaster;
            internal PantheonPhase Phase;
            internal string Status = "";
            public override void Serialize(NetworkWriter writer)
            {
                Settings.Write(writer); writer.Write(BossMaster); writer.Write((byte)Phase); writer.Write(Status);
            }
            public override void Deserialize(NetworkReader reader)
            {
                Settings = DuelSettings.Read(reader); BossMaster = reader.ReadNetworkId(); Phase = (PantheonPhase)reader.ReadByte(); Status = reader.ReadString();
            }
        }
    }

    internal static class DuelRules
    {
        /// <summary>
        /// The checks run in a fixed order: both sides dead is a Draw before any other case, and
        /// the time limit only matters while both sides live. For example, a dead boss with 2
        /// challengers alive gives Challengers, and both alive after time runs out gives Draw.
        /// </summary>
        internal static DuelOutcome Evaluate(bool bossAlive, int livingChallengers, bool timeExpired)
        {
            if (!bossAlive && livingChallengers == 0) return DuelOutcome.Draw;
            if (!bossAlive) return DuelOutcome.Challengers;
            if (livingChallengers == 0) return DuelOutcome.Boss;
            return timeExpired ? DuelOutcome.Draw : DuelOutcome.None;
        }
        /// <summary>
        /// Returns bossPoints for the boss and challengerPoints otherwise.
        /// </summary>
        internal static int Budget(bool boss, int challengerPoints, int bossPoints) { return boss ? bossPoints : challengerPoints; }

        /// <summary>
        /// The result can be negative. For example, a configured level of 5 with a team level of 8
        /// gives -3, which lowers the level.
        /// </summary>
        internal static float LevelAdjustment(int configuredLevel, uint teamLevel)
        {
            return configuredLevel - (float)teamLevel;
        }
    }
}
