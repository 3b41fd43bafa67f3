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
    public static class Util
    {
        public delegate int orig_GetItemCountForTeam(TeamIndex teamIndex, ItemIndex itemIndex, bool requiresAlive, bool requiresConnected);
        public delegate int hook_GetItemCountForTeam(orig_GetItemCountForTeam orig, TeamIndex teamIndex, ItemIndex itemIndex, bool requiresAlive, bool requiresConnected);
        public static readonly StandIn.HookList<orig_GetItemCountForTeam> GetItemCountForTeam_Hooks = new StandIn.HookList<orig_GetItemCountForTeam>();
        public static event hook_GetItemCountForTeam GetItemCountForTeam { add => GetItemCountForTeam_Hooks.Add(value); remove => GetItemCountForTeam_Hooks.Remove(value); }
    }
}
