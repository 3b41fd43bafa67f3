// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class TeamManager
    {
        public delegate void orig_GiveTeamMoney_TeamIndex_uint(global::RoR2.TeamManager self, TeamIndex team, uint amount);
        public delegate void hook_GiveTeamMoney_TeamIndex_uint(orig_GiveTeamMoney_TeamIndex_uint orig, global::RoR2.TeamManager self, TeamIndex team, uint amount);
        public static readonly StandIn.HookList<orig_GiveTeamMoney_TeamIndex_uint> GiveTeamMoney_TeamIndex_uint_Hooks = new StandIn.HookList<orig_GiveTeamMoney_TeamIndex_uint>();
        public static event hook_GiveTeamMoney_TeamIndex_uint GiveTeamMoney_TeamIndex_uint { add => GiveTeamMoney_TeamIndex_uint_Hooks.Add(value); remove => GiveTeamMoney_TeamIndex_uint_Hooks.Remove(value); }
        public delegate void orig_GiveTeamExperience(global::RoR2.TeamManager self, TeamIndex team, ulong amount);
        public delegate void hook_GiveTeamExperience(orig_GiveTeamExperience orig, global::RoR2.TeamManager self, TeamIndex team, ulong amount);
        public static readonly StandIn.HookList<orig_GiveTeamExperience> GiveTeamExperience_Hooks = new StandIn.HookList<orig_GiveTeamExperience>();
        public static event hook_GiveTeamExperience GiveTeamExperience { add => GiveTeamExperience_Hooks.Add(value); remove => GiveTeamExperience_Hooks.Remove(value); }
        public delegate uint orig_GetTeamLevel(global::RoR2.TeamManager self, TeamIndex team);
        public delegate uint hook_GetTeamLevel(orig_GetTeamLevel orig, global::RoR2.TeamManager self, TeamIndex team);
        public static readonly StandIn.HookList<orig_GetTeamLevel> GetTeamLevel_Hooks = new StandIn.HookList<orig_GetTeamLevel>();
        public static event hook_GetTeamLevel GetTeamLevel { add => GetTeamLevel_Hooks.Add(value); remove => GetTeamLevel_Hooks.Remove(value); }
        public delegate void orig_SetTeamExperience(global::RoR2.TeamManager manager, TeamIndex team, ulong amount);
        public delegate void hook_SetTeamExperience(orig_SetTeamExperience orig, global::RoR2.TeamManager manager, TeamIndex team, ulong amount);
        public static readonly StandIn.HookList<orig_SetTeamExperience> SetTeamExperience_Hooks = new StandIn.HookList<orig_SetTeamExperience>();
        public static event hook_SetTeamExperience SetTeamExperience { add => SetTeamExperience_Hooks.Add(value); remove => SetTeamExperience_Hooks.Remove(value); }
        public delegate void orig_SetTeamLevel(global::RoR2.TeamManager manager, TeamIndex team, uint level);
        public delegate void hook_SetTeamLevel(orig_SetTeamLevel orig, global::RoR2.TeamManager manager, TeamIndex team, uint level);
        public static readonly StandIn.HookList<orig_SetTeamLevel> SetTeamLevel_Hooks = new StandIn.HookList<orig_SetTeamLevel>();
        public static event hook_SetTeamLevel SetTeamLevel { add => SetTeamLevel_Hooks.Add(value); remove => SetTeamLevel_Hooks.Remove(value); }
    }
}
