/*
 * Tests lobby tools around the Command artifact and Eclipse. Host stage text is parsed and applied
 * per stage. Command choice buttons get item tooltips, and the plugin's own items are listed after
 * the game's. A level picked on the Eclipse screen ends up in the run's rule choices. Helpers
 * build runs, options and panels. Every test that changes NetworkServer.active, the module
 * switches or the tooltip setting resets it in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HurricaneDifficulty.Config;
using HurricaneDifficulty.Modules;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class LobbyToolsTests
{
    // Unity calls a run's Start on its first frame; that raises the game's run-start event.
    private static void StartRun(Run run) =>
        typeof(Run).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(run, null);

    // Runs a lobby-configured run with Command chosen or not, advancing through the stages, and
    // returns the stages on which the Command artifact was on.
    private static int[] CommandStages(string expression, bool commandChosen, bool artifactsModule = true)
    {
        // Builds a classic run with the given stage text and Artifacts switch, sets Command in
        // both the rule book and the artifact manager, starts the run and steps through stages 1
        // to 18.
        ArtifactDef command = RoR2Content.Artifacts.commandArtifactDef;
        NetworkServer.active = true;
        Run run = null;
        try
        {
            // The setter returns true even for text that TryParse refuses, such as "3-1".
            Assert.True(ResonatorModules.SetHostCommandStages(expression));
            ResonatorModules.SetHostEnabled(ResonatorModules.ModuleKind.Artifacts, artifactsModule);
            run = PluginHost.ClassicRun().GetComponent<Run>();
            var manager = run.GetComponent<RunArtifactManager>();
            var rule = RuleCatalog.FindRuleDef("Artifacts." + command.cachedName);
            run.ruleBook.ApplyChoice(rule.FindChoice(commandChosen ? "On" : "Off"));
            // The run starts with the artifacts of its rule book on.
            manager.SetArtifactEnabledServer(command, commandChosen);
            StartRun(run);
            var stages = new List<int>();
            // stageClearCount is stage minus one, so stage 1 has zero clears. After each scene
            // change, the stage is recorded if Command is on.
            for (int stage = 1; stage <= 18; stage++)
            {
                run.stageClearCount = stage - 1;
                run.OnServerSceneChanged("stage" + stage);
                if (manager.IsArtifactEnabled(command)) stages.Add(stage);
            }
            return stages.ToArray();
        }
        finally
        {
            // Resets the switch and stage text even when an assert fails, so later tests start
            // from "*" with Artifacts on.
            if (run) Object.Destroy(run.gameObject);
            ResonatorModules.SetHostEnabled(ResonatorModules.ModuleKind.Artifacts, true);
            ResonatorModules.SetHostCommandStages("*");
            NetworkServer.active = false;
        }
    }

    [Fact]
    public void CommandIsOnForExactlyTheStagesTheHostNames()
    {
        PluginHost.Load();
        // "1-3,16+" covers stages 1, 2 and 3, and every stage from 16 on; within 18 stages that is
        // 16, 17 and 18.
        Assert.Equal(new[] { 1, 2, 3, 16, 17, 18 }, CommandStages("1-3,16+", true));
    }

    [Fact]
    public void CommandStageTextIsParsedStrictlyAndOnlyAChosenCommandIsSwitched()
    {
        PluginHost.Load();
        // Spaces, a leading zero, a full-width comma and a full-width plus are all accepted and
        // normalized, giving "3,5-7,9+".
        Assert.True(CommandStageSelection.TryParse(" 03, 5 - 7，9＋", out var parsed));
        Assert.Equal("3,5-7,9+", parsed.Expression);
        // "9+" has no upper end, so 400 is included; 4 and 8 fall in the gaps.
        Assert.True(new[] { 3, 5, 7, 9, 400 }.All(parsed.Contains));
        Assert.False(new[] { 1, 4, 8 }.Any(parsed.Contains));
        // Refused inputs: a reversed range, zero, a negative, an empty element, a double range,
        // letters, a bare plus, null and a 257-character string. Each yields "*".
        foreach (string malformed in new[] { "5-3", "0", "-2", "1,,2", "1-2-3", "x", "+", null, new string('1', 257) })
        {
            Assert.False(CommandStageSelection.TryParse(malformed, out var refused));
            Assert.Equal("*", refused.Expression);
        }
        // A malformed stored text or the Artifacts module off leave Command on for every stage; a
        // lobby without Command never gets it.
        var everyStage = Enumerable.Range(1, 18).ToArray();
        // Stored text "3-1" is malformed and the Artifacts switch off ignores the text, so both
        // keep Command on for all 18 stages. Without Command chosen, no stage gets it.
        Assert.Equal(everyStage, CommandStages("3-1", true));
        Assert.Equal(everyStage, CommandStages("1-3", true, artifactsModule: false));
        Assert.Empty(CommandStages("1-3", false));
    }

    private static PickupPickerController.Option[] Options(params PickupIndex[] pickups) =>
        pickups.Select(pickup => new PickupPickerController.Option { pickup = new UniquePickup(pickup), available = true }).ToArray();

    /// <summary>
    /// The first visible item of the tier that has a pickup and does not require the plugin's
    /// ConcordSeed expansion.
    /// </summary>
    private static ItemDef VanillaItem(ItemTier tier) => ItemCatalog.allItemDefs.First(item => item && !item.hidden
        && item.tier == tier && item.requiredExpansion != ConcordSeedModule.ExpansionDef && PickupCatalog.FindPickupIndex(item.itemIndex) != PickupIndex.none);

    /// <summary>
    /// One entry per button, null where a button has no TooltipProvider.
    /// </summary>
    private static TooltipProvider[] Tooltips(PickupPickerPanel panel) =>
        panel.GetComponentsInChildren<MPButton>().Select(button => button.GetComponent<TooltipProvider>()).ToArray();

    [Fact]
    public void CommandChoiceButtonsCarryTheItemsTooltipUnlessTheSettingIsOff()
    {
        PluginHost.Load();
        ItemDef item = ItemCatalog.allItemDefs.First(i => i && !string.IsNullOrEmpty(i.nameToken) && PickupCatalog.FindPickupIndex(i.itemIndex) != PickupIndex.none);
        EquipmentDef equipment = EquipmentCatalog.equipmentDefs.First(e => e && PickupCatalog.FindPickupIndex(e.equipmentIndex) != PickupIndex.none);
        var options = Options(PickupCatalog.FindPickupIndex(item.itemIndex), PickupCatalog.FindPickupIndex(equipment.equipmentIndex));
        var panel = new GameObject("Panel").AddComponent<PickupPickerPanel>();
        var later = new GameObject("LaterPanel").AddComponent<PickupPickerPanel>();
        try
        {
            panel.SetPickupOptions(options);
            var tooltips = Tooltips(panel);
            Assert.Equal(2, tooltips.Length);
            Assert.True(tooltips[0].enabled);
            Assert.Equal(item.nameToken, tooltips[0].titleToken);
            // The body uses the description token, or the pickup token when the description is
            // empty.
            Assert.Equal(string.IsNullOrEmpty(item.descriptionToken) ? item.pickupToken : item.descriptionToken, tooltips[0].bodyToken);
            Assert.True(tooltips[1].enabled);
            Assert.Equal(equipment.nameToken, tooltips[1].titleToken);

            // Turning the setting off updates existing tooltips at once, with no new options set:
            // they are disabled and their titles are blank.
            ResonatorModules.CommandTooltipsEnabled.Value = false;
            Assert.All(tooltips, tooltip => Assert.False(tooltip.enabled));
            Assert.All(tooltips, tooltip => Assert.Equal("", tooltip.titleToken));
            // A panel filled after the setting is off gets no TooltipProvider on its buttons.
            later.SetPickupOptions(options);
            Assert.All(Tooltips(later), Assert.Null);
        }
        finally
        {
            ResonatorModules.CommandTooltipsEnabled.Value = true;
            Object.Destroy(panel.gameObject);
            Object.Destroy(later.gameObject);
        }
    }

    [Fact]
    public void CommandTooltipsClearAnEmptiedButtonAndLeaveTheGamesOwnTooltipAlone()
    {
        PluginHost.Load();
        var item = Options(PickupCatalog.FindPickupIndex(VanillaItem(ItemTier.Tier1).itemIndex));
        var empty = Options(PickupIndex.none);
        var panel = new GameObject("Panel").AddComponent<PickupPickerPanel>();
        var foreignPanel = new GameObject("ForeignPanel").AddComponent<PickupPickerPanel>();
        try
        {
            panel.SetPickupOptions(item);
            TooltipProvider owned = Tooltips(panel)[0];
            // Refilling with PickupIndex.none disables the same provider and blanks its body.
            panel.SetPickupOptions(empty);
            Assert.False(owned.enabled);
            Assert.Equal("", owned.bodyToken);
            panel.SetPickupOptions(item);
            // Refilling with an item reuses that provider instead of adding a second one.
            Assert.Same(owned, Tooltips(panel)[0]);
            Assert.True(owned.enabled);
            Assert.Single(panel.GetComponentsInChildren<TooltipProvider>());

            // The game's tooltip is added before this panel is filled with an item. The refill
            // must keep its title and add no provider of its own.
            foreignPanel.SetPickupOptions(empty);
            var button = foreignPanel.GetComponentsInChildren<MPButton>()[0];
            button.gameObject.AddComponent<TooltipProvider>().titleToken = "GAME_TOOLTIP";
            foreignPanel.SetPickupOptions(item);
            Assert.Equal("GAME_TOOLTIP", button.GetComponent<TooltipProvider>().titleToken);
            Assert.Single(button.GetComponents<TooltipProvider>());
        }
        finally
        {
            Object.Destroy(panel.gameObject);
            Object.Destroy(foreignPanel.gameObject);
        }
    }

    [Fact]
    public void CommandChoicesListThePluginsOwnItemsLast()
    {
        PluginHost.Load();
        // An option counts as the plugin's own when its item requires the ConcordSeed expansion.
        bool Own(PickupPickerController.Option option) =>
            ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(option.pickup.pickupIndex).itemIndex).requiredExpansion == ConcordSeedModule.ExpansionDef;
        var controller = new GameObject("CommandCube").AddComponent<PickupPickerController>();
        try
        {
            controller.SetOptionsFromPickupForCommandArtifact(new UniquePickup(PickupCatalog.FindPickupIndex(VanillaItem(ItemTier.Tier1).itemIndex)));
            var options = controller.options;
            int firstOwn = System.Array.FindIndex(options, Own);
            // FindIndex returns -1 with no own item, so this also requires at least one own item
            // after at least one game item.
            Assert.True(firstOwn > 0);
            Assert.All(options.Skip(firstOwn), option => Assert.True(Own(option)));
            // The other options keep the game's order.
            var others = options.Take(firstOwn).Select(o => PickupCatalog.GetPickupDef(o.pickup.pickupIndex).itemIndex).ToArray();
            // The game's options stay in ascending item index order.
            Assert.Equal(others.OrderBy(index => index), others);

            // Whatever order the game lists a group in, the plugin's own items move behind the rest.
            PickupIndex Pickup(string name) => PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(name));
            // Runs the hook wrapper with an original that returns the given array unchanged.
            PickupPickerController.Option[] Listed(PickupPickerController.Option[] game) =>
                On.RoR2.PickupPickerController.GetOptionsFromPickupState_Hooks.Wrap(_ => game)(UniquePickup.none);
            // The two plugin items move behind SlowOnHit and IceRing, and each group keeps its
            // given order.
            var listed = Listed(Options(Pickup("ResonatorsOrphanObliterator"), Pickup("SlowOnHit"), Pickup("ResonatorsMillionthPotato"), Pickup("IceRing")));
            Assert.Equal(new[] { "SlowOnHit", "IceRing", "ResonatorsOrphanObliterator", "ResonatorsMillionthPotato" },
                listed.Select(o => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(o.pickup.pickupIndex).itemIndex).name));
            var vanilla = Options(Pickup("IceRing"), Pickup("SlowOnHit"));
            // With no plugin items, the very same array instance comes back.
            Assert.Same(vanilla, Listed(vanilla));
        }
        finally
        {
            Object.Destroy(controller.gameObject);
        }
    }

    [Fact]
    public void AnUnlockedEclipseLevelChosenOnTheEclipseScreenIsTheLevelTheRunStartsWith()
    {
        PluginHost.Load();
        var profile = new UserProfile();
        profile.SetSurvivorPreference(SurvivorCatalog.allSurvivorDefs.First());
        var user = new LocalUser { userProfile = profile };
        var events = new GameObject("EventSystem").AddComponent<MPEventSystem>();
        events.localUser = user;
        var screenObject = new GameObject("EclipseScreen");
        screenObject.AddComponent<MPEventSystemLocator>().eventSystem = events;
        // The medal level field is private, so each of the eight medals gets its level 1 to 8
        // through reflection.
        var medalLevel = typeof(EclipseDifficultyMedalDisplay).GetField("eclipseLevel", BindingFlags.Instance | BindingFlags.NonPublic);
        for (int level = 1; level <= 8; level++)
        {
            var medal = new GameObject("Medal" + level).AddComponent<EclipseDifficultyMedalDisplay>();
            medalLevel.SetValue(medal, level);
            medal.transform.SetParent(screenObject.transform, false);
        }
        var screen = screenObject.AddComponent<EclipseRunScreenController>();
        screen.eclipseDifficultyName = screenObject.AddComponent<LanguageTextMeshController>();
        var networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
        networkUser.localUser = user;
        EclipseRun run = null;
        try
        {
            // Updating the screen creates one button per medal, in medal order, so button index i
            // is level i + 1.
            screen.UpdateDisplayedSurvivor();
            var buttons = screenObject.GetComponentsInChildren<MPButton>();
            Assert.Equal(8, buttons.Length);
            // Level 2 completed: levels up to 3 can be picked; a locked medal is refused.
            profile.completedEclipseLevels[profile.GetSurvivorPreference()] = 2;
            screen.UpdateDisplayedSurvivor();
            Assert.True(buttons[2].interactable);
            Assert.False(buttons[3].interactable);
            Assert.Equal("RESONATORS_ECLIPSE_LOCKED", buttons[3].GetComponent<TooltipProvider>().bodyToken);
            // The click on the locked level is ignored. The click on index 1 selects level 2,
            // which the difficulty name shows.
            buttons[3].onClick.Invoke();
            buttons[1].onClick.Invoke();
            Assert.Equal(DifficultyCatalog.GetDifficultyDef(EclipseRun.GetEclipseDifficultyIndex(2)).nameToken, screen.eclipseDifficultyName.token);
            screen.BeginGamemode();

            // With the server active, OverrideRuleChoices on a new EclipseRun marks level 2's
            // difficulty choice as included and every other choice of that rule as excluded.
            NetworkServer.active = true;
            run = new GameObject("EclipseRun").AddComponent<EclipseRun>();
            var include = new RuleChoiceMask();
            var exclude = new RuleChoiceMask();
            run.OverrideRuleChoices(include, exclude, 0UL);
            var chosen = RuleCatalog.FindChoiceDef("Difficulty." + EclipseRun.GetEclipseDifficultyIndex(2));
            Assert.All(chosen.ruleDef.choices, choice =>
            {
                Assert.Equal(choice == chosen, include[choice]);
                Assert.Equal(choice != chosen, exclude[choice]);
            });
        }
        finally
        {
            NetworkServer.active = false;
            if (run) Object.Destroy(run.gameObject);
            Object.Destroy(networkUser.gameObject);
            Object.Destroy(screenObject);
            Object.Destroy(events.gameObject);
        }
    }
}
