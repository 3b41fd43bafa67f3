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
namespace On.RoR2.Projectile
{
    public static class ProjectileImpactExplosion
    {
        public delegate void orig_OnProjectileImpact(global::RoR2.Projectile.ProjectileImpactExplosion self, ProjectileImpactInfo impactInfo);
        public delegate void hook_OnProjectileImpact(orig_OnProjectileImpact orig, global::RoR2.Projectile.ProjectileImpactExplosion self, ProjectileImpactInfo impactInfo);
        public static readonly StandIn.HookList<orig_OnProjectileImpact> OnProjectileImpact_Hooks = new StandIn.HookList<orig_OnProjectileImpact>();
        public static event hook_OnProjectileImpact OnProjectileImpact { add => OnProjectileImpact_Hooks.Add(value); remove => OnProjectileImpact_Hooks.Remove(value); }
    }
}
