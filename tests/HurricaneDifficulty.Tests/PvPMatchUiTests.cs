/*
 * Checks the PvP mode's in-match interface on a host built with PvPWorld: the respawn countdown
 * panel on the HUD, respawn timing in each match mode, Sky Meadow's primordial teleporter route,
 * the team-private radar scan and the scoreboard's gear strips. The helpers Match, Hud, SkyMeadow
 * and Strip build only the game objects a test needs. No engine loop runs, so they call Unity
 * messages through reflection, and each test then reads the state that results. Every test holds
 * its world in a using block, so config values, users and objects are put back before the next
 * test.
 */
using System.Collections;
using System.Linq;
using PvPMode.Config;
using PvPMode.UI;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class PvPMatchUiTests
{
    /// <summary>
    /// Sets up team assignment with two teams and the given match mode. It then makes the local
    /// user "A" and one remote user for each name, so index 0 of both returned arrays is always the
    /// local player. The run starts before any body spawns, so the spawns see the mode already in
    /// force.
    /// </summary>
    private static (CharacterMaster[] Masters, CharacterBody[] Bodies) Match(PvPWorld world, string mode, params string[] remote)
    {
        world.Set(PvPConfig.MatchMode, mode);
        world.Set(PvPConfig.AssignmentMode, "Team");
        world.Set(PvPConfig.TeamCount, 2);
        var users = new[] { world.User("A", local: true) }.Concat(remote.Select(name => world.User(name))).ToArray();
        // Skip(1) gives A no server connection, since A plays on the host itself; each remote user
        // gets its own connection.
        foreach (var user in users.Skip(1)) world.Remote(user);
        var masters = users.Select(world.Player).ToArray();
        world.StartRun();
        return (masters, masters.Select(world.Spawn).ToArray());
    }

    /// <summary>
    /// Builds the HUD while it is inactive, sets its main container and local viewer, and only then
    /// activates it, so anything reacting to activation finds those fields set. The test adds no
    /// PvPRespawnCountdownHud itself but expects one on the object afterwards, and calls its Start
    /// by hand.
    /// </summary>
    private static GameObject Hud(PvPWorld world)
    {
        var hudObject = world.Keep(new GameObject("HUD"));
        hudObject.SetActive(false);
        var hud = hudObject.AddComponent<HUD>();
        hud.mainContainer = new GameObject("Main");
        hud.mainContainer.transform.SetParent(hudObject.transform, false);
        hud.localUserViewer = LocalUserManager.GetFirstLocalUser();
        hudObject.SetActive(true);
        PvPWorld.Message(hudObject.GetComponent<PvPRespawnCountdownHud>(), "Start");
        return hudObject;
    }

    [Fact]
    public void ALimitedLivesPlayerRespawnsAfterACountdownShownOnTheirHud()
    {
        using var world = new PvPWorld();
        // Registers the modules' network handlers, which the remote player's countdown below
        // depends on; Dispose restores the handler tables.
        world.StartClient();
        world.Set(PvPConfig.LivesPerPlayer, 3);
        var (masters, bodies) = Match(world, "LimitedLives", "B");
        var hud = Hud(world);
        var countdown = hud.GetComponent<PvPRespawnCountdownHud>();
        var panel = hud.transform.Find("Main/PritaNorPvPRespawnCountdown").gameObject;
        PvPWorld.Message(countdown, "Update");
        // No one has died yet, so the panel must stay hidden after an Update.
        Assert.False(panel.activeSelf);

        PvPWorld.Kill(bodies[0], bodies[1]);
        // Moves the run clock forward 10 seconds, so the seconds shown are the configured delay
        // less these 10; with 3 lives and one death, 2 remain.
        world.Run.fixedTime += 10f;
        PvPWorld.Message(countdown, "Update");
        Assert.True(panel.activeSelf);
        Assert.Equal("Respawning in 65s  •  2 lives remaining", panel.GetComponentInChildren<TMP_Text>().text);
        // The remote player hears of their own countdown through the respawn message.
        PvPWorld.Kill(bodies[1], bodies[0]);
        Assert.True(PvPRespawnCountdownUI.TryGetCountdown(masters[1].playerCharacterMasterController.networkUser, out float seconds, out int lives));
        Assert.Equal(PvPConfig.LimitedLivesRespawnDelaySeconds.Value, seconds);
        Assert.Equal(2, lives);

        // Steps the respawn routine past its wait. The master must then hold a new body on its own
        // team with the Immune buff, and the panel hides once A is alive again.
        PvPWorld.Finish("RespawnAfterDelay");
        // Keep registers the new body so Dispose destroys it.
        var body = world.Keep(masters[0].GetBody().gameObject).GetComponent<CharacterBody>();
        Assert.NotSame(bodies[0], body);
        Assert.Equal(masters[0].teamIndex, body.teamComponent.teamIndex);
        Assert.True(body.HasBuff(RoR2Content.Buffs.Immune));
        PvPWorld.Message(countdown, "Update");
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void NoRespawnWithoutLivesAndOtherModesRespawnSoonerWithoutACountdown()
    {
        using (var world = new PvPWorld())
        {
            // With a single life, the first death uses it up: no countdown is offered, and after
            // the routine ends A's master still holds its dead body.
            world.Set(PvPConfig.LivesPerPlayer, 1);
            var (masters, bodies) = Match(world, "LimitedLives", "B");
            PvPWorld.Kill(bodies[0], bodies[1]);
            Assert.False(PvPRespawnCountdownUI.TryGetCountdown(LocalUserManager.GetFirstLocalUser().currentNetworkUser, out _, out _));
            PvPWorld.Finish("RespawnAfterDelay");
            Assert.Same(bodies[0], masters[0].GetBody());
        }
        using (var world = new PvPWorld())
        {
            // TimedKills shows no countdown but still respawns the player after a wait.
            var (masters, bodies) = Match(world, "TimedKills", "B");
            PvPWorld.Kill(bodies[0], bodies[1]);
            Assert.False(PvPRespawnCountdownUI.TryGetCountdown(LocalUserManager.GetFirstLocalUser().currentNetworkUser, out _, out _));
            // Takes the newest respawn routine and reads the WaitForSeconds it is paused on. Its
            // length must be the general respawn delay, not the limited-lives one.
            var wait = (WaitForSeconds)PvPWorld.Routines("RespawnAfterDelay").Last().Current;
            Assert.Equal(PvPConfig.RespawnDelaySeconds.Value, wait.seconds);
            // A body that starts some other way first cancels the pending respawn.
            var revived = world.Spawn(masters[0]);
            PvPWorld.Finish("RespawnAfterDelay");
            Assert.Same(revived, masters[0].GetBody());
        }
    }

    /// <summary>
    /// Makes a Stage whose SceneDef has the given name. When teleporter is set, it also makes a
    /// "LunarTeleporter" object whose "Primordial" child carries a state machine that starts in
    /// Idle. Returns that machine, or null without the teleporter.
    /// </summary>
    private static EntityStateMachine SkyMeadow(PvPWorld world, string sceneName, bool teleporter)
    {
        var sceneDef = ScriptableObject.CreateInstance<SceneDef>();
        sceneDef.name = sceneName;
        var stageObject = world.Keep(new GameObject("Stage"));
        // The stage stays inactive until its sceneDef is set, so nothing on it runs against a
        // missing scene.
        stageObject.SetActive(false);
        var stage = stageObject.AddComponent<Stage>();
        stage.sceneDef = sceneDef;
        EntityStateMachine machine = null;
        if (teleporter)
        {
            var teleporterObject = world.Keep(new GameObject("LunarTeleporter"));
            teleporterObject.AddComponent<TeleporterInteraction>();
            var child = new GameObject("Primordial");
            child.transform.SetParent(teleporterObject.transform, false);
            machine = child.AddComponent<EntityStateMachine>();
            machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.LunarTeleporter.Idle));
        }
        stageObject.SetActive(true);
        var start = (IEnumerator)PvPWorld.Message(stage, "Start");
        // Draining the enumerator runs every step of Stage.Start at once, waits included, because
        // no frames are simulated.
        while (start.MoveNext()) { }
        return machine;
    }

    [Fact]
    public void SkyMeadowsPrimordialTeleporterStartsOnTheConfiguredRoute()
    {
        using var world = new PvPWorld();
        world.StartRun();
        // With the route left at its default, the machine is still in Idle after a fixed update.
        var loop = SkyMeadow(world, "skymeadow", true);
        loop.ManagedFixedUpdate(0f);
        Assert.IsType<EntityStates.LunarTeleporter.Idle>(loop.state);

        // Once the route is "moon", the scene name is matched without regard to case
        // ("SkyMeadow"), and the machine moves to Active.
        world.Set(PvPConfig.StageFiveRoute, "moon");
        var moon = SkyMeadow(world, "SkyMeadow", true);
        moon.ManagedFixedUpdate(0f);
        Assert.IsType<EntityStates.LunarTeleporter.Active>(moon.state);
        // On any other scene the machine gets no queued state.
        var elsewhere = SkyMeadow(world, "golemplains", true);
        Assert.False(elsewhere.HasPendingState());

        // Removes the stray teleporter and builds a Sky Meadow stage without one. The route
        // routine then finds no machine, and finishing it prints the warning that Printed
        // captures.
        Object.Destroy(elsewhere.transform.parent.gameObject);
        SkyMeadow(world, "skymeadow", false);
        string printed = PvPWorld.Printed(() => PvPWorld.Finish("ApplyRouteWhenReady"));
        Assert.Contains("Could not find Sky Meadow's primordial teleporter state machine", printed);
    }

    [Fact]
    public void ARadarScanRevealsEnemyPlayersToTheFiringTeamOnly()
    {
        using var world = new PvPWorld();
        // A is index 0, and B and C follow. In connections below, index 0 is B's and index 1 is
        // C's.
        var (masters, bodies) = Match(world, "Unlimited", "B", "C");
        var connections = masters.Skip(1).Select(m => m.playerCharacterMasterController.networkUser.connectionToClient).ToArray();
        // Records each remote connection's sent-message count before any scan, so each scan's
        // sends can be counted.
        int[] sentBefore = connections.Select(c => c.outMessageCount).ToArray();
        var slot = bodies[0].gameObject.AddComponent<EquipmentSlot>();
        // The cast requires FireScanner to return a bool, and the scan must report success.
        Assert.True((bool)PvPWorld.Message(slot, "FireScanner"));

        // A and C are team 0, B team 1: only B is named, and only C's client is told.
        Assert.NotNull(bodies[1].GetComponentInChildren<Nameplate>());
        Assert.Null(bodies[2].GetComponentInChildren<Nameplate>());
        Assert.Equal(sentBefore[0], connections[0].outMessageCount);
        Assert.Equal(sentBefore[1] + 1, connections[1].outMessageCount);
        // The scan's reveal runs through a ChestRevealer object under this name.
        Assert.Contains(Object.FindObjectsOfType<ChestRevealer>(), r => r.gameObject.name == "PvP Team-Private ChestScanner");

        // B's scan reaches only B's client and names nobody here.
        var enemySlot = bodies[1].gameObject.AddComponent<EquipmentSlot>();
        // Removes the nameplate that the first scan gave B, so the second scan is judged from
        // nothing.
        Object.Destroy(bodies[1].GetComponentInChildren<Nameplate>().gameObject);
        PvPWorld.Message(enemySlot, "FireScanner");
        Assert.Equal(sentBefore[0] + 1, connections[0].outMessageCount);
        Assert.Null(bodies[2].GetComponentInChildren<Nameplate>());
    }

    /// <summary>
    /// Builds a ScoreboardStrip with its three gear parts as children; Shown is true only while all
    /// three are active.
    /// </summary>
    private static ScoreboardStrip Strip(PvPWorld world)
    {
        var strip = world.Keep(new GameObject("Strip")).AddComponent<ScoreboardStrip>();
        GameObject Part(string name) { var part = new GameObject(name); part.transform.SetParent(strip.transform, false); return part; }
        strip.itemInventoryDisplay = Part("Items").AddComponent<ItemInventoryDisplay>();
        strip.equipmentIcon = Part("Equipment").AddComponent<EquipmentIcon>();
        strip.itemCountText = Part("Count").AddComponent<TextMeshProUGUI>();
        return strip;
    }

    private static bool Shown(ScoreboardStrip strip) =>
        strip.itemInventoryDisplay.gameObject.activeSelf && strip.equipmentIcon.gameObject.activeSelf && strip.itemCountText.gameObject.activeSelf;

    [Fact]
    public void TheScoreboardShowsGearOfTeammatesOnlyWhileTheMatchRuns()
    {
        using var world = new PvPWorld();
        var (masters, _) = Match(world, "Unlimited", "B", "C");
        // B is on the other team, so its strip hides its gear and binds no inventory to the
        // equipment icon.
        var enemy = Strip(world);
        enemy.SetMaster(masters[1]);
        Assert.False(Shown(enemy));
        Assert.Null(enemy.equipmentIcon.targetInventory);
        // C shares A's team, so its gear shows and the icon reads C's inventory.
        var mate = Strip(world);
        mate.SetMaster(masters[2]);
        Assert.True(Shown(mate));
        Assert.Same(masters[2].inventory, mate.equipmentIcon.targetInventory);
        // A master with no player controller gets hidden gear too.
        var monster = world.Keep(new GameObject("Monster")).AddComponent<CharacterMaster>();
        monster.gameObject.AddComponent<Inventory>();
        var strip = Strip(world);
        strip.SetMaster(monster);
        Assert.False(Shown(strip));

        // Every frame follows team changes, and the gear comes back when the match ends.
        masters[2].teamIndex = masters[1].teamIndex;
        // After C moves to B's team, C is an enemy of local A, and the next Update hides C's
        // strip.
        PvPWorld.Message(mate, "Update");
        Assert.False(Shown(mate));
        // Destroying the run ends the match, so the next Update shows the gear again and binds C's
        // inventory once more.
        Object.Destroy(world.Run.gameObject);
        PvPWorld.Message(mate, "Update");
        Assert.True(Shown(mate));
        Assert.Same(masters[2].inventory, mate.equipmentIcon.targetInventory);
    }
}
