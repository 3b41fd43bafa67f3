// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class ExperienceManager
    {
        public delegate void orig_AwardExperience(global::RoR2.ExperienceManager self, Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public delegate void hook_AwardExperience(orig_AwardExperience orig, global::RoR2.ExperienceManager self, Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public static readonly StandIn.HookList<orig_AwardExperience> AwardExperience_Hooks = new StandIn.HookList<orig_AwardExperience>();
        public static event hook_AwardExperience AwardExperience { add => AwardExperience_Hooks.Add(value); remove => AwardExperience_Hooks.Remove(value); }
        public delegate void orig_AddPendingAward(global::RoR2.ExperienceManager self, float time, TeamIndex team, ulong amount);
        public delegate void hook_AddPendingAward(orig_AddPendingAward orig, global::RoR2.ExperienceManager self, float time, TeamIndex team, ulong amount);
        public static readonly StandIn.HookList<orig_AddPendingAward> AddPendingAward_Hooks = new StandIn.HookList<orig_AddPendingAward>();
        public static event hook_AddPendingAward AddPendingAward { add => AddPendingAward_Hooks.Add(value); remove => AddPendingAward_Hooks.Remove(value); }
    }
}
