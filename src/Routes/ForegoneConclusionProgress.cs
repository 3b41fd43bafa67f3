/*
 * Tracks the Foregone Conclusion route across a run. Game hooks award "deeds" as single bits in a
 * byte, which lives on one networked, scene-persistent run-state object. Once Required deeds are
 * held, the teleporter gains a ForegoneConclusionTeleporter component. Leaving through the marked
 * portal into voidraid selects a visit. For that visit the special encounter is enabled, the outro
 * portal is swapped for the continuation portal, and the raid is kept out of the stage-clear
 * count. Starting any stage other than voidraid clears the selection.
 */
using System;
using UnityEngine;

namespace HurricaneDifficulty.Routes
{
    /// <summary>
    /// Deeds are one bit each, limited to the AllDeeds mask of the low six bits.
    /// </summary>
    internal static class ForegoneConclusionProgress
    {
        internal const int Required = 3;
        internal const byte AllDeeds = 63;
        internal const float PortalSeparation = 10f;
        internal const float OrbSeparation = 2.5f;

        /// <summary>
        /// Masks off bits outside AllDeeds, then clears the lowest set bit each pass. For example,
        /// 11 (binary 1011) loops three times and gives 3.
        /// </summary>
        internal static int Count(byte deeds) { int count = 0; for (int bits = deeds & AllDeeds; bits != 0; bits &= bits - 1) count++; return count; }
        /// <summary>
        /// Accepts only a deed that is exactly one bit inside AllDeeds, not already held, while
        /// fewer than Required are held. For example, deeds 5 (binary 101) plus bit 2 becomes 7,
        /// and any further deed is refused because the count is 3. Returns true only when the mask
        /// changed.
        /// </summary>
        internal static bool TryAdd(ref byte deeds, ForegoneConclusionDeed deed)
        {
            int bit = (byte)deed;
            if (bit == 0 || (bit & (bit - 1)) != 0 || (bit & ~AllDeeds) != 0 ||
                (deeds & bit) != 0 || Count(deeds) >= Required) return false; deeds = (byte)(deeds | bit); return true;
        }
        /// <summary>
        /// Needs a full run of at least nine rounds: 9 of 9 passes, 8 of 9 fails, and 5 of 5 fails.
        /// </summary>
        internal static bool ClearedVoidFields(int cleared, int total) => total >= 9 && cleared >= total;
        /// <summary>
        /// Keeps an orb at least 6 units out and OrbSeparation beyond the other orb. A distance of
        /// 2 gives 6; a distance of 5 gives 7.5.
        /// </summary>
        internal static float OrbRadius(float otherOrbDistance) => Math.Max(6f, otherOrbDistance + OrbSeparation);
    }

    /// <summary>Thin bridge between explicit lunar portals and the vanilla void encounter.</summary>
    internal static class ForegoneConclusionRouteModule
    {
        internal const string PortalOpenToken = "RESONATORS_FOREGONE_PORTAL_OPEN";
        /// <summary>
        /// Must equal the literal context token set on the entry prefab in
        /// ForegoneConclusionPortalContent.Register.
        /// </summary>
        internal const string PortalContextToken = "RESONATORS_FOREGONE_PORTAL_CONTEXT";

        /// <summary>
        /// Counts 1 to 3 are registered in RegisterLanguage, matching the deed count after each
        /// award.
        /// </summary>
        internal static string ProgressToken(int count) => $"RESONATORS_FOREGONE_PROGRESS_{count}";

        /// <summary>
        /// True only while the route is enabled, the run state exists and a portal entry has
        /// selected the current visit.
        /// </summary>
        internal static bool IsSelectedVisit => ConcordSeedModule.IsEnabledForCurrentRun() &&
            ForegoneConclusionRunState.Instance &&
            ForegoneConclusionRunState.Instance.SelectedVisit;

