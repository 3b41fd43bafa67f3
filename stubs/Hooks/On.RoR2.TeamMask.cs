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
    public static class TeamMask
    {
        public delegate void orig_AddTeam(ref global::RoR2.TeamMask self, TeamIndex teamIndex);
        public delegate void hook_AddTeam(orig_AddTeam orig, ref global::RoR2.TeamMask self, TeamIndex teamIndex);
        public static readonly StandIn.HookList<orig_AddTeam> AddTeam_Hooks = new StandIn.HookList<orig_AddTeam>();
        public static event hook_AddTeam AddTeam { add => AddTeam_Hooks.Add(value); remove => AddTeam_Hooks.Remove(value); }
    }
}
