// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.Stats;
using RoR2.UI;
using RoR2.UI.LogBook;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace On.RoR2
{
    public static class NetworkUser
    {
        public delegate void orig_CmdReportAchievement(global::RoR2.NetworkUser self, string achievementNameToken);
        public delegate void hook_CmdReportAchievement(orig_CmdReportAchievement orig, global::RoR2.NetworkUser self, string achievementNameToken);
        public static readonly StandIn.HookList<orig_CmdReportAchievement> CmdReportAchievement_Hooks = new StandIn.HookList<orig_CmdReportAchievement>();
        public static event hook_CmdReportAchievement CmdReportAchievement { add => CmdReportAchievement_Hooks.Add(value); remove => CmdReportAchievement_Hooks.Remove(value); }
    }
}
