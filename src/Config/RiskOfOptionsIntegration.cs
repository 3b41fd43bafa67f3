/*
 * Adds every module switch from ResonatorModules.Entries to the add-on's options page, with a
 * checkbox for each bool entry and a text field for each string entry. It keeps the created
 * options so that Uninstall can remove exactly those.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiskOfOptions;
using RiskOfOptions.Options;

namespace HurricaneDifficulty.Config
{
    /// <summary>
    /// Puts the module switches on the add-on's options page.
    /// </summary>
    internal static class RiskOfOptionsIntegration
    {
        /// <summary>
        /// Holds the options added by Install. Uninstall empties it again, which allows a later
        /// Install.
        /// </summary>
        private static readonly List<BaseOption> options = new List<BaseOption>();

        internal static void Install(ManualLogSource logger)
        {
            // A second Install call does nothing while options from the first call are still
            // registered.
            if (options.Count > 0) return;
            foreach (ConfigEntryBase entry in ResonatorModules.Entries)
            {
                // Any entry that is not a bool is cast to a string entry. An entry of another type
                // would throw an InvalidCastException here.
                BaseOption option = entry is ConfigEntry<bool> toggle
                    ? new CheckBoxOption(toggle)
                    : new StringInputFieldOption((ConfigEntry<string>)entry);
                ModSettingsManager.AddOption(option);
                options.Add(option);
            }
            ModSettingsManager.SetModDescription("Module switches of Resonators of the Soul. The host's switches apply to the whole lobby.");
            logger.LogInfo($"Options page: {options.Count} module settings added.");
        }

        internal static void Uninstall()
        {
            foreach (BaseOption option in options) ModSettingsManager.RemoveOption(option);
            options.Clear();
        }
    }
}
