/*
 * Runs a paid, once-per-run route that ends the run with a custom win on the moon. A networked
 * run-state object is spawned at run start only in eligible runs and survives scene loads. In the
 * bazaar, Newt gets an interaction. The first participating player who pays four lunar coins
 * selects the route for everyone, and the covenant item is granted to every participating player,
 * now and whenever they load a scene. On the moon, holding the covenant or having entered phase 1
 * marks the encounter. In phase 4 the spawn is prepared at the arena centre and a ghost can be
 * summoned. The victory state then triggers the registered ending.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates.Missions.BrotherEncounter;
using EntityStates.SolusHeart.Giant;
using HurricaneDifficulty.Pantheon;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Routes;

/// <summary>
/// Run-wide route state. Its three flags are written on the server and replicated to clients
/// through the serialize overrides below.
/// </summary>
internal sealed class KingUnboundedRunState : NetworkBehaviour
{
    internal static KingUnboundedRunState Instance { get; private set; }
    internal bool Selected { get; private set; }
    internal bool EncounterSelected { get; private set; }
    internal bool MoonAnnouncementSent { get; private set; }
    internal CharacterMaster Ghost;
    /// <summary>
    /// Records users who already got their covenant grant this run, so reloads or repeated scene
    /// loads never grant twice.
    /// </summary>
    private readonly HashSet<NetworkUser> granted = [];

    void Awake() { Instance = this; DontDestroyOnLoad(gameObject); }
    void OnDestroy() { ClearGhost(); if (Instance == this) Instance = null; }

    internal bool TryPurchase(NetworkUser user)
    {
        // Selected makes the purchase one-shot: once any player buys, every later call fails.
        if (!NetworkServer.active || Selected || !user || !user.isParticipating ||
            !KingUnboundedRouteModule.IsEligibleRun || user.lunarCoins < KingUnboundedRouteModule.Price) return false;
        Selected = true;
        SetDirtyBit(1);
        user.DeductLunarCoins(KingUnboundedRouteModule.Price);
        // GrantCovenant requires Selected, so it has to run after the flag is set. Users who are
        // not yet ready are picked up later by the scene-load hook.
        foreach (var candidate in NetworkUser.readOnlyInstancesList) GrantCovenant(candidate);
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = KingUnboundedRouteModule.NewtSpeech });
        PantheonModule.Log.LogInfo($"King Unbounded route selected at Newt: charged {KingUnboundedRouteModule.Price} lunar coins, once per Run.");
        return true;
    }

    internal void AnnounceMoon()
    {
        // Fires at most once per run, and only if some player actually holds the covenant.
        if (!NetworkServer.active || !UnboundedCovenantModule.AnyPlayerHas() || MoonAnnouncementSent) return;
        MoonAnnouncementSent = true; SetDirtyBit(1); Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = KingUnboundedRouteModule.MoonSpeech });
    }

    internal void ClearGhost()
    {
        if (NetworkServer.active && Ghost) MithrixGhostSkills.DestroyWithBody(Ghost);
        Ghost = null;
    }
    internal void GrantCovenant(NetworkUser user)
    {
        // granted.Add comes last, so a user who fails an earlier check, for example with no master
        // yet, is not marked and can still be granted on a later load.
        if (!NetworkServer.active || !Selected || !user || !user.isParticipating || !user.master || !user.master.inventory || !granted.Add(user)) return;
        if (!UnboundedCovenantModule.Has(user.master.inventory))
        {
            // Players granted while already on the moon get the noticed variant of the item
            // instead of the plain one.
            var item = UnboundedCovenantModule.IsMoon() ? UnboundedCovenantModule.NoticedItem : UnboundedCovenantModule.Item;
            user.master.inventory.GiveItemPermanent(item);
            CharacterMasterNotificationQueue.SendCustomNotification(user.master, item.itemIndex,
                new CharacterMasterNotificationQueue.CustomOverrideInfo());
        }
    }
    internal void SelectEncounter()
    {
        if (!NetworkServer.active) return;
        EncounterSelected = true; SetDirtyBit(1);
    }
    internal void ResetEncounter() { if (!NetworkServer.active) return; EncounterSelected = false; SetDirtyBit(1); }
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    { if (!initialState && syncVarDirtyBits == 0) return false; writer.Write(Selected); writer.Write(EncounterSelected); writer.Write(MoonAnnouncementSent); return true; }
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    { Selected = reader.ReadBoolean(); EncounterSelected = reader.ReadBoolean(); MoonAnnouncementSent = reader.ReadBoolean(); }
}

internal sealed class KingUnboundedNewtInteraction : MonoBehaviour, IInteractable
{
    internal const string ContextToken = "RESONATORS_KING_NEWT_CONTEXT";
    public string GetContextString(Interactor activator) => Language.GetString(ContextToken);
    public Interactability GetInteractability(Interactor activator)
    {
        var body = GetComponent<CharacterBody>();
        // Newt is offered only in the bazaar scene, in an eligible run, before anyone has bought,
        // and while the shopkeeper body is alive and not player-controlled.
        if (!KingUnboundedRouteModule.IsEligibleRun || gameObject.scene.name != "bazaar" || !KingUnboundedRunState.Instance ||
            KingUnboundedRunState.Instance.Selected || !body || body.isPlayerControlled ||
            !body.healthComponent || !body.healthComponent.alive) return Interactability.Disabled;
        var player = activator ? Util.LookUpBodyNetworkUser(activator.gameObject) : null;
        // A valid Newt shows the prompt, but activators who are not participating or lack four
        // coins get ConditionsNotMet instead of Available.
        return !player || !player.isParticipating || player.lunarCoins < KingUnboundedRouteModule.Price
            ? Interactability.ConditionsNotMet : Interactability.Available;
    }
    public void OnInteractionBegin(Interactor activator)
    { if (NetworkServer.active && GetInteractability(activator) == Interactability.Available) KingUnboundedRunState.Instance.TryPurchase(Util.LookUpBodyNetworkUser(activator.gameObject)); }
    public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
    public bool ShouldShowOnScanner() => KingUnboundedRouteModule.IsEligibleRun && KingUnboundedRunState.Instance && !KingUnboundedRunState.Instance.Selected;
    public bool ShouldProximityHighlight() => true;
}

internal static class KingUnboundedRouteModule
{
    internal const uint Price = 4;
    internal const string NewtSpeech = "RESONATORS_KING_NEWT_SPEECH";
    internal const string MoonSpeech = "RESONATORS_KING_MOON_SPEECH";
    private static GameObject runStatePrefab;
    private static GameEndingDef ending;
    /// <summary>
    /// Eligibility excludes Simulacrum runs and the Pantheon and duel modes, and requires the
    /// Concord seed to be enabled for the current run.
    /// </summary>
    internal static bool IsEligibleRun => Run.instance && Run.instance is not InfiniteTowerRun &&
        !PantheonModule.IsActive && !DuelPantheon.DuelModule.IsActive && ConcordSeedModule.IsEnabledForCurrentRun();
    /// <summary>
    /// True on moon or moon2 when the encounter was flagged this stage or any player holds the
    /// covenant.
    /// </summary>
    internal static bool IsSelectedMoon
    { get { if (IsEligibleRun && KingUnboundedRunState.Instance && (KingUnboundedRunState.Instance.EncounterSelected || UnboundedCovenantModule.AnyPlayerHas())) { return IsMoon(SceneCatalog.GetSceneDefForCurrentScene()); } return false; } }
    /// <summary>
    /// Narrows the moon check to while the brother encounter's phase counter reads 1 through 5.
    /// </summary>
    internal static bool IsMoonEncounter => IsSelectedMoon && PhaseCounter.instance && PhaseCounter.instance.phase is >= 1 and <= 5;
    private static bool IsMoon(SceneDef scene) => scene && scene.baseSceneName is "moon2" or "moon";

    internal static void Install()
    {
        runStatePrefab = PrefabAPI.CreateEmptyPrefab("ResonatorsKingUnboundedRunState");
        runStatePrefab.AddComponent<KingUnboundedRunState>();
        UnboundedCovenantModule.Install();
        RegisterNewtInteraction(); RegisterLanguage();
        ending = ScriptableObject.CreateInstance<GameEndingDef>(); ending.cachedName = "ResonatorsPossibilityBoundaryEnding";
        ending.endingTextToken = "RESONATORS_KING_ENDING"; ending.isWin = true; ending.showCredits = false;
        ending.lunarCoinReward = 25;
        ending.gameOverControllerState = new(typeof(EntityStates.GameOver.LingerShort));
        ending.backgroundColor = new(0.025f, 0.035f, 0.09f); ending.foregroundColor = new(0.48f, 0.72f, 1f);
        // Registration failure stops installation, because without the def Finish would have no
        // ending to start.
        if (!ContentAddition.AddGameEndingDef(ending)) throw new System.InvalidOperationException("King Unbounded ending registration failed.");
        ContentAddition.AddEntityState<KingUnboundedRouteVictory>(out _);
        Run.onRunStartGlobal += RunStarted; Run.onRunDestroyGlobal += RunDestroyed; Stage.onServerStageBegin += StageStarted;
        NetworkUser.onNetworkUserLoadedSceneServer += PlayerLoaded;
        On.EntityStates.Missions.BrotherEncounter.Phase1.OnEnter += FirstPhase;
        On.RoR2.ScriptedCombatEncounter.BeginEncounter += PrepareEncounter;
        On.RoR2.BazaarController.Start += BazaarStarted;
        RoR2Application.onLoad += Audit;
    }
    internal static void Uninstall()
    {
        Run.onRunStartGlobal -= RunStarted; Run.onRunDestroyGlobal -= RunDestroyed; Stage.onServerStageBegin -= StageStarted;
        NetworkUser.onNetworkUserLoadedSceneServer -= PlayerLoaded;
        On.EntityStates.Missions.BrotherEncounter.Phase1.OnEnter -= FirstPhase;
        On.RoR2.ScriptedCombatEncounter.BeginEncounter -= PrepareEncounter;
        On.RoR2.BazaarController.Start -= BazaarStarted; RoR2Application.onLoad -= Audit;
        UnboundedCovenantModule.Uninstall();
        // Removes a live run state so its ghost is cleared by OnDestroy.
        if (NetworkServer.active && KingUnboundedRunState.Instance) NetworkServer.Destroy(KingUnboundedRunState.Instance.gameObject);
    }

    private static void RunStarted(Run run)
    { if (NetworkServer.active && IsEligibleRun) NetworkServer.Spawn(Object.Instantiate(runStatePrefab)); }
    private static void RunDestroyed(Run run)
    { if (NetworkServer.active && KingUnboundedRunState.Instance) NetworkServer.Destroy(KingUnboundedRunState.Instance.gameObject); }
    /// <summary>
    /// Runs every stage start: the ghost is removed and the encounter flag reset before checking
    /// the moon. That means the announcement on arrival depends only on covenant ownership.
    /// </summary>
    private static void StageStarted(Stage stage)
    { KingUnboundedRunState.Instance?.ClearGhost(); KingUnboundedRunState.Instance?.ResetEncounter(); if (IsSelectedMoon) KingUnboundedRunState.Instance.AnnounceMoon(); }
    private static void PlayerLoaded(NetworkUser user) => KingUnboundedRunState.Instance?.GrantCovenant(user);
    private static void FirstPhase(On.EntityStates.Missions.BrotherEncounter.Phase1.orig_OnEnter orig, Phase1 self)
    {
        // The flag is set before the original phase entry runs, so anything reacting to phase 1
        // already sees the route selected.
        if (NetworkServer.active && IsSelectedMoon) KingUnboundedRunState.Instance.SelectEncounter();
        orig(self);
    }
    private static void BazaarStarted(On.RoR2.BazaarController.orig_Start orig, BazaarController self)
    { if (IsEligibleRun && self.shopkeeper) EnsureNewtInteraction(self.shopkeeper); orig(self); }
    private static void PrepareEncounter(On.RoR2.ScriptedCombatEncounter.orig_BeginEncounter orig, ScriptedCombatEncounter self)
    {
        // Only the arena's own Phase4 encounter is redirected. Other scripted encounters during
        // phase 4 pass through untouched.
        if (NetworkServer.active && IsMoonEncounter && PhaseCounter.instance.phase == 4)
        {
            var arena = FindArena(self.gameObject);
            if (arena && arena.FindChild("Phase4") == self.transform)
            {
                var center = FindCenter(arena);
                if (center) KingUnboundedFinalPhase.PrepareSpawn(self, center);
                else throw new System.InvalidOperationException("King Unbounded route arena center is missing.");
            }
        }
        orig(self);
    }
    /// <summary>
    /// Walks from the source up through its parents to the first ChildLocator that exposes both
    /// Phase1 and Phase4 children. Returns null if none does.
    /// </summary>
    private static ChildLocator FindArena(GameObject source)
    {
        for (var transform = source.transform; transform; transform = transform.parent)
        { var locator = transform.GetComponent<ChildLocator>(); if (locator && locator.FindChild("Phase1") && locator.FindChild("Phase4")) return locator; }
        return null;
    }
    /// <summary>
    /// The centre is the first non-null explicit spawn position among the Phase1 encounter's
    /// spawns.
    /// </summary>
    private static Transform FindCenter(ChildLocator arena)
        => arena.FindChild("Phase1").GetComponent<ScriptedCombatEncounter>().spawns
            .Select(s => s.explicitSpawnPosition).FirstOrDefault(p => p);

    internal static void SpawnGhost(EntityStateMachine encounter)
    {
        // Only one ghost exists at a time. A live Ghost reference blocks further summons until
        // ClearGhost runs.
        if (!NetworkServer.active || !IsMoonEncounter || !KingUnboundedRunState.Instance || KingUnboundedRunState.Instance.Ghost) return;
        var arena = FindArena(encounter.gameObject); var spawn = arena ? FindCenter(arena) : null;
        if (!spawn) return;
        // The ghost spawns 12 units in front of the arena centre, facing along it, on the monster
        // team at ambient level. The Ghost item is given before the master finishes spawning.
        KingUnboundedRunState.Instance.Ghost = new MasterSummon
        {
            masterPrefab = PantheonModule.ParhelionMithrixSpawnCard.prefab,
            position = spawn.position + spawn.forward * 12f,
            rotation = spawn.rotation,
            teamIndexOverride = TeamIndex.Monster,
            ignoreTeamMemberLimit = true,
            useAmbientLevel = true,
            preSpawnSetupCallback = master => master.inventory.GiveItemPermanent(RoR2Content.Items.Ghost)
        }.Perform();
        MithrixGhostSkills.RemovePizzaHealthGate(KingUnboundedRunState.Instance.Ghost);
    }
    internal static void Finish()
    {
        // Guards against starting a second game over if the victory state is entered again after
        // the run already ended.
        if (!NetworkServer.active || !IsMoonEncounter || !Run.instance || Run.instance.isGameOverServer) return;
        KingUnboundedRunState.Instance?.ClearGhost();
        Run.instance.BeginGameOver(ending);
        PantheonModule.Log.LogInfo("King Unbounded route complete: Possibility Boundary, 25 lunar coins per participant, no escape.");
    }
    private static void RegisterNewtInteraction()
    {
        var newt = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/ShopkeeperBody");
        if (!newt) throw new System.InvalidOperationException("Newt body prefab is missing.");
        EnsureNewtInteraction(newt);
    }
    private static void EnsureNewtInteraction(GameObject newt)
    {
        // Safe to call repeatedly: the prefab and each bazaar shopkeeper get the component and
        // trigger only once.
        if (newt.GetComponent<KingUnboundedNewtInteraction>()) return;
        newt.AddComponent<KingUnboundedNewtInteraction>();
        // The child trigger sits on the pickups layer so interactors can hit it. Its EntityLocator
        // points back at Newt, where the IInteractable lives.
        var trigger = new GameObject("KingUnboundedNewtConversation");
        trigger.transform.SetParent(newt.transform, false);
        trigger.layer = LayerIndex.pickups.intVal;
        var capsule = trigger.AddComponent<CapsuleCollider>();
        var bodyCapsule = newt.GetComponent<CapsuleCollider>();
        // The trigger copies the body capsule when there is one. Otherwise it uses a Y-axis
        // capsule of radius 3 and height 6, centred 3 units up.
        capsule.center = bodyCapsule ? bodyCapsule.center : Vector3.up * 3f;
        capsule.radius = bodyCapsule ? bodyCapsule.radius : 3f;
        capsule.height = bodyCapsule ? bodyCapsule.height : 6f;
        capsule.direction = bodyCapsule ? bodyCapsule.direction : 1;
        capsule.isTrigger = true;
        trigger.AddComponent<EntityLocator>().entity = newt;
    }
    private static void RegisterLanguage()
    {
        Add(KingUnboundedNewtInteraction.ContextToken, $"向纽特询问月球之外的可能 <color=#9DBBFF>（{Price} 月球币）</color>",
            $"Ask Newt of possibilities beyond the moon <color=#9DBBFF>({Price} Lunar Coins)</color>");
        Add(NewtSpeech, "<color=#78BFFF>囚笼只困得住相信囚笼的人。那位王……早已越过群星，而月亮仍替他守着旧日的谎言。</color>",
            "<color=#78BFFF>A cage holds only those who believe in it. That king... has long crossed the stars, while the moon keeps his ancient lie.</color>");
        Add(MoonSpeech, "<color=#78BFFF>你抵达了传说中的牢狱。可群星之间，王的足迹从未断绝——此地从来不是他的边界。</color>",
            "<color=#78BFFF>You have reached the prison of legend. Yet the king's footsteps never ceased among the stars. This place was never his boundary.</color>");
        Add("RESONATORS_KING_ENDING", "可能性边界", "The Boundary of Possibility");
    }
    /// <summary>
    /// English is registered as the default text for the token, and the Chinese string as the zh-CN
    /// override.
    /// </summary>
    private static void Add(string token, string zh, string en) { LanguageAPI.Add(token, en); LanguageAPI.Add(token, zh, "zh-CN"); }
    /// <summary>
    /// Runs after content loads: the ending borrows the void ending's icon and material if that def
    /// exists, then a summary of registration state is logged.
    /// </summary>
    private static void Audit()
    {
        var voidEnding = DLC1Content.GameEndings.VoidEnding;
        if (voidEnding) { ending.icon = voidEnding.icon; ending.material = voidEnding.material; }
        var newt = BodyCatalog.FindBodyPrefab("ShopkeeperBody");
        var trigger = newt ? newt.transform.Find("KingUnboundedNewtConversation") : null;
        PantheonModule.Log.LogInfo($"King Unbounded route audit: newtInteraction={newt && newt.GetComponent<KingUnboundedNewtInteraction>()}, " +
            $"newtNetworkIdentity={newt && newt.GetComponent<NetworkIdentity>()}, trigger={trigger && trigger.GetComponent<Collider>().isTrigger}, " +
            $"price={Price}, ending={ending.cachedName}, win={ending.isWin}, lunarCoins={ending.lunarCoinReward}, " +
            $"endingRegistered={(int)ending.gameEndingIndex >= 0}, reportState={(int)EntityStateCatalog.GetStateIndex(ending.gameOverControllerState.stateType) >= 0}, " +
            $"victoryState={(int)EntityStateCatalog.GetStateIndex(typeof(KingUnboundedRouteVictory)) >= 0}.");
    }
}

/// <summary>
/// Entering this brother-encounter state is what completes the route, by calling Finish once the
/// base state has entered.
/// </summary>
internal sealed class KingUnboundedRouteVictory : EntityStates.Missions.BrotherEncounter.BrotherEncounterBaseState
{ public override void OnEnter() { base.OnEnter(); KingUnboundedRouteModule.Finish(); } }
