/*
 * Tests the Echo survivor: its catalog registration, the resonance recorder that captures moves
 * and skill uses and replays them through a cloaked phantom, the replay timeline and windows, the
 * Uncertain Presence cloak, the charging fists, the scoped heavy round, and the client-to-host
 * messages that feed a recording. Each test builds a SurvivorScene, spawns the Echo master,
 * presses skills with Use and advances the clock one fixed step at a time with Step. Only the
 * components passed to Step are updated, so each assertion sees the state after an exact number of
 * steps. Helpers read the recorder's private tape list by reflection, build punch messages and
 * find the phantom by its playback component.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Railgunner.Reload;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class SurvivorEchoTests
{
    [Fact]
    public void EchoResonanceReplaysTheRecordedMovesAndSkillsAsAPhantomAfterSixSeconds()
    {
        // Disposal at the end of the method destroys every master, body and object this test made,
        // and restores the clock and the server flag.
        using var scene = new SurvivorScene();
        scene.Run();
        // The Echo body, phantom body, phantom master and survivor must all be registered before
        // any spawn can resolve them.
        Assert.Same(EchoSurvivorModule.BodyPrefab, BodyCatalog.FindBodyPrefab("ResonatorsEchoBody"));
        Assert.Same(EchoResonanceSkill.PhantomBody, BodyCatalog.FindBodyPrefab("ResonatorsEchoPhantomBody"));
        Assert.Contains(EchoResonanceSkill.PhantomMaster, ContentAddition.MasterPrefabs);
        Assert.Contains(EchoSurvivorModule.Survivor, SurvivorCatalog.allSurvivorDefs);
        CharacterBody echo = scene.Spawn(EchoSurvivorModule.MasterPrefab, TeamIndex.Player, Vector3.zero);
        var recorder = echo.GetComponent<EchoResonanceRecorder>();

        // Pressing the special puts the Echo in the resonance state and starts the recording.
        Assert.IsType<EchoUncertainResonanceState>(scene.Use(echo.skillLocator.special));
        // Fifty recorder steps of 0.02 s put about one second of recording before the next action.
        for (int i = 0; i < 50; i++) scene.Step(recorder);
        // The Echo is teleported rather than walked, so the tape holds a single clean jump from
        // the origin to z = 5.
        echo.transform.position = new Vector3(0f, 0f, 5f);
        Assert.IsType<EchoUncertainPresenceState>(scene.Use(echo.skillLocator.utility));
        // The loop is capped at 300 steps so a phantom that never spawns ends the test instead of
        // hanging it; Phantom() then returns null.
        for (int i = 0; i < 300 && !Phantom(); i++) scene.Step(recorder);
        CharacterBody phantom = Phantom();
        // The phantom starts where the recording started, not where the Echo now stands.
        Assert.Equal(Vector3.zero, phantom.transform.position);
        var playback = phantom.GetComponent<EchoResonancePlayback>();
        EntityStateMachine weapon = EntityStateMachine.FindByCustomName(phantom.gameObject, "Weapon");

        // After 25 playback steps (0.5 s) the replay has not yet reached the move and utility
        // recorded at about 1 s.
        for (int i = 0; i < 25; i++) scene.Step(playback);
        Assert.Equal(Vector3.zero, phantom.transform.position);
        Assert.False(phantom.HasBuff(RoR2Content.Buffs.Cloak));
        // The extra 40 steps take playback to 1.3 s, past the recorded jump and the cloak use.
        for (int i = 0; i < 40; i++) scene.Step(playback);
        Assert.Equal(new Vector3(0f, 0f, 5f), phantom.transform.position);
        Assert.IsType<EchoUncertainPresenceState>(weapon.state);
        Assert.True(phantom.HasBuff(RoR2Content.Buffs.Cloak));
        // Unity's overloaded bool turns false once the phantom is destroyed, which ends the loop
        // when playback finishes.
        for (int i = 0; i < 300 && phantom; i++) scene.Step(playback);
        Assert.False(phantom);
    }

    [Fact]
    public void EchoReplayTimelineAcceptsOnlyTimesInsideItsWindowAndDrainsEachEventOnceInOrder()
    {
        var timeline = new EchoResonanceTimeline<int>(6f);
        float[] times = { float.NaN, -0.01f, 6f, 0f, 2f, 5.99f };
        // Each event's value is its index, so only indices 3, 4 and 5 (times 0, 2 and 5.99) get
        // in. NaN, negative times and the window length 6 itself are refused, so the window is [0,
        // 6).
        Assert.Equal(new[] { false, false, false, true, true, true }, times.Select((time, i) => timeline.Add(time, i)));
        var applied = new List<int>();
        // Drain applies every event at or before the given time and removes it, so the repeated
        // drain at 1.99 applies nothing new.
        timeline.Drain(1.99f, applied.Add);
        timeline.Drain(1.99f, applied.Add);
        Assert.Equal(new[] { 3 }, applied);
        timeline.Drain(60f, applied.Add);
        Assert.Equal(new[] { 3, 4, 5 }, applied);

        // Resonance plays the whole 6 s recording after it ends; Conjunction streams 8 s, 1 s behind.
        EchoReplayWindow resonance = EchoReplayWindow.Resonance, conjunction = EchoReplayWindow.Conjunction;
        // Resonance cannot spawn its phantom before its 6 s recording is over, so 5.99 is still
        // too early.
        Assert.False(resonance.IsStreaming || resonance.CanSpawn(5.99f));
        // Resonance playback time counts from the end of recording: 7 − 6 = 1.
        Assert.Equal(1f, resonance.PlaybackTime(7f));
        Assert.True(resonance.PlaybackComplete(12f));
        Assert.True(conjunction.IsStreaming && conjunction.CanSpawn(1f));
        Assert.False(conjunction.RecordingComplete(7.99f) || conjunction.PlaybackComplete(8.99f));
        // Conjunction trails by 1 s and is clamped to its 8 s window: 0.5 − 1 becomes 0, 5 − 1 =
        // 4, and 20 − 1 becomes 8.
        Assert.Equal(new[] { 0f, 4f, 8f }, new[] { 0.5f, 5f, 20f }.Select(conjunction.PlaybackTime));
        // Streaming playback ends 1 s after the 8 s recording, at 9.
        Assert.True(conjunction.PlaybackComplete(9f));
    }

    [Fact]
    public void UncertainPresenceCloaksEchoForThreeSecondsAndAnyOtherSkillBreaksTheCloak()
    {
        using var scene = new SurvivorScene();
        CharacterBody echo = scene.Spawn(EchoSurvivorModule.MasterPrefab, TeamIndex.Player, Vector3.zero);
        var presence = echo.GetComponent<EchoPresenceController>();
        Assert.IsType<EchoUncertainPresenceState>(scene.Use(echo.skillLocator.utility));
        // The test expects one utility stock to remain after the press.
        Assert.Equal(1, echo.skillLocator.utility.stock);
        // 149 steps at 0.02 s is 2.98 s, just short of the three-second cloak.
        for (int i = 0; i < 149; i++) scene.Step(presence);
        Assert.Equal(1, echo.GetBuffCount(RoR2Content.Buffs.Cloak));
        // Passing the controller twice runs its FixedUpdate twice but advances the clock once: 150
        // clock steps (3.0 s) and 151 updates in all.
        scene.Step(presence, presence);
        Assert.False(echo.HasBuff(RoR2Content.Buffs.Cloak));

        scene.Use(echo.skillLocator.utility);
        Assert.True(echo.HasBuff(RoR2Content.Buffs.Cloak));
        // Entering any other skill's state, here the primary tap, removes the cloak at once.
        Assert.IsType<EchoUncertainTapState>(scene.Use(echo.skillLocator.primary));
        Assert.False(echo.HasBuff(RoR2Content.Buffs.Cloak));
    }

    [Fact]
    public void UncertainFistsSlowEchoWhileChargingAndSwingWhenReleased()
    {
        using var scene = new SurvivorScene();
        CharacterBody echo = scene.Spawn(EchoSurvivorModule.MasterPrefab, TeamIndex.Player, Vector3.zero);
        GenericSkill secondary = echo.skillLocator.secondary;
        // The fists skill is swapped onto the secondary slot directly, so the test does not depend
        // on the slot's default variant.
        secondary.SetBaseSkill(EchoFistsSkill.Secondary);
        // The key stays held so the charge state keeps charging instead of releasing on its first
        // step.
        echo.inputBank.skill2.down = true;
        Assert.IsType<EchoFistsChargeState>(scene.Use(secondary));
        // A foreign penalty is set first, to prove the charge state writes the Loader's charge
        // coefficient on its own step.
        echo.characterMotor.walkSpeedPenaltyCoefficient = 0.5f;
        scene.Step(secondary.stateMachine);
        Assert.IsType<EchoFistsChargeState>(secondary.stateMachine.state);
        Assert.Equal(EntityStates.Loader.BaseChargeFist.walkSpeedCoefficient, echo.characterMotor.walkSpeedPenaltyCoefficient);
        echo.inputBank.skill2.down = false;
        // Two steps after release: the charge state leaves, and the swing restores the walk
        // penalty to 1.
        scene.Step(secondary.stateMachine, secondary.stateMachine);
        Assert.IsType<EchoFistsSwingState>(secondary.stateMachine.state);
        Assert.Equal(1f, echo.characterMotor.walkSpeedPenaltyCoefficient);
    }

    [Fact]
    public void UncertainRoundScopeLendsThePrimaryAHeavyPiercingRoundThatABoostedReloadStrengthens()
    {
        using var scene = new SurvivorScene();
        CharacterBody echo = scene.Spawn(EchoSurvivorModule.MasterPrefab, TeamIndex.Player, Vector3.zero);
        GenericSkill primary = echo.skillLocator.primary, secondary = echo.skillLocator.secondary;
        EntityStateMachine scope = EntityStateMachine.FindByCustomName(echo.gameObject, "Scope");
        EntityStateMachine reload = EntityStateMachine.FindByCustomName(echo.gameObject, "Reload");
        EntityStateMachine weapon = EntityStateMachine.FindByCustomName(echo.gameObject, "Weapon");
        // One secondary stock is what the round fire state spends, leaving 0.
        secondary.stock = 1;

        echo.inputBank.skill2.down = true;
        // Activating the scope swaps the primary for the scoped round with a single stock.
        scope.SetState(new EchoScopeActive { activatorSkillSlot = secondary });
        Assert.Same(EchoRoundSkill.ScopedPrimary, primary.skillDef);
        Assert.Equal(1, primary.stock);
        // A Boosted reload state raises the round's coefficient from 2 to 3; Waiting leaves it at
        // 2.
        reload.SetState(new Boosted());
        var round = new EchoRoundFireState();
        weapon.SetState(round);
        Assert.Same(EchoRoundSkill.Projectile, round.projectilePrefab);
        Assert.Equal(3f, round.damageCoefficient);
        Assert.Equal(0, secondary.stock);
        reload.SetState(new Waiting());
        var unboosted = new EchoRoundFireState();
        weapon.SetState(unboosted);
        Assert.Equal(2f, unboosted.damageCoefficient);
        echo.inputBank.skill2.down = false;
        // Releasing the key and stepping the scope twice reaches wind-down, which hands back the
        // normal primary.
        scene.Step(scope, scope);
        Assert.IsType<EchoScopeWindDown>(scope.state);
        Assert.Same(EchoSurvivorModule.Primary, primary.skillDef);

        // Each enemy the round passes through adds 0.2 to its damage coefficient.
        GameObject projectile = scene.Add(Object.Instantiate(EchoRoundSkill.Projectile));
        var overlap = projectile.GetComponent<RoR2.Projectile.ProjectileOverlapAttack>();
        for (int i = 0; i < 3; i++) overlap.onServerHit.Invoke();
        // Three hits at 0.2 each take the prefab's coefficient from 1.0 to 1.6.
        Assert.Equal(1.6f, overlap.damageCoefficient, 3);
    }

    [Fact]
    public void EchoShotsAndPunchesOfTheOwningClientReachTheHostsRecordingThroughTheirMessages()
    {
        using var scene = new SurvivorScene();
        // A started network manager gives the host a message handling path for the client sends
        // below.
        var manager = scene.Add(new GameObject("NetworkManager")).AddComponent<RoR2.Networking.NetworkManagerSystem>();
        manager.OnStartServer();
        try
        {
            CharacterBody echo = scene.Spawn(EchoSurvivorModule.MasterPrefab, TeamIndex.Player, Vector3.zero);
            var recorder = echo.GetComponent<EchoResonanceRecorder>();
            scene.Use(echo.skillLocator.special);
            // Baseline count of recorded actions taken right after recording starts.
            int recorded = Recorded(recorder);
            // Connection 41 owns the Echo's network object; connection 42 owns nothing and stands
            // for another client.
            var owner = new ClientToServer { connectionId = 41 };
            owner.clientOwnedObjects.Add(echo.netId);
            var stranger = new ClientToServer { connectionId = 42 };
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(echo.gameObject, "Weapon");

            // On the owner's machine (a client with authority over its Echo), while recording.
            NetworkServer.active = false;
            // Turning the server off while the identity has authority makes the Echo act as the
            // owning client, which reports its actions over readyConnection.
            echo.networkIdentity.hasAuthority = true;
            ClientScene.readyConnection = owner;
            // Both taps, the one sent as owner and the one sent as stranger, go to the host as
            // messages.
            weapon.SetState(new EchoUncertainTapState());
            ClientScene.readyConnection = stranger;
            weapon.SetState(new EchoUncertainTapState());
            owner.Send(19744, Punch(echo, 12f));
            owner.Send(19744, Punch(echo, float.NaN));
            stranger.Send(19744, Punch(echo, 12f));
            // The server flag is restored before counting so the recorder is read as the host sees
            // it.
            NetworkServer.active = true;
            // Of the five sends, the test expects two new actions: the owner's tap and the owner's
            // punch with finite damage. Neither the NaN punch nor anything from the stranger is
            // recorded.
            Assert.Equal(recorded + 2, Recorded(recorder));
        }
        finally
        {
            // The ready connection and the server are reset even when an assertion fails, so later
            // tests do not inherit them.
            ClientScene.readyConnection = null;
            manager.OnStopServer();
        }
    }

    // ---- local helpers ----

    private static int Recorded(EchoResonanceRecorder recorder) =>
        ((List<EchoResonanceTape>)typeof(EchoResonanceRecorder)
            .GetField("tapes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .GetValue(recorder)).Single().Actions.Count;

    /// <summary>
    /// Builds one fists pulse message for the Echo's network id, with the damage under test and
    /// fixed placeholders for the other fields.
    /// </summary>
    private static EchoFistsReplayNetwork.Pulse Punch(CharacterBody echo, float damage) => new()
    {
        Body = echo.netId, AttackId = 1, Position = echo.corePosition, Rotation = Quaternion.identity,
        Scale = Vector3.one, Damage = damage, Proc = 1f,
    };

    // The wire from a remote client to this host: what the client sends is handled by the server,
    // where NetworkServer.active is true.
    private sealed class ClientToServer : NetworkConnection
    {
        /// <summary>
        /// Marks the server active for the duration of the base send so the message is handled as
        /// the host would handle it. The caller's flag is restored in the finally block, even if
        /// handling throws.
        /// </summary>
        public override bool Send(short msgType, MessageBase msg)
        {
            bool active = NetworkServer.active;
            NetworkServer.active = true;
            try { return base.Send(msgType, msg); }
            finally { NetworkServer.active = active; }
        }
    }

    /// <summary>
    /// Finds the first live master whose body has a playback component, skipping destroyed masters,
    /// and returns null when there is none.
    /// </summary>
    private static CharacterBody Phantom() => CharacterMaster.readOnlyInstancesList
        .Select(m => m ? m.GetBody() : null).FirstOrDefault(b => b && b.GetComponent<EchoResonancePlayback>());
}
