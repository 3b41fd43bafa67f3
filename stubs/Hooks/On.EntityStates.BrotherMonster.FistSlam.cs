// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.BrotherMonster
{
    public static class FistSlam
    {
        public delegate void orig_OnExit(global::EntityStates.BrotherMonster.FistSlam self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.BrotherMonster.FistSlam self);
        public static readonly StandIn.HookList<orig_OnExit> OnExit_Hooks = new StandIn.HookList<orig_OnExit>();
        public static event hook_OnExit OnExit { add => OnExit_Hooks.Add(value); remove => OnExit_Hooks.Remove(value); }
    }
}