        /// <summary>
        /// Content must be registered before the hooks fire, because StartRun, the exit hooks and
        /// AuditPortals read its cards and prefabs.
        /// </summary>
        internal static void Install()
        {
            ForegoneConclusionPortalContent.Register(); RegisterLanguage();
            RoR2.Run.onRunStartGlobal += RunStarted;
            RoR2.Run.onRunDestroyGlobal += RunDestroyed;
            RoR2.GlobalEventManager.onCharacterDeathGlobal += CharacterDied;
            RoR2.Stage.onServerStageBegin += StageStarted;
            RoR2.SceneExitController.onFinishExit += ExitFinished;
            RoR2.TeleporterInteraction.onTeleporterChargedGlobal += TeleporterCharged;
            On.EntityStates.VoidCamp.Deactivate.OnEnter += VoidSeedCleared;
            On.RoR2.ArenaMissionController.EndRound += ArenaRoundEnded;
            On.RoR2.SeerStationController.SetRunNextStageToTarget += DreamSelected;
            On.RoR2.VoidRaidGauntletController.Start += VoidRaidStarted;
            On.RoR2.VoidRaidGauntletController.SpawnOutroPortal += SpawnContinuationPortal;
            On.RoR2.Run.AdvanceStage += AdvanceStage;
            RoR2.RoR2Application.onLoad += AuditPortals;
        }

        /// <summary>
        /// Removes the same handlers Install added. On the server it also destroys the live
        /// run-state object, so its FixedUpdate polling stops.
        /// </summary>
        internal static void Uninstall()
        {
            RoR2.Run.onRunStartGlobal -= RunStarted; RoR2.Run.onRunDestroyGlobal -= RunDestroyed;
            RoR2.GlobalEventManager.onCharacterDeathGlobal -= CharacterDied;
            RoR2.Stage.onServerStageBegin -= StageStarted;
            RoR2.SceneExitController.onFinishExit -= ExitFinished;
            RoR2.TeleporterInteraction.onTeleporterChargedGlobal -= TeleporterCharged;
            On.EntityStates.VoidCamp.Deactivate.OnEnter -= VoidSeedCleared;
            On.RoR2.ArenaMissionController.EndRound -= ArenaRoundEnded;
            On.RoR2.SeerStationController.SetRunNextStageToTarget -= DreamSelected;
            On.RoR2.VoidRaidGauntletController.Start -= VoidRaidStarted;
            On.RoR2.VoidRaidGauntletController.SpawnOutroPortal -= SpawnContinuationPortal;
            On.RoR2.Run.AdvanceStage -= AdvanceStage;
            RoR2.RoR2Application.onLoad -= AuditPortals;
            if (ForegoneConclusionRunState.Instance && UnityEngine.Networking.NetworkServer.active)
                UnityEngine.Networking.NetworkServer.Destroy(ForegoneConclusionRunState.Instance.gameObject);
        }

        /// <summary>
        /// Creates the run state only on the server, outside both pantheon modes and Infinite Tower
        /// runs, and only when both required expansions are enabled. Otherwise Instance stays null
        /// and every other handler returns early.
        /// </summary>
        private static void RunStarted(RoR2.Run run)
        {
            if (!UnityEngine.Networking.NetworkServer.active ||
                Pantheon.PantheonModule.IsActive || DuelPantheon.DuelModule.IsActive ||
                run is RoR2.InfiniteTowerRun || !run.IsExpansionEnabled(ConcordSeedModule.ExpansionDef) ||
                !run.IsExpansionEnabled(ForegoneConclusionPortalContent.VoidExpansion)) return;
            UnityEngine.Networking.NetworkServer.Spawn(UnityEngine.Object.Instantiate(
                ForegoneConclusionPortalContent.RunStatePrefab));
        }

        private static void RunDestroyed(RoR2.Run run)
        {
            if (UnityEngine.Networking.NetworkServer.active &&
                ForegoneConclusionRunState.Instance)
                UnityEngine.Networking.NetworkServer.Destroy(
                    ForegoneConclusionRunState.Instance.gameObject);
        }

