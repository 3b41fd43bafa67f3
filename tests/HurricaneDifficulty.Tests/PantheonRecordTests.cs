/*
 * Checks that Pantheon completion is saved under separate config keys for each profile save ID,
 * survivor, Pantheon, variant and suppression. A Storm Elite run with Armament and Might is played
 * through five arena bosses and then Prime Meridian's event. The record appears only when the run
 * completes, and neighbouring keys stay false. The full-suppression record needs a single run with
 * every suppression. Forget resets the keys afterwards so that other tests, such as the menu test,
 * do not see them.
 */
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
        // The keys cleared are the base key plus one suffix for each suppression and the full
        // record.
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
        // The key starts with save ID 0x4D2 as 16 hex digits, then "Test Bandit" with its space
        // turned into an underscore.
        string prefix = "00000000000004D2.Test_Bandit.PantheonOfStorms";
        try
        {
            // A Storm run taken to its end: five arena bosses fall, then Prime Meridian's own event completes.
            PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Storm, PantheonGameVariant.Elite,
                SoulSuppression.Armament | SoulSuppression.Might, false, 0);
            PantheonRunController controller = host.StartRun(PantheonModule.GameModePrefabName);
            foreach (PantheonEncounterDefinition encounter in controller.Encounters.Take(5))
            {
                host.EnterStage(encounter.Scene);
                host.ReadyAndSpawnTheBoss(encounter).GetBody().healthComponent.Suicide();
                PantheonHost.Settle(controller);
                // None of the five arena kills completes the record on its own.
                Assert.False(PantheonCompletionRecords.IsCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            }
            var meridian = new GameObject("MeridianEvent").AddComponent<MeridianEventTriggerInteraction>();
            // All four teleport locations share one object; the event only needs them to be set.
            meridian.playerTPLoc1 = meridian.playerTPLoc2 = meridian.playerTPLoc3 = meridian.playerTPLoc4 = new GameObject("Teleport");
            host.EnterStage(controller.Encounters[5].Scene);
            PantheonLoadoutManager.RequestReady(true);
            PantheonHost.Settle(controller);
            // Readying up on Prime Meridian triggers its event instead of spawning an arena boss.
            Assert.True(meridian.isTriggered);
            meridian.meridianEventState = MeridianEventState.FinalPhaseCompleted;
            // The FinalPhaseCompleted state reaches the controller on its next FixedUpdate, and
            // only then does the run complete.
            PantheonHost.Send(controller, "FixedUpdate");
            PantheonHost.Settle(controller);
            Assert.Equal(PantheonPhase.Complete, controller.Phase);
            Assert.True(PantheonCompletionRecords.IsCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            Assert.False(PantheonCompletionRecords.IsCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Attunement));
            Assert.False(PantheonCompletionRecords.IsCompleted(profile, bandit, PantheonChallenge.Gold, PantheonGameVariant.Elite));
            Assert.False(PantheonCompletionRecords.IsCompleted(profile, commando, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            // A different survivor, variant, Pantheon or profile each reads as not completed.
            Assert.False(PantheonCompletionRecords.IsCompleted(otherProfile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            // The run's two suppressions are saved as separate flags and read back as their union.
            Assert.Equal(SoulSuppression.Armament | SoulSuppression.Might,
                PantheonCompletionRecords.GetCompletedSuppressions(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            Assert.False(PantheonCompletionRecords.IsFullSuppressionCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));

            // Two runs that together cover every suppression do not earn the full record; one run with all does.
            PantheonCompletionRecords.MarkCurrentSurvivorCompleted(PantheonChallenge.Storm, PantheonGameVariant.Elite,
                SoulSuppression.Vitality | SoulSuppression.Recovery);
            // Vitality and Recovery added in a later run cover every suppression in total, yet the
            // full record stays false.
            Assert.False(PantheonCompletionRecords.IsFullSuppressionCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));
            PantheonCompletionRecords.MarkCurrentSurvivorCompleted(PantheonChallenge.Storm, PantheonGameVariant.Elite, SoulSuppression.All);
            // A single completion with SoulSuppression.All sets the full record.
            Assert.True(PantheonCompletionRecords.IsFullSuppressionCompleted(profile, bandit, PantheonChallenge.Storm, PantheonGameVariant.Elite));

            string saved = File.ReadAllText(PantheonModule.Owner.Config.ConfigFilePath);
            // The file on disk holds the base key, the per-suppression key and the Full key, each
            // set to true.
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
