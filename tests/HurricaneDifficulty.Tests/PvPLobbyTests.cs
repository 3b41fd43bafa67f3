/*
 * Checks the PvP lobby: white and orange starting picks capped by host allowances and granted once
 * per run, preset slots kept as JSON in config entries, and loadout requests from a remote client
 * answered over a test connection. The last three tests build the settings overlay. They activate
 * a CharacterSelectController, run the panel's Start and click its injected settings button, then
 * pick tabs and click buttons in rows found by label text. Each assertion reads the config entry
 * or manager state that the click should have changed.
 */
using System.Linq;
using PvPMode.Config;
using PvPMode.Loadouts;
using PvPMode.Teams;
using PvPMode.UI;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class PvPLobbyTests
{
    /// <summary>
    /// The Crowbar index is the white pick used by every loadout test.
    /// </summary>
    private static readonly ItemIndex Crowbar = RoR2Content.Items.Crowbar.itemIndex;

    private static int Picked(ItemIndex item) => PvPStartingLoadoutManager.GetClientChoiceCount(StartingLoadoutCategory.White, (int)item, false);

    private static void Pick(ItemIndex item, int times)
    {
        // Each +1 is a separate request checked against the allowance, so asking three times with
        // an allowance of 2 leaves 2.
        for (int i = 0; i < times; i++) PvPStartingLoadoutManager.RequestSelectionChange(StartingLoadoutCategory.White, (int)item, false, 1);
    }

    /// <summary>A remote client's loadout request, in the layout the plugin reads.</summary>
    private sealed class LoadoutRequest : MessageBase
    {
        /// <summary>
        /// Tests send operations 1 and 0 without further meaning attached here.
        /// </summary>
        internal byte Operation;
        internal int Definition;
        internal int Delta;

        /// <summary>
        /// Fields are written in the order the plugin reads them: operation byte, category byte,
        /// definition, a false flag, delta, then a zero ushort.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Operation);
            writer.Write((byte)StartingLoadoutCategory.White);
            writer.Write(Definition);
            writer.Write(false);
            writer.Write(Delta);
            writer.Write((ushort)0);
        }
    }

    [Fact]
    public void PlayersStartWithTheItemsTheyPickedWithinTheHostsAllowance()
    {
        using var world = new PvPWorld();
        // The allowances are 2 white items and 2 orange equipment.
        world.Set(PvPConfig.StartingWhiteItems, 2);
        world.Set(PvPConfig.StartingOrangeEquipment, 2);
        world.Lobby();
        var master = world.Player(world.User("A", local: true));
        // Three picks against an allowance of 2 leave 2.
        Pick(Crowbar, 3);
        Assert.Equal(2, Picked(Crowbar));
        var orange = PvPStartingLoadoutManager.GetAvailableDefinitions(StartingLoadoutCategory.Orange).Take(2).ToArray();
        // The first two orange definitions are picked once each.
        foreach (var option in orange) PvPStartingLoadoutManager.RequestSelectionChange(StartingLoadoutCategory.Orange, option.DefinitionIndex, true, 1);

        world.StartRun();
        // Printed captures the output written while spawning, which holds the grant summary.
        string printed = PvPWorld.Printed(() => world.Spawn(master));
        // Pickup droplets for overflow equipment are kept by the world.
        foreach (var droplet in Object.FindObjectsOfType<PickupDropletController>()) world.Keep(droplet.gameObject);
        Assert.Equal(2, master.inventory.GetItemCountPermanent(Crowbar));
        // The orange with the lower definition index goes into the equipment slot, and the other
        // is dropped nearby.
        Assert.Equal((EquipmentIndex)orange.Min(o => o.DefinitionIndex), master.inventory.GetEquipmentIndex());
        // The summary counts 2 whites plus 2 oranges as 4 selections.
        Assert.Contains("Granted 4 configured starting selections to A: 1 equipment placed in the first slot, 1 dropped nearby.", printed);
        // A later body of the same run gets nothing more.
        world.Spawn(master);
        // The second spawn leaves the count at 2, so grants happen once per run.
        Assert.Equal(2, master.inventory.GetItemCountPermanent(Crowbar));
    }

    [Fact]
    public void LoadedPresetsAreCappedAndUnreadableSlotsAreRefused()
    {
        using var world = new PvPWorld();
        world.Set(PvPConfig.StartingWhiteItems, 1);
        world.Lobby();
        world.User("A", local: true);
        PvPStartingLoadoutManager.RequestSync();
        // Five entries, Slot1 to Slot5, are bound and emptied, so slot index i refers to
        // Slot(i+1).
        var slots = Enumerable.Range(1, 5).Select(i => PvPWorld.Config.Bind("PvP.StartingLoadout.LocalPresets", $"Slot{i}", "")).ToArray();
        foreach (var slot in slots) world.Set(slot, "");
        // Slot index 1 gets Crowbar at count 150 and an unknown item at count 2.
        slots[1].Value = "{\"version\":1,\"entries\":[{\"category\":0,\"count\":150,\"internalName\":\"Crowbar\"},{\"category\":0,\"count\":2,\"internalName\":\"NoSuchItem\"}]}";
        var loaded = PvPLoadoutPresetStore.LoadSlot(1);
        // The results fit Crowbar's 150 capped to 99 plus the unknown entry's 2, giving a saved
        // count of 101 with 2 missing.
        Assert.Equal((true, 101, 2), (loaded.Success, loaded.SavedCount, loaded.MissingCount));
        Assert.Equal(99, loaded.Selections.Values.Single());
        // The allowance of 1 lets only 1 of the 99 through.
        Assert.Equal(1, PvPStartingLoadoutManager.RequestSelectionReplacement(loaded.Selections));
        Assert.Equal(1, Picked(Crowbar));

        // Index 0 is the empty Slot1, and index 5 lies past the five slots.
        Assert.False(PvPLoadoutPresetStore.IsSlotSaved(0) || PvPLoadoutPresetStore.IsSlotSaved(5));
        slots[2].Value = "{\"version\":2,\"entries\":[]}";
        // A preset with version 2 is refused even with no entries.
        Assert.False(PvPLoadoutPresetStore.LoadSlot(2).Success);
        slots[3].Value = "{";
        // Broken JSON is refused, and the message gives the slot one-based, so index 3 reads as
        // slot 4.
        Assert.Contains("Could not read local PvP loadout preset slot 4", PvPWorld.Printed(() => Assert.False(PvPLoadoutPresetStore.LoadSlot(3).Success)));
    }

    [Fact]
    public void ARemotePlayersLoadoutRequestIsAnsweredWithTheirSelectionAndTheBudgets()
    {
        using var world = new PvPWorld();
        world.StartClient();
        world.Set(PvPConfig.StartingWhiteItems, 1);
        world.Lobby();
        // Remote returns the server side of B's connection, and the client connection below reuses
        // its id.
        var server = world.Remote(world.User("B"));
        var client = new NetworkConnection { connectionId = server.connectionId };
        void Send(byte operation, int delta) => client.Send(19734, new LoadoutRequest { Operation = operation, Definition = (int)Crowbar, Delta = delta });

        // Two +1 requests against an allowance of 1 leave 1.
        Send(1, 1);
        Send(1, 1);
        Assert.Equal(1, Picked(Crowbar));
        Assert.Equal(1, PvPStartingLoadoutManager.GetClientBudget(StartingLoadoutCategory.White));
        // A +5 request that the budget cannot meet gets no reply, so the server's outgoing count
        // stays the same.
        int replies = server.outMessageCount;
        Send(1, 5);
        Assert.Equal(replies, server.outMessageCount);

        // The host lowering the allowance trims the selection and tells every client.
        PvPConfig.StartingWhiteItems.Value = 0;
        // Lowering the allowance to 0 and notifying trims the pick and the reported budget to 0.
        PvPStartingLoadoutManager.NotifyHostBudgetsChanged();
        Assert.Equal(0, Picked(Crowbar));
        Assert.Equal(0, PvPStartingLoadoutManager.GetClientBudget(StartingLoadoutCategory.White));
        // Once the pre-game controller is gone, even a request with operation 0 goes unanswered.
        Object.Destroy(PreGameController.instance.gameObject);
        replies = server.outMessageCount;
        Send(0, 0);
        Assert.Equal(replies, server.outMessageCount);
    }

    // ---- the lobby settings panel ----

    private static GameObject Overlay(PvPWorld world)
    {
        // The select object stays inactive while its ready button is wired and is only then
        // activated. The panel is then expected on that object, and its Start is run by message
        // before the settings button is clicked.
        var canvas = world.Keep(new GameObject("Canvas"));
        canvas.AddComponent<Canvas>();
        var select = new GameObject("CharacterSelect");
        select.SetActive(false);
        select.transform.SetParent(canvas.transform, false);
        var ready = new GameObject("Ready", typeof(RectTransform));
        ready.transform.SetParent(select.transform, false);
        var controller = select.AddComponent<CharacterSelectController>();
        controller.readyButton = ready.AddComponent<MPButton>();
        select.SetActive(true);
        PvPWorld.Message(select.GetComponent<PvPLobbySettingsPanel>(), "Start");
        select.transform.Find("ResonatorsOfTheSoulSettingsButton").GetComponent<MPButton>().onClick.Invoke();
        return canvas.transform.Find("ResonatorsOfTheSoulSettingsOverlay").gameObject;
    }

    private static Transform Content(GameObject overlay) => overlay.transform.Find("Panel/Content");

    /// <summary>
    /// Only direct children with an MPButton are counted, in child order.
    /// </summary>
    private static MPButton[] Buttons(Transform row) =>
        row.Cast<Transform>().Select(child => child.GetComponent<MPButton>()).Where(button => button).ToArray();

    /// <summary>The index-th button of the setting row whose label reads so.</summary>
    private static void Click(Transform page, string label, int index = 1) =>
        Buttons(page.GetComponentsInChildren<HorizontalLayoutGroup>(true).Select(g => g.transform)
            .First(row => row.Cast<Transform>().Any(child => child.GetComponent<TMP_Text>()?.text == label)))[index].onClick.Invoke();

    /// <summary>
    /// Tab indices follow the Tabs buttons: 0 Modules, 1 Mode, 2 Rules, 3 Teams, 4 Loadout, and so
    /// on in page order.
    /// </summary>
    private static void ShowTab(GameObject overlay, int tab) => Buttons(Content(overlay).Find("Tabs"))[tab].onClick.Invoke();

    [Fact]
    public void TheLobbyPanelBuildsItsNinePagesAndItsModeAndRuleRowsSetTheConfig()
    {
        using var world = new PvPWorld();
        world.Lobby();
        world.User("A", local: true);
        // Starting values are LimitedLives, friendly fire off, 0.35 damage and a 75 s delay, so
        // each click below shows a step.
        world.Set(PvPConfig.MatchMode, "LimitedLives");
        world.Set(PvPConfig.FriendlyFire, false);
        world.Set(PvPConfig.PlayerToPlayerDamage, 0.35f);
        world.Set(PvPConfig.LimitedLivesRespawnDelaySeconds, 75f);
        world.SetModule(true);
        var overlay = Overlay(world);
        var content = Content(overlay);
        Assert.True(overlay.activeSelf);
        Assert.Equal(9, Buttons(content.Find("Tabs")).Length);
        string[] pages = { "ModulesPage", "ModePage", "RulesPage", "TeamsPage", "LoadoutPage", "DuelSettings", "DebugCharacters", "CommandDetails", "Chimera" };
        Assert.All(pages, name => Assert.NotNull(content.Find(name)));

        ShowTab(overlay, 1);
        Assert.True(content.Find("ModePage").gameObject.activeSelf);
        // Button 1 of each row steps its value: friendly fire turns on, the delay goes from 75 to
        // 80, and the match mode goes from LimitedLives to Unlimited.
        Click(content.Find("ModePage"), "Friendly fire");
        Click(content.Find("ModePage"), "Respawn delay");
        Click(content.Find("ModePage"), "Match mode");
        Assert.True(PvPConfig.FriendlyFire.Value);
        Assert.Equal(80f, PvPConfig.LimitedLivesRespawnDelaySeconds.Value);
        Assert.Equal(PvPConfig.MatchModeKind.Unlimited, PvPConfig.CurrentMatchMode);
        ShowTab(overlay, 2);
        // The damage row steps 0.35 to 0.4.
        Click(content.Find("RulesPage"), "Player → player damage");
        Assert.Equal(0.4f, PvPConfig.PlayerToPlayerDamage.Value, 3);

        // Switching the PvP module off on the Modules page hides the PvP pages.
        ShowTab(overlay, 0);
        // Button 0 of the PvP row switches the module off for the lobby.
        Click(content.Find("ModulesPage"), "PvP", 0);
        Assert.False(HurricaneDifficulty.Config.ResonatorModules.GetLobbyEnabled(HurricaneDifficulty.Config.ResonatorModules.ModuleKind.PvP));
        Assert.False(Buttons(content.Find("Tabs"))[1].gameObject.activeSelf);
        // Asking for a hidden tab shows the Modules page instead.
        ShowTab(overlay, 1);
        Assert.True(content.Find("ModulesPage").gameObject.activeSelf);
    }

    [Fact]
    public void TeamLoadoutAndPresetChoicesOnThePanelReachTheLobby()
    {
        using var world = new PvPWorld();
        world.Lobby();
        var user = world.User("A", local: true);
        world.Set(PvPConfig.StartingWhiteItems, 0);
        // Both preset slots start empty, so the save and load below start from nothing.
        var slot = PvPWorld.Config.Bind("PvP.StartingLoadout.LocalPresets", "Slot1", "");
        world.Set(slot, "");
        world.Set(PvPWorld.Config.Bind("PvP.StartingLoadout.LocalPresets", "Slot2", ""), "");
        var overlay = Overlay(world);
        var content = Content(overlay);

        ShowTab(overlay, 3);
        // The team choice is reset to -1 when the world is undone.
        world.OnUndo(() => PvPTeamManager.SetLobbySelection(user, -1));
        // The fourth button in the team grid selects team 2.
        Buttons(content.Find("TeamsPage/TeamGrid"))[3].onClick.Invoke();
        Assert.True(PvPTeamManager.TryGetLobbySelection(user, out int team));
        Assert.Equal(2, team);

        ShowTab(overlay, 4);
        var loadout = content.Find("LoadoutPage");
        Click(loadout, "Per-player allowance", 1);
        Assert.Equal(1, PvPConfig.StartingWhiteItems.Value);
        var whites = PvPStartingLoadoutManager.GetAvailableDefinitions(StartingLoadoutCategory.White).ToList();
        // Grid buttons follow the order of GetAvailableDefinitions, so the Crowbar's position
        // there finds its button.
        Buttons(loadout.Find("LoadoutScroll/LoadoutGrid"))[whites.FindIndex(o => o.DefinitionIndex == (int)Crowbar)].onClick.Invoke();
        Assert.Equal(1, Picked(Crowbar));
        // The first row on the loadout page holds the five preset slot buttons.
        var presets = Buttons(loadout.GetComponentsInChildren<HorizontalLayoutGroup>(true).First().transform);
        Assert.Equal(5, presets.Length);
        var status = loadout.Cast<Transform>().Select(t => t.GetComponent<TMP_Text>()).First(t => t && t.text.Contains("Left click a slot"));
        presets[1].onClick.Invoke();
        Assert.Equal("This preset slot is empty.", status.text);
        // Right click saves the current picks to slot 1, and the config entry is filled.
        presets[0].GetComponent<EventTrigger>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
        Assert.Equal("Saved preset 1 (1 selections).", status.text);
        Assert.False(string.IsNullOrEmpty(slot.Value));
        PvPStartingLoadoutManager.ClearCategory(StartingLoadoutCategory.White);
        // After clearing, left click on slot 1 restores the single Crowbar pick.
        presets[0].onClick.Invoke();
        Assert.Equal("Loaded preset 1: 1 selected, 0 skipped.", status.text);
        Assert.Equal(1, Picked(Crowbar));
    }

    private static void Press(Transform page, string text) =>
        page.GetComponentsInChildren<MPButton>(true).First(b => b.GetComponentInChildren<TMP_Text>(true)?.text == text).onClick.Invoke();

    [Fact]
    public void DuelDebugCommandAndChimeraPagesChangeTheSettingsTheyName()
    {
        using var world = new PvPWorld();
        world.StartClient();
        var lobby = world.Lobby();
        var user = world.User("A", local: true);
        var server = world.Remote(user);
        // The lobby needs a network manager whose client connection matches the remote user, so
        // the singleton is swapped and restored on undo.
        var manager = world.Keep(new GameObject("NetworkManager")).AddComponent<RoR2.Networking.NetworkManagerSystem>();
        manager.client = new NetworkClient { connection = new NetworkConnection { connectionId = server.connectionId } };
        var managerWas = RoR2.Networking.NetworkManagerSystem.singleton;
        RoR2.Networking.NetworkManagerSystem.singleton = manager;
        world.OnUndo(() => RoR2.Networking.NetworkManagerSystem.singleton = managerWas);
        var rules = new RuleBook();
        // The command artifact is turned on in the lobby rules before the overlay is built.
        rules.ApplyChoice(RuleCatalog.FindRuleDef("Artifacts." + RoR2Content.Artifacts.commandArtifactDef.cachedName).FindChoice("On"));
        lobby.SetRuleBook(rules);
        world.Set(PvPWorld.Config.Bind("Modules", "CommandStages", "*"), "*");
        world.Set(HurricaneDifficulty.DuelPantheon.DuelConfig.ChallengerLevel, 20);
        var baseBody = PvPWorld.Config.Bind("Chimera", "BaseBody", "CommandoBody");
        world.Set(baseBody, baseBody.Value);
        var overlay = Overlay(world);
        var content = Content(overlay);

        ShowTab(overlay, 5);
        // Clicking this row raises the challenger level from 20 to 21.
        Click(content.Find("DuelSettings/Basic"), "挑战者等级");
        Assert.Equal(21, HurricaneDifficulty.DuelPantheon.DuelConfig.ChallengerLevel.Value);

        ShowTab(overlay, 6);
        // Button 1 on this row sets the local user's debug size to 1.1.
        Click(content.Find("DebugCharacters"), "本人体型", 1);
        Assert.Equal(1.1f, HurricaneDifficulty.Debugging.DebugCharacterModule.Size(user), 3);

        ShowTab(overlay, 7);
        var command = content.Find("CommandDetails");
        command.Find("StageSelection").GetComponent<TMP_InputField>().text = "1-3,6+";
        Press(command, "应用层数");
        // The stored lobby expression must equal the one TryParse makes from the same text.
        Assert.True(HurricaneDifficulty.Modules.CommandStageSelection.TryParse("1-3,6+", out var stages));
        Assert.Equal(stages.Expression, HurricaneDifficulty.Config.ResonatorModules.LobbyCommandStages);

        ShowTab(overlay, 8);
        // The body chosen is the first of the first six that is not the current base, so pressing
        // it must change the setting.
        var body = HurricaneDifficulty.ChimeraCatalog.Bodies.Take(6).First(b => b.name != baseBody.Value);
        Press(content.Find("Chimera/ChoiceGrid"), HurricaneDifficulty.ChimeraCatalog.BodyName(body));
        Assert.Equal(body.name, baseBody.Value);
    }
}
