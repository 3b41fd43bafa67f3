/*
 * Checks that the PantheonChallenge enum and PantheonModule.Pantheons line up: one definition per
 * enum value, in enum order. Each definition's white item share and title token are derived from
 * the challenge. Rain's trial archive starts after every earlier Pantheon's encounters, and an
 * undefined value falls back to Rain.
 */
using System;
using System.Linq;
using HurricaneDifficulty.Pantheon;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class LobbyPantheonTypesTests
{
    [Fact]
    public void PantheonChallengesKeepTheirOrderAndWhiteItemShares()
    {
        PluginHost.Load();
        var challenges = (PantheonChallenge[])Enum.GetValues(typeof(PantheonChallenge));
        Assert.Equal(PantheonModule.Pantheons.Length, challenges.Length);
        foreach (var challenge in challenges)
        {
            PantheonDefinition pantheon = PantheonModule.GetPantheon(challenge);
            Assert.Equal(challenge, pantheon.Challenge);
            // Shares are the enum value plus one: value 0 gets 1 share, value 2 gets 3.
            Assert.Equal((int)challenge + 1, pantheon.WhiteItemShares);
            Assert.Equal("RESONATORS_PANTHEON_" + challenge.ToString().ToUpperInvariant() + "_TITLE", pantheon.TitleToken);
        }
        // Rain replays every earlier Pantheon's encounters before its own; an out-of-range value is Rain.
        PantheonDefinition rain = PantheonModule.GetPantheon(PantheonChallenge.Rain);
        // Enum.GetValues returns members sorted by value, so Take(5) is the five challenges before
        // Rain, and their encounter counts add up to Rain's start index.
        Assert.Equal(challenges.Take(5).Sum(c => PantheonModule.GetPantheon(c).Encounters.Length), rain.TrialArchiveStartIndex);
        Assert.Same(rain, PantheonModule.GetPantheon((PantheonChallenge)99));
    }
}
