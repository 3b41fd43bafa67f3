// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_SetBody(global::RoR2.PlayerCharacterMasterController self, GameObject newBody);
        public delegate void hook_SetBody(orig_SetBody orig, global::RoR2.PlayerCharacterMasterController self, GameObject newBody);
        public static readonly StandIn.HookList<orig_SetBody> SetBody_Hooks = new StandIn.HookList<orig_SetBody>();
        public static event hook_SetBody SetBody { add => SetBody_Hooks.Add(value); remove => SetBody_Hooks.Remove(value); }
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
        public delegate void orig_PollButtonInput(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_PollButtonInput(orig_PollButtonInput orig, global::RoR2.PlayerCharacterMasterController self);
        public static readonly StandIn.HookList<orig_PollButtonInput> PollButtonInput_Hooks = new StandIn.HookList<orig_PollButtonInput>();
        public static event hook_PollButtonInput PollButtonInput { add => PollButtonInput_Hooks.Add(value); remove => PollButtonInput_Hooks.Remove(value); }
    }
}
