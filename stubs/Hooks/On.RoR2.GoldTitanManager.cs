// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.TitanMonster;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace On.RoR2
{
    public static class GoldTitanManager
    {
        public delegate void orig_CalcTitanPowerAndBestTeam(out int totalItemCount, out TeamIndex teamIndex);
        public delegate void hook_CalcTitanPowerAndBestTeam(orig_CalcTitanPowerAndBestTeam orig, out int totalItemCount, out TeamIndex teamIndex);
        public static readonly StandIn.HookList<orig_CalcTitanPowerAndBestTeam> CalcTitanPowerAndBestTeam_Hooks = new StandIn.HookList<orig_CalcTitanPowerAndBestTeam>();
        public static event hook_CalcTitanPowerAndBestTeam CalcTitanPowerAndBestTeam { add => CalcTitanPowerAndBestTeam_Hooks.Add(value); remove => CalcTitanPowerAndBestTeam_Hooks.Remove(value); }
    }
}
