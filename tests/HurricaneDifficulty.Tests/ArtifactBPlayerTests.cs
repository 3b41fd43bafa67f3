/*
 * Checks the Atrophy and Extremity artifacts. Atrophy keeps a player's lost maximum in a hidden
 * buff, shows it as empty bar space, lowers max health and shield when the player is hit, removes
 * one-shot protection and clears the loss on revival. Extremity lets the player team level past 99
 * up to a set cap and sends the team's wide experience value to clients in a progress message.
 * Helpers set a lost maximum, feed team experience, and build patched copies of the game's damage
 * step and the end of RecalculateStats so the plugin's IL manipulators run; Progress mirrors the
 * message's wire format.
 */
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ArtifactBPlayerTests
{
    /// <summary>
    /// Message id of the progress message; the test registers a client handler under it and removes
    /// that handler in finally.
    /// </summary>
    private const short ProgressMessage = 19746;

    /// <summary>
    /// xUnit builds a new instance for each test, so PluginHost.Load runs before every test.
    /// </summary>
    public ArtifactBPlayerTests() => PluginHost.Load();

    // Atrophy keeps a player's lost maximum as the float bits of a hidden buff count.
    private static CharacterBody PlayerWithLostHealth(ArtifactBRun run, float lost)
    {
        CharacterBody player = run.Player();
        // The buff count holds the float's raw bits, not a number of stacks: 100f becomes
        // 1120403456.
        player.SetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff.buffIndex, BitConverter.SingleToInt32Bits(lost));
        return player;
    }

    private static uint PlayerLevelAfterGiving(ArtifactBRun run, int times)
    {
        // Each call makes a new TeamManager, which starts at level 1, and every gift is the game's
        // hard experience cap.
        var team = run.Make("TeamManager").AddComponent<TeamManager>();
        // The tests give 20 gifts: that reaches a level from 100 to 110 with Extremity and stops
        // at 99 without it.
        for (int i = 0; i < times; i++) team.GiveTeamExperience(TeamIndex.Player, TeamManager.hardExpCap);
        return team.GetTeamLevel(TeamIndex.Player);
    }

    // The game's damage step as far as Atrophy reads it, patched: one-shot protection caps the
    // damage, the shield takes it first and health the rest. The game writes health four times and
    // shield three times; the other writes here keep the value.
    private static On.RoR2.HealthComponent.orig_TakeDamageProcess PatchedTakeDamageProcess() =>
        (On.RoR2.HealthComponent.orig_TakeDamageProcess)PluginHost.Patch(typeof(IL.RoR2.HealthComponent), "TakeDamageProcess",
            typeof(DamageArtifactHooks), typeof(void), new[] { typeof(HealthComponent), typeof(DamageInfo) }, (il, module) =>
            {
                // Call picks Mathf's two-float overload for Min and Max, a property setter for
                // names starting with set_ (set_Networkshield gives Networkshield's setter), and a
                // property getter otherwise.
                MethodReference Call(Type type, string name) => module.ImportReference(type == typeof(Mathf)
                    ? type.GetMethod(name, new[] { typeof(float), typeof(float) })
                    : name.StartsWith("set_") ? type.GetProperty(name.Substring(4)).SetMethod : type.GetProperty(name).GetMethod);
                FieldReference health = module.ImportReference(typeof(HealthComponent).GetField("health"));
                FieldReference shield = module.ImportReference(typeof(HealthComponent).GetField("shield"));
                // Local 0 holds the damage after any cap; local 1 holds what is left once the
                // shield has been taken.
                il.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Single));
                il.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Single));
                Instruction shieldFirst = il.Create(OpCodes.Ldloc_0);
                il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldfld, module.ImportReference(typeof(DamageInfo).GetField("damage"))); il.Emit(OpCodes.Stloc_0);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, Call(typeof(HealthComponent), "body"));
                // Without one-shot protection the cap is skipped and the code jumps to
                // shieldFirst.
                il.Emit(OpCodes.Callvirt, Call(typeof(CharacterBody), "hasOneShotProtection")); il.Emit(OpCodes.Brfalse, shieldFirst);
                il.Emit(OpCodes.Ldloc_0); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, Call(typeof(HealthComponent), "fullCombinedHealth"));
                // Protected bodies take at most 90% of full combined health, keeping a tenth: 500
                // damage against 150 combined becomes 135.
                il.Emit(OpCodes.Ldc_R4, 0.9f); il.Emit(OpCodes.Mul); il.Emit(OpCodes.Call, Call(typeof(Mathf), "Min")); il.Emit(OpCodes.Stloc_0);
                // Traced with the test's player (health 100, shield 50, hit 80): left over is 80 -
                // 50 = 30, shield becomes max(50 - 80, 0) = 0, and health becomes 100 - max(30, 0)
                // = 70.
                il.Append(shieldFirst); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, shield); il.Emit(OpCodes.Sub); il.Emit(OpCodes.Stloc_1);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, shield); il.Emit(OpCodes.Ldloc_0); il.Emit(OpCodes.Sub);
                il.Emit(OpCodes.Ldc_R4, 0f); il.Emit(OpCodes.Call, Call(typeof(Mathf), "Max")); il.Emit(OpCodes.Call, Call(typeof(HealthComponent), "set_Networkshield"));
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, health); il.Emit(OpCodes.Ldloc_1);
                il.Emit(OpCodes.Ldc_R4, 0f); il.Emit(OpCodes.Call, Call(typeof(Mathf), "Max")); il.Emit(OpCodes.Sub);
                il.Emit(OpCodes.Call, Call(typeof(HealthComponent), "set_Networkhealth"));
                // These five writes give each field back its own value; with the two writes above,
                // that makes four health writes and three shield writes.
                foreach ((FieldReference value, string setter) in new[] { (health, "set_Networkhealth"), (health, "set_Networkhealth"),
                    (health, "set_Networkhealth"), (shield, "set_Networkshield"), (shield, "set_Networkshield") })
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, value); il.Emit(OpCodes.Call, Call(typeof(HealthComponent), setter));
                }
                il.Emit(OpCodes.Ret);
            }).CreateDelegate(typeof(On.RoR2.HealthComponent.orig_TakeDamageProcess));

    // What the RecalculateStats patch runs right before the game sets maxBarrier = maxHealth + maxShield.
    // (PlayerArtifactHooks keeps two manipulators on that event, and the stand-in body has no
    // maxBarrier setter to load, so the emitted delegate is taken from the patched body.)
    private static Action<CharacterBody> PatchedMaximaCut()
    {
        // Builds a throwaway static Game.Body.RecalculateStats(CharacterBody) whose only step is
        // body.set_maxBarrier(body.maxHealth + body.maxShield); the method is never loaded, only
        // its IL is read.
        var module = ModuleDefinition.CreateModule("ArtifactBStats", ModuleKind.Dll);
        var type = new TypeDefinition("Game", "Body", Mono.Cecil.TypeAttributes.Public, module.TypeSystem.Object);
        module.Types.Add(type);
        var method = new MethodDefinition("RecalculateStats", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, module.TypeSystem.Void);
        TypeReference body = module.ImportReference(typeof(CharacterBody));
        method.Parameters.Add(new ParameterDefinition(body));
        type.Methods.Add(method);
        // set_maxBarrier is referenced by hand on CharacterBody rather than imported by
        // reflection.
        var setMaxBarrier = new MethodReference("set_maxBarrier", module.TypeSystem.Void, body) { HasThis = true };
        setMaxBarrier.Parameters.Add(new ParameterDefinition(module.TypeSystem.Single));
        ILProcessor il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(CharacterBody).GetProperty("maxHealth").GetMethod));
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(CharacterBody).GetProperty("maxShield").GetMethod));
        il.Emit(OpCodes.Add); il.Emit(OpCodes.Callvirt, setMaxBarrier); il.Emit(OpCodes.Ret);
        // Reads the backing delegate of IL.RoR2.CharacterBody.RecalculateStats and runs only the
        // manipulator named CharacterBody_RecalculateStats_Atrophy_IL on the built method; Single
        // throws unless exactly one such manipulator is registered.
        new ILContext(method).Invoke(((Delegate)typeof(IL.RoR2.CharacterBody).GetField("RecalculateStats", BindingFlags.Static | BindingFlags.NonPublic)
            .GetValue(null)).GetInvocationList().Cast<ILContext.Manipulator>().Single(m => m.Method.Name == "CharacterBody_RecalculateStats_Atrophy_IL"));
        // The manipulator's inserted code fetches its delegate from DelegateCache; the instruction
        // before the Get call loads the int key, which is used here to fetch that same delegate
        // directly.
        Instruction fetch = method.Body.Instructions.Single(i => i.MatchCall(typeof(DelegateCache), nameof(DelegateCache.Get)));
        return (Action<CharacterBody>)DelegateCache.Get((int)fetch.Previous.Operand);
    }

    // The progress message on the wire: the master's id (Invalid for the team), then the wide
    // value's exponent and mantissa bytes.
    private sealed class Progress : MessageBase
    {
        internal NetworkInstanceId Master;
        internal int Exponent;
        internal byte[] Mantissa;

        /// <summary>
        /// Serialize and Deserialize keep one order: master id, exponent as an int, then the
        /// mantissa as a length-prefixed byte array.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Master);
            writer.Write(Exponent);
            writer.WriteBytesAndSize(Mantissa, Mantissa.Length);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Master = reader.ReadNetworkId();
            Exponent = reader.ReadInt32();
            Mantissa = reader.ReadBytesAndSize();
        }
    }

    [Fact]
    public void AtrophyShowsTheLostMaximumAsEmptySpaceInTheHealthBar()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Atrophy);
        CharacterBody player = PlayerWithLostHealth(run, 100f);
        // 100 lost beside the body's 100 health gives a health fraction of 100 / (100 + 100) =
        // 0.5, checked to three decimals.
        Assert.Equal(0.5f, player.healthComponent.GetHealthBarValues().healthFraction, 3);
    }

    [Fact]
    public void AtrophyDamageLowersThePlayersMaximumHealthAndShieldAndLiftsOneShotProtection()
    {
        using var damagePatch = ArtifactBRun.Keep(typeof(DamageArtifactHooks), "damageCapturePatchSucceeded", "atrophyOneShotProtectionPatchSucceeded");
        using var statsPatch = ArtifactBRun.Keep(typeof(PlayerArtifactHooks), "atrophyStatsPatchSucceeded");
        // Both patched pieces are built once: the damage step, and the delegate the Atrophy
        // manipulator inserts at the end of RecalculateStats.
        On.RoR2.HealthComponent.orig_TakeDamageProcess takeDamage = PatchedTakeDamageProcess();
        Action<CharacterBody> cut = PatchedMaximaCut();
        // The cut runs after every RecalculateStats while this hook is attached; finally detaches
        // it so no later test runs it.
        On.RoR2.CharacterBody.hook_RecalculateStats statsEnd = (orig, self) => { orig(self); cut(self); };
        On.RoR2.CharacterBody.RecalculateStats += statsEnd;
        try
        {
            using var run = new ArtifactBRun(ArtifactRegistry.Atrophy);
            void Hit(CharacterBody body, float damage) =>
                On.RoR2.HealthComponent.TakeDamageProcess_Hooks.Wrap(takeDamage)(body.healthComponent, new DamageInfo { damage = damage });
            CharacterBody player = run.Player();
            // A 50 shield on top of the 100 max health, applied by RecalculateStats before the
            // hit.
            player.baseMaxShield = 50f;
            player.RecalculateStats();

            Hit(player, 80f);
            // The shield took 50 and health took 30; the lost 30 and the emptied shield come off
            // the maxima, leaving 70 and 0.
            Assert.Equal((70f, 0f), (player.maxHealth, player.maxShield));
            Assert.Equal(70f, player.healthComponent.health);

            // A protected player would keep a tenth of its pool; under Atrophy the hit kills.
            CharacterBody protectedPlayer = run.Player();
            protectedPlayer.hasOneShotProtection = true;
            Hit(protectedPlayer, 500f);
            Assert.False(protectedPlayer.healthComponent.alive);

            // Turning Atrophy off gives the maxima back.
            run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Atrophy, false);
            // Disabling Atrophy alone gives back 100 health and 50 shield, with no further hit.
            Assert.Equal((100f, 50f), (player.maxHealth, player.maxShield));
        }
        finally
        {
            On.RoR2.CharacterBody.RecalculateStats -= statsEnd;
        }
    }

    [Fact]
    public void AtrophyLossEndsWithAnInlineRevival()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Atrophy);
        CharacterBody player = PlayerWithLostHealth(run, 100f);
        // Revival clears the loss buff, so the bar reads full again at 1.
        player.healthComponent.ReviveCharacterInvisibly();
        Assert.Equal(0, player.GetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff));
        Assert.Equal(1f, player.healthComponent.GetHealthBarValues().healthFraction, 3);
    }

    [Fact]
    public void ExtremityLetsThePlayerTeamLevelPastNinetyNine()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Extremity);
        // Any level from 100 to 110 after 20 gifts passes.
        Assert.InRange(PlayerLevelAfterGiving(run, 20), 100u, 110u);
    }

    [Fact]
    public void ExtremityCapsTheSetLevelAt16777215()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Extremity);
        var team = run.Make("TeamManager").AddComponent<TeamManager>();
        // 20,000,000 is above the cap, so the level is clamped to 16,777,215 and experience to
        // hardExpCap.
        team.SetTeamLevel(TeamIndex.Player, 20_000_000);
        Assert.Equal(16_777_215u, team.GetTeamLevel(TeamIndex.Player));
        Assert.Equal(TeamManager.hardExpCap, team.GetTeamExperience(TeamIndex.Player));
        // Zero is raised to level 1.
        team.SetTeamLevel(TeamIndex.Player, 0);
        Assert.Equal(1u, team.GetTeamLevel(TeamIndex.Player));
    }

    [Fact]
    public void ExtremitySendsTheWideTeamExperienceToClients()
    {
        // The connection joins NetworkServer's static list and is removed in finally.
        var toClient = new NetworkConnection { connectionId = 19746 };
        NetworkServer.connections.Add(toClient);
        NetworkManagerSystem network = null;
        try
        {
            Progress sent = null;
            uint hostLevel;
            // The host run is disposed before the asserts; only its level and the captured message
            // are kept.
            using (var host = new ArtifactBRun(ArtifactRegistry.Extremity))
            {
                new NetworkClient().RegisterHandler(ProgressMessage, message => sent = message.ReadMessage<Progress>());
                hostLevel = PlayerLevelAfterGiving(host, 20);
            }
            Assert.True(hostLevel > 99);
            // The team's value goes out with an Invalid master id, which marks it as the team's
            // rather than a master's.
            Assert.Equal(NetworkInstanceId.Invalid, sent.Master);

            using var client = new ArtifactBRun(ArtifactRegistry.Extremity);
            // With the server off, the process acts as the client, whose new TeamManager starts at
            // level 1.
            NetworkServer.active = false;
            network = client.Make("Network").AddComponent<NetworkManagerSystem>();
            network.OnStartClient(new NetworkClient());
            var team = client.Make("TeamManager").AddComponent<TeamManager>();
            Assert.Equal(1u, team.GetTeamLevel(TeamIndex.Player));

            // Replaying the captured message sets the client's team level to exactly the host's.
            toClient.Send(ProgressMessage, sent);
            Assert.Equal(hostLevel, team.GetTeamLevel(TeamIndex.Player));

            // A malformed value (negative exponent) is read as zero experience.
            toClient.Send(ProgressMessage, new Progress { Master = sent.Master, Exponent = -1, Mantissa = sent.Mantissa });
            Assert.Equal(1u, team.GetTeamLevel(TeamIndex.Player));
        }
        finally
        {
            // network stays null if the try failed before it was created; the static handler and
            // connection are removed either way.
            if (network) network.OnStopClient();
            NetworkClient.handlers.Remove(ProgressMessage);
            NetworkServer.connections.Remove(toClient);
        }
    }

    [Fact]
    public void AtrophyAndExtremityDoNothingWhenOffOrWithTheArtifactsModuleOff()
    {
        // false means no artifacts on; true means both on with the artifacts module off; either
        // way the bar must stay full and the level at 99.
        foreach (bool enabledButModuleOff in new[] { false, true })
        {
            using var run = enabledButModuleOff
                ? new ArtifactBRun(ArtifactRegistry.Atrophy, ArtifactRegistry.Extremity)
                : new ArtifactBRun();
            // Both usings are scoped to the loop body, so each case is torn down before the next
            // one starts.
            using var module = enabledButModuleOff ? ArtifactBRun.ArtifactsModuleOff() : null;
            CharacterBody player = PlayerWithLostHealth(run, 100f);
            Assert.Equal(1f, player.healthComponent.GetHealthBarValues().healthFraction, 3);
            // 99 is where the same 20 gifts stop without Extremity, while with it they pass 99.
            Assert.Equal(99u, PlayerLevelAfterGiving(run, 20));
        }
    }
}
