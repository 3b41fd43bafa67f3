// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using EntityStates.MeridianEvent;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.ExpansionManagement;
using RoR2.UI.LogBook;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2.UI.LogBook
{
    public static class LogBookController
    {
        public delegate bool orig_CanSelectAchievementEntry(AchievementDef achievement, Dictionary<ExpansionDef, bool> expansions);
        public delegate bool hook_CanSelectAchievementEntry(orig_CanSelectAchievementEntry orig, AchievementDef achievement, Dictionary<ExpansionDef, bool> expansions);
        public static readonly StandIn.HookList<orig_CanSelectAchievementEntry> CanSelectAchievementEntry_Hooks = new StandIn.HookList<orig_CanSelectAchievementEntry>();
        public static event hook_CanSelectAchievementEntry CanSelectAchievementEntry { add => CanSelectAchievementEntry_Hooks.Add(value); remove => CanSelectAchievementEntry_Hooks.Remove(value); }
    }
}
