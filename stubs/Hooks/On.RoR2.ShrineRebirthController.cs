// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using R2API;
using RoR2;
using RoR2.UI;
using System.Runtime.CompilerServices;
using UE = UnityEngine;
namespace On.RoR2
{
    public static class ShrineRebirthController
    {
        public delegate string orig_GetDisplayName(global::RoR2.ShrineRebirthController self);
        public delegate string hook_GetDisplayName(orig_GetDisplayName orig, global::RoR2.ShrineRebirthController self);
        public static readonly StandIn.HookList<orig_GetDisplayName> GetDisplayName_Hooks = new StandIn.HookList<orig_GetDisplayName>();
        public static event hook_GetDisplayName GetDisplayName { add => GetDisplayName_Hooks.Add(value); remove => GetDisplayName_Hooks.Remove(value); }
    }
}
