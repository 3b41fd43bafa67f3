namespace PvPMode.Loadouts {
    /// <summary>
    /// Saved in the local presets and sent in the loadout messages by number.
    /// </summary>
    internal enum StartingLoadoutCategory : byte {
        White,
        Green,
        Yellow,
        Orange,
        Red,
        Blue,
        VoidWhite,
        VoidGreen,
        VoidRed,
        Count,
    }
}