        /// <summary>
        /// The selection lasts only through the voidraid stage it was made for. SelectVisit(false)
        /// also drops the saved continuation scene.
        /// </summary>
        private static void StageStarted(RoR2.Stage stage)
        {
            if (stage.sceneDef.baseSceneName != "voidraid")
                ForegoneConclusionRunState.Instance?.SelectVisit(false);
        }
        /// <summary>
        /// Central gate for every deed source: server only, never while the pantheon is active, and
        /// a no-op when no run state exists.
        /// </summary>
        private static void Award(ForegoneConclusionDeed deed)
        {
            if (UnityEngine.Networking.NetworkServer.active && !Pantheon.PantheonModule.IsActive)
                ForegoneConclusionRunState.Instance?.Award(deed);
        }

        /// <summary>
        /// Only non-player victims killed with player credit count. The victim's body index chooses
        /// among three boss deeds.
        /// </summary>
        private static void CharacterDied(RoR2.DamageReport report)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !report.victimBody ||
                report.victimTeamIndex == RoR2.TeamIndex.Player || !PlayerCredit(report)) return;
            var id = report.victimBodyIndex;
            if (id == RoR2.BodyCatalog.FindBodyIndex("VagrantBody")) Award(ForegoneConclusionDeed.Vagrant);
            else if (id == RoR2.BodyCatalog.FindBodyIndex("ElectricWormBody"))
                Award(ForegoneConclusionDeed.OverloadingWorm);
            else if (id == RoR2.BodyCatalog.FindBodyIndex("SuperRoboBallBossBody"))
                Award(ForegoneConclusionDeed.AlloyWorshipUnit);
        }

        /// <summary>
        /// A non-player attacker still counts if its owner chain reaches a player master within 8
        /// steps, for example a minion owned by a player's drone.
        /// </summary>
        private static bool PlayerCredit(RoR2.DamageReport report)
        {
            if (report.attackerTeamIndex == RoR2.TeamIndex.Player) return true;
            var master = report.attackerMaster;
            for (int walked = 0; master && walked < 8; walked++)
            {
                if (master.teamIndex == RoR2.TeamIndex.Player) return true;
                master = master.minionOwnership
                    ? master.minionOwnership.ownerMaster : null;
            }
            return false;
        }

        /// <summary>
        /// The original state runs first, then the deed is awarded.
        /// </summary>
        private static void VoidSeedCleared(On.EntityStates.VoidCamp.Deactivate.orig_OnEnter orig,
            EntityStates.VoidCamp.Deactivate self)
        { orig(self); Award(ForegoneConclusionDeed.VoidSeed); }

        private static void ArenaRoundEnded(On.RoR2.ArenaMissionController.orig_EndRound orig,
            RoR2.ArenaMissionController self)
        { orig(self); if (self.gameObject.scene.name == "arena" &&
            ForegoneConclusionProgress.ClearedVoidFields(self.clearedRounds, self.totalRoundsMax))
                Award(ForegoneConclusionDeed.VoidFields); }

        /// <summary>
        /// After the seer sets the destination in the bazaar, the deed is awarded only if the
        /// resolved exit now points explicitly at that seer's target scene. Falling back to the
        /// first exit follows the seer's own flag.
        /// </summary>
        private static void DreamSelected(On.RoR2.SeerStationController.orig_SetRunNextStageToTarget orig,
            RoR2.SeerStationController self)
        {
            orig(self);
            if (!UnityEngine.Networking.NetworkServer.active || self.gameObject.scene.name != "bazaar") return;
            var target = RoR2.SceneCatalog.GetSceneDef((RoR2.SceneIndex)self.ReturnTargetSceneDefIndex());
            var exit = self.explicitTargetSceneExitController;
            if (!exit && self.fallBackToFirstActiveExitController)
                exit = RoR2.InstanceTracker.FirstOrNull<RoR2.SceneExitController>();
            if (target && exit &&
                !exit.useRunNextStageScene && exit.destinationScene == target)
                Award(ForegoneConclusionDeed.BazaarDream);
        }

        /// <summary>
        /// Runs whenever an exit finishes on the server. Taking the continuation portal during a
        /// selected visit leaves the selection alone; StageStarted clears it on the next stage. Any
        /// other exit selects or deselects, depending on whether it is the marked entry portal
        /// headed to voidraid.
        /// </summary>
        private static void ExitFinished(RoR2.SceneExitController exit)
        {
            if (!UnityEngine.Networking.NetworkServer.active ||
                !ForegoneConclusionRunState.Instance) return;
            if (IsSelectedVisit &&
                exit.GetComponent<ForegoneConclusionContinuationPortal>()) return;
            bool selected = exit.GetComponent<ForegoneConclusionPortalMarker>() &&
                exit.destinationScene && exit.destinationScene.baseSceneName == "voidraid";
            // Must run before SelectVisit, while nextStageScene still holds the stage the run
            // would have entered. The continuation portal later uses it.
            if (selected) ForegoneConclusionRunState.Instance.CaptureContinuation();
            ForegoneConclusionRunState.Instance.SelectVisit(selected);
        }

        /// <summary>
        /// For a selected voidraid visit, marks the voidraid SceneDef as not advancing the stage
        /// counter just for this call, so the raid is not counted as a clear. The finally block
        /// restores the flag, because the SceneDef is shared by later visits.
        /// </summary>
        private static void AdvanceStage(On.RoR2.Run.orig_AdvanceStage orig, RoR2.Run run, RoR2.SceneDef nextScene)
        {
            var current = RoR2.SceneCatalog.GetSceneDefForCurrentScene();
            if (!UnityEngine.Networking.NetworkServer.active ||
                HurricaneDifficulty.Pantheon.PantheonModule.IsActive || !IsSelectedVisit ||
                !current || current.baseSceneName != "voidraid")
            { orig(run, nextScene); return; }
            bool originalCounterPolicy = current.preventStageAdvanceCounter;
            try
            {
                current.preventStageAdvanceCounter = true;
                HurricaneDifficulty.Pantheon.PantheonModule.Log.LogInfo(
                    $"Foregone Conclusion continuation: excluding voidraid from stage-clear count (clears={run.stageClearCount}).");
                orig(run, nextScene);
            }
            finally { current.preventStageAdvanceCounter = originalCounterPolicy; }
        }

        /// <summary>
        /// Adds the teleporter component once per teleporter, as soon as a qualified run charges
        /// it.
        /// </summary>
        private static void TeleporterCharged(RoR2.TeleporterInteraction teleporter)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !teleporter ||
                !ForegoneConclusionRunState.Instance ||
                !ForegoneConclusionRunState.Instance.Qualified) return;
            if (!teleporter.GetComponent<ForegoneConclusionTeleporter>())
                teleporter.gameObject.AddComponent<ForegoneConclusionTeleporter>();
        }

        /// <summary>
        /// The encounter is enabled before the original Start runs.
        /// </summary>
        private static void VoidRaidStarted(On.RoR2.VoidRaidGauntletController.orig_Start orig,
            RoR2.VoidRaidGauntletController self)
        { TryEnableEncounter(self); orig(self); }

        /// <summary>
        /// For a selected visit, the vanilla outro card is swapped for the continuation card only
        /// while the original spawn runs, then restored, so unselected visits keep the normal
        /// outro.
        /// </summary>
        private static void SpawnContinuationPortal(On.RoR2.VoidRaidGauntletController.orig_SpawnOutroPortal orig,
            RoR2.VoidRaidGauntletController self)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !IsSelectedVisit ||
                Pantheon.PantheonModule.IsActive ||
                self.gameObject.scene.name != "voidraid") { orig(self); return; }
            var original = self.outroPortalSpawnCard;
            try
            {
                self.outroPortalSpawnCard = ForegoneConclusionPortalContent.ContinuationCard;
                orig(self);
            }
            finally { self.outroPortalSpawnCard = original; }
        }

        /// <summary>
        /// Shared by the Start hook and the run state's polling, so calling it more than once per
        /// encounter must be tolerated by EnableForEncounter.
        /// </summary>
        internal static void TryEnableEncounter(RoR2.VoidRaidGauntletController encounter)
        {
            if (IsSelectedVisit && !Pantheon.PantheonModule.IsActive &&
                encounter.gameObject.scene.name == "voidraid")
                HurricaneDifficulty.Pantheon.ForegoneConclusionEncounterController.EnableForEncounter(encounter);
        }

        /// <summary>
        /// Runs on game load and only logs. It checks that entry and continuation are distinct
        /// prefabs with the right marker components, the continuation exit ignores the run's next
        /// stage, no game-ending controller is present, and the continue token matches.
        /// </summary>
        private static void AuditPortals()
        {
            var entry = ForegoneConclusionPortalContent.PortalCard.prefab;
            var continuation = ForegoneConclusionPortalContent.ContinuationCard.prefab;
            var exit = continuation.GetComponent<RoR2.SceneExitController>();
            bool valid = entry != continuation && entry.GetComponent<ForegoneConclusionPortalMarker>() &&
                continuation.GetComponent<ForegoneConclusionContinuationPortal>() &&
                !continuation.GetComponent<ForegoneConclusionPortalMarker>() && exit &&
                !exit.useRunNextStageScene && !continuation.GetComponent<RoR2.GameEndingController>() &&
                continuation.GetComponent<RoR2.GenericInteraction>().contextToken ==
                    "RESONATORS_FOREGONE_CONTINUE";
            string message = $"Foregone Conclusion portal audit: separateEntryAndContinuation={entry != continuation}, valid={valid}.";
            if (valid) HurricaneDifficulty.Pantheon.PantheonModule.Log.LogInfo(message);
            else HurricaneDifficulty.Pantheon.PantheonModule.Log.LogError(message);
        }

        private static void RegisterLanguage()
        {
            string[] chinese = { "某处的目光，落在了你身上。", "那道目光，正循着你的足迹靠近。", "一缕紫光，缠上了前行的道路。" };
            string[] english = { "A distant gaze falls upon you.", "That gaze draws closer, following your footsteps.", "A violet light coils around the path ahead." };
            for (int i = 0; i < chinese.Length; i++)
            {
                R2API.LanguageAPI.Add(ProgressToken(i + 1), "<style=cWorldEvent>" + english[i] + "</style>");
                R2API.LanguageAPI.Add(ProgressToken(i + 1), "<style=cWorldEvent>" + chinese[i] + "</style>", "zh-CN");
            }
            R2API.LanguageAPI.Add(PortalOpenToken, "<style=cWorldEvent>A portal to the Foregone Conclusion has opened.</style>");
            R2API.LanguageAPI.Add(PortalOpenToken, "<style=cWorldEvent>一道通往既定终局的传送门开启了。</style>", "zh-CN");
            R2API.LanguageAPI.Add(PortalContextToken, "Enter the Foregone Conclusion");
            R2API.LanguageAPI.Add(PortalContextToken, "前往既定终局", "zh-CN");
            R2API.LanguageAPI.Add("RESONATORS_FOREGONE_CONTINUE", "Continue the journey");
            R2API.LanguageAPI.Add("RESONATORS_FOREGONE_CONTINUE", "继续旅程", "zh-CN");
        }
    }

    /// <summary>
    /// Single per-run authority. The server mutates deeds and selection, and clients receive both
    /// through OnSerialize. DontDestroyOnLoad keeps it alive across stage loads until the run ends.
    /// </summary>
    internal sealed class ForegoneConclusionRunState : UnityEngine.Networking.NetworkBehaviour
    {
        internal static ForegoneConclusionRunState Instance { get; private set; }
        /// <summary>
        /// scanTimer throttles FixedUpdate polling to one scan per 0.25 seconds.
        /// </summary>
        private byte deeds; private bool selectedVisit; private float scanTimer;
        internal bool Qualified => ConcordSeedModule.IsEnabledForCurrentRun() &&
            ForegoneConclusionProgress.Count(deeds) >= ForegoneConclusionProgress.Required;
        internal bool SelectedVisit => selectedVisit;
        /// <summary>
        /// Not serialized, so it is only meaningful on the server, where the continuation portal
        /// reads it.
        /// </summary>
        internal RoR2.SceneDef ContinuationScene { get; private set; }

        internal void CaptureContinuation()
        {
            if (!UnityEngine.Networking.NetworkServer.active || !RoR2.Run.instance) return;
            ContinuationScene = RoR2.Run.instance.nextStageScene;
            HurricaneDifficulty.Pantheon.PantheonModule.Log.LogInfo(
                "Foregone Conclusion continuation saved: " + ContinuationScene?.baseSceneName + ".");
        }

        /// <summary>
        /// The newest instance always takes over Instance.
        /// </summary>
        private void Awake() { Instance = this; UnityEngine.Object.DontDestroyOnLoad(gameObject); }
        /// <summary>
        /// Clears Instance only if this object still owns it, so a newer instance is not unset.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        internal void Award(ForegoneConclusionDeed deed)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !ConcordSeedModule.IsEnabledForCurrentRun() ||
                !ForegoneConclusionProgress.TryAdd(ref deeds, deed)) return;
            SetDirtyBit(1u);
            int count = ForegoneConclusionProgress.Count(deeds);
            RoR2.Chat.SendBroadcastChat(new RoR2.Chat.SimpleChatMessage
            { baseToken = ForegoneConclusionRouteModule.ProgressToken(count) });
            HurricaneDifficulty.Pantheon.PantheonModule.Log.LogInfo(
                $"Foregone Conclusion route progress {count}/{ForegoneConclusionProgress.Required}: {deed} (mask={deeds}).");
        }

        /// <summary>
        /// Repeating the current value does nothing. Deselecting also forgets the saved
        /// continuation scene.
        /// </summary>
        internal void SelectVisit(bool selected)
        {
            if (!UnityEngine.Networking.NetworkServer.active || selectedVisit == selected) return;
            selectedVisit = selected;
            if (!selected) ContinuationScene = null;
            SetDirtyBit(1u);
            if (selected) HurricaneDifficulty.Pantheon.PantheonModule.Log.LogInfo(
                "Foregone Conclusion portal selected; next voidraid visit uses the special encounter.");
        }

        /// <summary>
        /// Fallback to the hooks, polled every 0.25 seconds. It attaches the teleporter component
        /// whenever the run is qualified and enables the encounter whenever a voidraid controller
        /// exists during a selected visit.
        /// </summary>
        private void FixedUpdate()
        {
            if (!RoR2.Run.instance) return;
            scanTimer -= UnityEngine.Time.fixedDeltaTime;
            if (scanTimer > 0f) return;
            scanTimer = 0.25f;
            var teleporter = RoR2.TeleporterInteraction.instance;
            if (Qualified && teleporter &&
                !teleporter.GetComponent<ForegoneConclusionTeleporter>())
                teleporter.gameObject.AddComponent<ForegoneConclusionTeleporter>();
            if (selectedVisit && RoR2.VoidRaidGauntletController.instance)
                ForegoneConclusionRouteModule.TryEnableEncounter(RoR2.VoidRaidGauntletController.instance);
        }

        /// <summary>
        /// Sends both fields together, whenever the state is initial or any dirty bit is set.
        /// </summary>
        public override bool OnSerialize(UnityEngine.Networking.NetworkWriter writer, bool initialState)
        {
            if (!initialState && syncVarDirtyBits == 0u) return false;
            writer.Write(deeds); writer.Write(selectedVisit); return true;
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader, bool initialState)
        {
            // Incoming deeds are masked to AllDeeds. Resetting scanTimer makes the next
            // FixedUpdate scan immediately with the new state.
            deeds = (byte)(reader.ReadByte() & ForegoneConclusionProgress.AllDeeds); selectedVisit = reader.ReadBoolean(); scanTimer = 0f;
        }
    }
}
