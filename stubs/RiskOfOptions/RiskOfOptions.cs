// Stand-in for RiskOfOptions (the in-game mod settings menu), written from this plugin's calls.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    // Holds what the plugin offers to the settings menu; there is no menu.
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static string ModDescription { get; private set; }

        public static void AddOption(BaseOption option)
        {
            if (option != null && !Options.Contains(option)) Options.Add(option);
        }

        public static bool RemoveOption(BaseOption option) => Options.Remove(option);

        public static void SetModDescription(string description) => ModDescription = description;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public abstract ConfigEntryBase ConfigEntry { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) => Entry = configEntry;
        public ConfigEntry<bool> Entry { get; }
        public override ConfigEntryBase ConfigEntry => Entry;
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry) => Entry = configEntry;
        public ConfigEntry<string> Entry { get; }
        public override ConfigEntryBase ConfigEntry => Entry;
    }
}
