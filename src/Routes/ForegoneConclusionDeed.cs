namespace HurricaneDifficulty.Routes
{
    /// <summary>
    /// One bit each within ForegoneConclusionProgress.AllDeeds.
    /// </summary>
    internal enum ForegoneConclusionDeed : byte
    {
        Vagrant = 1,
        OverloadingWorm = 2,
        AlloyWorshipUnit = 4,
        VoidSeed = 8,
        VoidFields = 16,
        BazaarDream = 32,
    }
}
