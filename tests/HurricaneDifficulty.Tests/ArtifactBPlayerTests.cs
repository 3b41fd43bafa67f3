using System;
using RoR2;
using RoR2.Networking;
using UnityEngine.Networking;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ArtifactBPlayerTests
{
    private const short ProgressMessage = 19746;

    public ArtifactBPlayerTests() => PluginHost.Load();

    // Atrophy keeps a player's lost maximum as the float bits of a hidden buff count.
    private static CharacterBody PlayerWithLostHealth(ArtifactBRun run, float lost)
    {
        CharacterBody player = run.Player();
        player.SetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff.buffIndex, BitConverter.SingleToInt32Bits(lost));
        return player;
    }

    private static uint PlayerLevelAfterGiving(ArtifactBRun run, int times)
    {
        var team = run.Make("TeamManager").AddComponent<TeamManager>();
        for (int i = 0; i < times; i++) team.GiveTeamExperience(TeamIndex.Player, TeamManager.hardExpCap);
        return team.GetTeamLevel(TeamIndex.Player);
    }

    // The progress message on the wire: the master's id (Invalid for the team), then the wide
    // value's exponent and mantissa bytes.
    private sealed class Progress : MessageBase
    {
        internal NetworkInstanceId Master;
        internal int Exponent;
        internal byte[] Mantissa;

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
        Assert.Equal(0.5f, player.healthComponent.GetHealthBarValues().healthFraction, 3);
    }

    [Fact]
    public void AtrophyLossEndsWithAnInlineRevival()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Atrophy);
        CharacterBody player = PlayerWithLostHealth(run, 100f);
        player.healthComponent.ReviveCharacterInvisibly();
        Assert.Equal(0, player.GetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff));
        Assert.Equal(1f, player.healthComponent.GetHealthBarValues().healthFraction, 3);
    }

    [Fact]
    public void ExtremityLetsThePlayerTeamLevelPastNinetyNine()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Extremity);
        Assert.InRange(PlayerLevelAfterGiving(run, 20), 100u, 110u);
    }

    [Fact]
    public void ExtremityCapsTheSetLevelAt16777215()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Extremity);
        var team = run.Make("TeamManager").AddComponent<TeamManager>();
        team.SetTeamLevel(TeamIndex.Player, 20_000_000);
        Assert.Equal(16_777_215u, team.GetTeamLevel(TeamIndex.Player));
        Assert.Equal(TeamManager.hardExpCap, team.GetTeamExperience(TeamIndex.Player));
        team.SetTeamLevel(TeamIndex.Player, 0);
        Assert.Equal(1u, team.GetTeamLevel(TeamIndex.Player));
    }

    [Fact]
    public void ExtremitySendsTheWideTeamExperienceToClients()
    {
        var toClient = new NetworkConnection { connectionId = 19746 };
        NetworkServer.connections.Add(toClient);
        NetworkManagerSystem network = null;
        try
        {
            Progress sent = null;
            uint hostLevel;
            using (var host = new ArtifactBRun(ArtifactRegistry.Extremity))
            {
                new NetworkClient().RegisterHandler(ProgressMessage, message => sent = message.ReadMessage<Progress>());
                hostLevel = PlayerLevelAfterGiving(host, 20);
            }
            Assert.True(hostLevel > 99);
            Assert.Equal(NetworkInstanceId.Invalid, sent.Master);

            using var client = new ArtifactBRun(ArtifactRegistry.Extremity);
            NetworkServer.active = false;
            network = client.Make("Network").AddComponent<NetworkManagerSystem>();
            network.OnStartClient(new NetworkClient());
            var team = client.Make("TeamManager").AddComponent<TeamManager>();
            Assert.Equal(1u, team.GetTeamLevel(TeamIndex.Player));

            toClient.Send(ProgressMessage, sent);
            Assert.Equal(hostLevel, team.GetTeamLevel(TeamIndex.Player));

            // A malformed value (negative exponent) is read as zero experience.
            toClient.Send(ProgressMessage, new Progress { Master = sent.Master, Exponent = -1, Mantissa = sent.Mantissa });
            Assert.Equal(1u, team.GetTeamLevel(TeamIndex.Player));
        }
        finally
        {
            if (network) network.OnStopClient();
            NetworkClient.handlers.Remove(ProgressMessage);
            NetworkServer.connections.Remove(toClient);
        }
    }

    [Fact]
    public void AtrophyAndExtremityDoNothingWhenOffOrWithTheArtifactsModuleOff()
    {
        foreach (bool enabledButModuleOff in new[] { false, true })
        {
            using var run = enabledButModuleOff
                ? new ArtifactBRun(ArtifactRegistry.Atrophy, ArtifactRegistry.Extremity)
                : new ArtifactBRun();
            using var module = enabledButModuleOff ? ArtifactBRun.ArtifactsModuleOff() : null;
            CharacterBody player = PlayerWithLostHealth(run, 100f);
            Assert.Equal(1f, player.healthComponent.GetHealthBarValues().healthFraction, 3);
            Assert.Equal(99u, PlayerLevelAfterGiving(run, 20));
        }
    }
}
