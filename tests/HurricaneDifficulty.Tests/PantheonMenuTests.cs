/*
 * Runs the Pantheon menus through the main menu's extra-modes screen. The helpers build that
 * screen and an Eclipse run screen inside the additively loaded eclipseworld scene, then advance
 * frames on RoR2Application so the menu's coroutines can run. Carousel rows are found by marker
 * name and driven through their arrow buttons or a click target laid over the row. Each test signs
 * in a survivor with its own save ID and, in finally, loads the title and resets the lobby
 * selection so later tests start from the first Gold trial.
 */
using System.Linq;
using HurricaneDifficulty.Pantheon;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class PantheonMenuTests
{
    /// <summary>
    /// The owner's GameObject name is what Click, Row and the button-order check match on; the
    /// token sits on a child "Label" with a text component and a LanguageTextMeshController.
    /// </summary>
    private static T Labelled<T>(Transform parent, string name, string token) where T : Component
    {
        var owner = new GameObject(name, typeof(RectTransform));
        owner.transform.SetParent(parent, false);
        var label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(owner.transform, false);
        label.AddComponent<HGTextMeshProUGUI>();
        label.AddComponent<LanguageTextMeshController>().token = token;
        return owner.AddComponent<T>();
    }

    /// <summary>The Eclipse menu of the eclipseworld scene: its labels, survivor bar, medal and start button.</summary>
    private static EclipseRunScreenController EclipseMenu(Scene scene)
    {
        var overlay = new GameObject("EclipseRunScreen", typeof(RectTransform));
        // The overlay is moved into the loaded scene so it lives in eclipseworld rather than in
        // whichever scene is active.
        SceneManager.MoveGameObjectToScene(overlay, scene);
        var controller = overlay.AddComponent<EclipseRunScreenController>();
        // Each field receives the LanguageTextMeshController of a child label, which starts with
        // an empty token.
        controller.survivorName = Labelled<RectTransform>(overlay.transform, "SurvivorName", "").GetComponentInChildren<LanguageTextMeshController>();
        controller.eclipseDifficultyName = Labelled<RectTransform>(overlay.transform, "DifficultyName", "").GetComponentInChildren<LanguageTextMeshController>();
        controller.eclipseDifficultyDescription = Labelled<RectTransform>(overlay.transform, "DifficultyDescription", "").GetComponentInChildren<LanguageTextMeshController>();
        Labelled<CharacterSelectBarController>(overlay.transform, "SurvivorBar", "");
        Labelled<EclipseDifficultyMedalDisplay>(overlay.transform, "Medal", "");
        // The start button gets a persistent listener to BeginGamemode, the kind a scene asset
        // carries, rather than one added at runtime with AddListener.
        UnityEventTools.AddPersistentListener(Labelled<MPButton>(overlay.transform, "Start", "ECLIPSE_GAMEMODE_START").onClick, controller.BeginGamemode);
        return controller;
    }

    /// <summary>
    /// A true `next` presses the row's right arrow and a false one presses the left arrow.
    /// </summary>
    private static void Press(GameObject overlay, string row, bool next) =>
        (next ? RowCarousel(overlay, row).rightArrowButton : RowCarousel(overlay, row).leftArrowButton).onClick.Invoke();

    private static CarouselController RowCarousel(GameObject overlay, string row) =>
        Row(overlay.transform, row).GetComponentInChildren<CarouselController>(true);

    private static PantheonCarouselRowMarker Row(Component parent, string row) =>
        parent.GetComponentsInChildren<PantheonCarouselRowMarker>(true).Single(marker => marker.name == "PantheonCarousel_" + row);

    // A row with an activation (no arrows) is clicked through the button laid over it.
    private static void Activate(Component parent, string row) =>
        Row(parent, row).GetComponentsInChildren<Button>(true).Single(button => button.name == "RowClickTarget").onClick.Invoke();

    private static void Click(Component parent, string button) =>
        parent.GetComponentsInChildren<MPButton>(true).Single(candidate => candidate.name == button).onClick.Invoke();

    /// <summary>A signed-in player who prefers a new survivor, and the application the menu's coroutines run on.</summary>
    private static SurvivorDef SignIn(PantheonHost host, string survivorName, ulong saveId)
    {
        // A RoR2Application is created only when none exists, so later calls reuse the instance
        // the menu's coroutines run on.
        if (!RoR2Application.instance) new GameObject("RoR2Application").AddComponent<RoR2Application>();
        var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.cachedName = survivorName;
        host.SignIn(survivor, saveId);
        return survivor;
    }

    /// <summary>The main menu's extra game modes screen with the Pantheon, Duel and Archive buttons, as the game opens it.</summary>
    private static BaseMainMenuScreen ModesScreen()
    {
        // The screen is created before the menu so that it can be assigned as the menu's extra
        // game mode screen before OnEnter.
        var screen = new GameObject("ExtraGameModes").AddComponent<BaseMainMenuScreen>();
        var menu = new GameObject("MainMenu").AddComponent<MainMenuController>();
        menu.extraGameModeMenuScreen = screen;
        Labelled<MPButton>(screen.transform, "Pantheon", PantheonModule.GameModeNameToken);
        Labelled<MPButton>(screen.transform, "Duel", "RESONATORS_DUEL_NAME");
        Labelled<MPButton>(screen.transform, "Archive", PantheonModule.TrialArchiveNameToken);
        screen.OnEnter(menu);
        // The test never adds PantheonMenuInjector; it is looked up on the screen, and its Start
        // is sent by hand after OnEnter.
        PantheonHost.Send(screen.GetComponent<PantheonMenuInjector>(), "Start");
        return screen;
    }

    /// <summary>A mode button is pressed; the eclipseworld scene it opens loads and its Eclipse menu comes up.</summary>
    private static EclipseRunScreenController Open(BaseMainMenuScreen screen, string button)
    {
        Scene eclipseWorld = default;
        // The handler captures the scene when it loads; eclipseWorld stays default if no load
        // event fires.
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> loaded = (scene, mode) => eclipseWorld = scene;
        SceneManager.sceneLoaded += loaded;
        try
        {
            // The mode button is clicked first, and then the eclipseworld load the button leads to
            // is performed here.
            Click(screen, button);
            SceneManager.LoadScene("eclipseworld", LoadSceneMode.Additive);
        }
        finally
        {
            // The handler is unsubscribed in finally so that later scene loads cannot overwrite
            // this test's captured scene.
            SceneManager.sceneLoaded -= loaded;
        }
        EclipseRunScreenController eclipse = EclipseMenu(eclipseWorld);
        // Two frames are advanced on the application, which lets the menu's coroutines react to
        // the new Eclipse screen.
        PantheonHost.Frames(2, false, RoR2Application.instance);
        return eclipse;
    }

    /// <summary>Back to the title; the lobby's selection returns to the first Gold trial.</summary>
    private static void BackToTitle(SurvivorDef survivor)
    {
        SceneManager.LoadScene("title", LoadSceneMode.Additive);
        // BeginLaunch with Gold, Attunement and no suppression returns the lobby selection to the
        // first Gold trial for the next test.
        PantheonLobbyUI.BeginLaunch(survivor, PantheonChallenge.Gold, PantheonGameVariant.Attunement, SoulSuppression.None);
        Object.Destroy(survivor);
    }

    [Fact]
    public void MainMenuOpensThePantheonFrontMenuWhichShowsTheRecordAndLaunchesTheChosenRun()
    {
        using var host = new PantheonHost();
        SurvivorDef survivor = SignIn(host, "MenuTester", 0x77);
        // A Storm Elite record with Might is stored before the menu opens, so the front menu has a
        // record to show.
        PantheonCompletionRecords.MarkCurrentSurvivorCompleted(PantheonChallenge.Storm, PantheonGameVariant.Elite, SoulSuppression.Might);
        try
        {
            BaseMainMenuScreen screen = ModesScreen();
            // The buttons were created as Pantheon, Duel, Archive; after the injector runs,
            // Archive comes before Duel.
            Assert.Equal(new[] { "Pantheon", "Archive", "Duel" }, screen.GetComponentsInChildren<MPButton>().Select(button => button.name));

            EclipseRunScreenController eclipse = Open(screen, "Pantheon");
            Assert.Equal(PantheonLobbyContext.Pantheon, PantheonLobbyUI.Context);
            GameObject overlay = eclipse.gameObject;
            Assert.True(overlay.GetComponent<PantheonFrontMenu>());
            // The Eclipse medal is hidden while the Pantheon front menu is shown.
            Assert.False(overlay.GetComponentInChildren<EclipseDifficultyMedalDisplay>(true).gameObject.activeSelf);

            // Starting from the reset Gold and Attunement selection, next moves to Storm here and
            // to Elite on the following press.
            Press(overlay, "万神殿", true);
            Press(overlay, "游戏模式", true);
            // The left arrow on the Armament row leaves Armament as the only suppression, which
            // matches the run asserted below.
            Press(overlay, SoulSuppression.Armament.GetDisplayName(), false);
            // The description reflects the Storm Elite record marked above: completed, with the
            // Might suppression completed.
            Assert.Equal("完成记录：已完成\n已完成压制：威能压制", eclipse.eclipseDifficultyDescription.GetComponent<TMP_Text>().text);

            Click(overlay.transform, "Start");
            // The Pantheon button launches the game-mode prefab, not the Trial Archive one, so the
            // run is not practice.
            PantheonRunController run = host.StartRun(PantheonModule.GameModePrefabName);
            Assert.Equal((PantheonChallenge.Storm, PantheonGameVariant.Elite, SoulSuppression.Armament, false),
                (run.Challenge, run.GameVariant, run.Suppressions, run.IsPractice));
        }
        finally
        {
            // The key is the save ID as 16 hex digits, the survivor name, the Pantheon and the
            // variant; clearing it keeps the record out of later tests.
            PantheonRecordTests.Forget("0000000000000077.MenuTester.PantheonOfStorms.Elite");
            BackToTitle(survivor);
        }
    }

    [Fact]
    public void TheArchiveButtonOpensTheTrialPickerWhoseChosenTrialIsTheOneThatStarts()
    {
        using var host = new PantheonHost();
        SurvivorDef survivor = SignIn(host, "ArchiveTester", 0x78);
        try
        {
            Transform overlay = Open(ModesScreen(), "Archive").transform;

            // The current-trial row opens the picker; every Pantheon's trials are listed by boss.
            Activate(overlay, "当前试炼");
            // The picker is found by name among inactive children, because it is hidden until the
            // row is activated.
            GameObject picker = overlay.GetComponentsInChildren<Transform>(true).Single(t => t.name == "TrialArchivePicker").gameObject;
            Assert.True(picker.activeSelf);
            // Inside the Storm column, the row labelled 3 maps to encounter index 2, since indexes
            // count from zero.
            Activate(picker.GetComponentsInChildren<Transform>(true).Single(t => t.name == "StormArchiveColumn"), "第 3 场");
            // Choosing a trial closes the picker.
            Assert.False(picker.activeSelf);

            Click(overlay, "Start");
            // The Archive launches the Trial Archive prefab, so the run is practice and starts at
            // the chosen encounter.
            PantheonRunController run = host.StartRun(PantheonModule.TrialArchivePrefabName);
            Assert.Equal((PantheonChallenge.Storm, 2, true), (run.Challenge, run.CurrentEncounterIndex, run.IsPractice));
        }
        finally
        {
            BackToTitle(survivor);
        }
    }
}
