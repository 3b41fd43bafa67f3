// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using EntityStates;
using Mono.Cecil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
        public delegate void orig_InitializeProjectile(global::RoR2.Projectile.ProjectileController projectile, FireProjectileInfo info);
        public delegate void hook_InitializeProjectile(orig_InitializeProjectile orig, global::RoR2.Projectile.ProjectileController projectile, FireProjectileInfo info);
        public static readonly StandIn.HookList<orig_InitializeProjectile> InitializeProjectile_Hooks = new StandIn.HookList<orig_InitializeProjectile>();
        public static event hook_InitializeProjectile InitializeProjectile { add => InitializeProjectile_Hooks.Add(value); remove => InitializeProjectile_Hooks.Remove(value); }
        public delegate void orig_FireProjectileServer(global::RoR2.Projectile.ProjectileManager manager, global::RoR2.Projectile.FireProjectileInfo info, global::UnityEngine.Networking.NetworkConnection connection, ushort prediction, double fastForward);
        public delegate void hook_FireProjectileServer(orig_FireProjectileServer orig, global::RoR2.Projectile.ProjectileManager manager, global::RoR2.Projectile.FireProjectileInfo info, global::UnityEngine.Networking.NetworkConnection connection, ushort prediction, double fastForward);
        public static readonly StandIn.HookList<orig_FireProjectileServer> FireProjectileServer_Hooks = new StandIn.HookList<orig_FireProjectileServer>();
        public static event hook_FireProjectileServer FireProjectileServer { add => FireProjectileServer_Hooks.Add(value); remove => FireProjectileServer_Hooks.Remove(value); }
    }
}
