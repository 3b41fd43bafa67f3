/*
 * Loads the plugin and checks that its Awake ran to the end: the load line is logged and no Unity
 * exception is. It also checks that each of the seven difficulty indices is distinct and has a def
 * in DifficultyCatalog. Finally, every registered artifact must be the same object ArtifactCatalog
 * returns for its cached name.
 */
using System.Linq;
using RoR2;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class StartTests
{
    [Fact]
    public void AwakeRunsToItsEndAndRegistersTheDifficultiesAndArtifacts()
    {
        PluginHost.Load();
        Assert.Contains($"{Plugin.PluginName} {Plugin.PluginVersion} loaded as one modular plugin.", PluginHost.Log);
        Assert.DoesNotContain("[Unity Exception]", PluginHost.Log);
        DifficultyIndex[] indices =
        {
            Plugin.CycloneDifficultyIndex, Plugin.HurricaneDifficultyIndex, Plugin.TempestDifficultyIndex,
            Plugin.CataclysmDifficultyIndex, Plugin.SolarStormDifficultyIndex, Plugin.RuinDustwindDifficultyIndex,
            Plugin.ButianDifficultyIndex,
        };
        Assert.Equal(indices.Length, indices.Distinct().Count());
        Assert.All(indices, index => Assert.NotNull(DifficultyCatalog.GetDifficultyDef(index)));
        Assert.All(ArtifactRegistry.All, artifact => Assert.Same(artifact, ArtifactCatalog.FindArtifactDef(artifact.cachedName)));
    }
}
