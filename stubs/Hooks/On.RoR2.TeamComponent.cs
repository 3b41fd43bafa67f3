// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Object = UnityEngine.Object;
using RoR2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
namespace On.RoR2
{
    public static class TeamComponent
    {
        public delegate ReadOnlyCollection<global::RoR2.TeamComponent> orig_GetTeamMembers(TeamIndex teamIndex);
        public delegate ReadOnlyCollection<global::RoR2.TeamComponent> hook_GetTeamMembers(orig_GetTeamMembers orig, TeamIndex teamIndex);
        public static readonly StandIn.HookList<orig_GetTeamMembers> GetTeamMembers_Hooks = new StandIn.HookList<orig_GetTeamMembers>();
        public static event hook_GetTeamMembers GetTeamMembers { add => GetTeamMembers_Hooks.Add(value); remove => GetTeamMembers_Hooks.Remove(value); }
        public delegate void orig_OnChangeTeam(global::RoR2.TeamComponent self, TeamIndex newTeamIndex);
        public delegate void hook_OnChangeTeam(orig_OnChangeTeam orig, global::RoR2.TeamComponent self, TeamIndex newTeamIndex);
        public static readonly StandIn.HookList<orig_OnChangeTeam> OnChangeTeam_Hooks = new StandIn.HookList<orig_OnChangeTeam>();
        public static event hook_OnChangeTeam OnChangeTeam { add => OnChangeTeam_Hooks.Add(value); remove => OnChangeTeam_Hooks.Remove(value); }
    }
}
