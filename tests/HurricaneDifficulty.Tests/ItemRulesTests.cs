using HurricaneDifficulty;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ItemRulesTests
{
    [Fact]
    public void OrphanObliteratorCountsOnlyEnemiesWithinFifteenMetres()
    {
        Assert.True(OrphanObliteratorRules.InRange(225f));
        Assert.False(OrphanObliteratorRules.InRange(225.01f));
        Assert.Equal(1.4f, OrphanObliteratorRules.Multiplier(2), 4);
        Assert.Equal(1f, OrphanObliteratorRules.Multiplier(-1));
    }

    [Fact]
    public void RhythmicRemnantCapsAHitAtItsShareOfFullHealth()
    {
        Assert.Equal(40.5f, RhythmicRemnantRules.Cap(1000f, 100f, 3), 3);
        Assert.Equal(30f, RhythmicRemnantRules.Cap(30f, 100f, 1));
        Assert.Equal(500f, RhythmicRemnantRules.Cap(500f, float.PositiveInfinity, 2));
    }
}
