using System.IO;
using System.Linq;
using HurricaneDifficulty.Pantheon;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class PantheonRecordTests
{
    private const string Section = "Pantheon Completion Records";

    /// <summary>Sets every record under the key back to not completed.</summary>
    internal static void Forget(string key)
    {
        foreach (string suffix in new[] { "", ".Suppression.Armament", ".Suppression.Might", ".Suppression.Vitality", ".Suppression.Recovery", ".Suppression.Full" })
            PantheonModule.Owner.Config.Bind(Section, key + suffix, false).Value = false;
    }

    [Fact]
    public void CompletionIsSavedPerProfileSurvivorPantheonVariantAndSuppression()
    {
        using var host = new PantheonHost();
        var bandit = ScriptableObject.CreateInstance<SurvivorDef>();
        bandit.cachedName = "Test Bandit";
        var commando = ScriptableObject.CreateInstance<SurvivorDef>();
        commando.cachedName = "TestCommando";
        UserProfile profile = host.SignIn(bandit, 0x4D2);
        var otherProfile = new UserProfile { saveID = 0x4D3 };
        string prefix = "00000000000004D2.Test_Bandit.PantheonOfStorms";
        try
        {
            PantheonCompletionRecords.MarkCurrentSurvivorCompleted(PantheonChallenge.Storm, PantheonGameVariant.Elite,
                SoulSuppression.Armament | SoulSuppression.Might);
            Assert.True(PantheonCompletionRecords.IsCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            Assert.False(PantheonCompletionRecords.IsCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Attunement));
            Assert.False(PantheonCompletionRecords.IsCompleted(profile, bandit, PantheonChallenge.Gold, PantheonGameVariant.Elite));
            Assert.False(PantheonCompletionRecords.IsCompleted(profile, commando, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            Assert.False(PantheonCompletionRecords.IsCompleted(otherProfile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            Assert.Equal(SoulSuppression.Armament | SoulSuppression.Might,
                PantheonCompletionRecords.GetCompletedSuppressions(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            Assert.False(PantheonCompletionRecords.IsFullSuppressionCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));

            // Two runs that together cover every suppression do not earn the full record; one run with all does.
            PantheonCompletionRecords.MarkCurrentSurvivorCompleted(PantheonChallenge.Storm, PantheonGameVariant.Elite,
                SoulSuppression.Vitality | SoulSuppression.Recovery);
            Assert.False(PantheonCompletionRecords.IsFullSuppressionCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            PantheonCompletionRecords.MarkCurrentSurvivorCompleted(PantheonChallenge.Storm, PantheonGameVariant.Elite, SoulSuppression.All);
            Assert.True(PantheonCompletionRecords.IsFullSuppressionCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));

            string saved = File.ReadAllText(PantheonModule.Owner.Config.ConfigFilePath);
            Assert.Contains(prefix + ".Elite = true", saved);
            Assert.Contains(prefix + ".Elite.Suppression.Might = true", saved);
            Assert.Contains(prefix + ".Elite.Suppression.Full = true", saved);
        }
        finally
        {
            Forget(prefix + ".Elite");
            Object.Destroy(bandit);
            Object.Destroy(commando);
        }
    }
}
