// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace On.RoR2.UI.MainMenu
{
    public static class BaseMainMenuScreen
    {
        public delegate void orig_OnEnter(global::RoR2.UI.MainMenu.BaseMainMenuScreen self, global::RoR2.UI.MainMenu.MainMenuController mainMenuController);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::RoR2.UI.MainMenu.BaseMainMenuScreen self, global::RoR2.UI.MainMenu.MainMenuController mainMenuController);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
