/*
 * While Nadir is enabled, attacks made by items get a proc coefficient of zero. IL hooks on the
 * hit and damage paths, and on every method with a body in the listed source types and their
 * nested types, zero each new BlastAttack, BulletAttack or OverlapAttack and each float
 * procCoefficient store. On hooks do the same for projectiles, orbs and delayed blasts judged
 * item-made. Projectiles are matched by prefab name against a set that grows at runtime from
 * projectilePrefab stores in hooked methods. Every rewrite checks the artifact when it runs, so
 * the hooks stay attached while it is off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;

namespace HurricaneDifficulty {
    internal static class NadirArtifactModule {
        static readonly List<ILHook> Hooks = new List<ILHook>();
        /// <summary>
        /// Prefab names without the "(Clone)" suffix; RegisterProjectileSources adds names while
        /// the game runs, and none are removed.
        /// </summary>
        static readonly HashSet<string> ItemProjectiles = new HashSet<string>(System.StringComparer.Ordinal) {
            "DaggerProjectile", "StickyBomb", "FireTornado", "ElementalRingVoidBlackHole", "FireMeatBall", "StunAndPierceBoomerang", "LightningStake",
            "ShurikenProjectile", "LunarSunProjectile", "FireworkProjectile", "LaserTurbineBomb", "DynamiteProjectile", "WyrmProjectile", "EchoHunterProjectile",
            "MissileVoidProjectile", "BeamSphere", "Sawmerang", "DeathProjectile", "MolotovClusterProjectile", "MolotovSingleProjectile", "MolotovProjectileDotZone",
            "VendingMachineProjectile"
        };
        /// <summary>
        /// Full type names looked up in the game assembly; Install throws InvalidOperationException
        /// for any name it cannot find.
        /// </summary>
        static readonly string[] ItemSources = {
            "RoR2.EquipmentSlot", "RoR2.MeteorStormController", "RoR2.OrbitalLaserController", "RoR2.FireballVehicle", "EntityStates.GoldGat.GoldGatFire",
            "RoR2.Items.DroneDynamiteBehaviour", "RoR2.Items.WyrmOnHitBehavior", "RoR2.Items.SummonedEchoBodyBehavior", "RoR2.FireAuraController", "RoR2.IcicleAuraController",
            "RoR2.GhostGunController", "RoR2.MeteorAttackOnHighDamageBodyBehavior", "RoR2.DroneWeaponsBoostBehavior", "RoR2.NanoBugDebuffController",
            "RoR2.Items.JumpDamageStrikeBodyBehavior", "RoR2.Items.SprintWispBodyBehavior", "RoR2.Items.ShockNearbyBodyBehavior", "EntityStates.LaserTurbine.FireMainBeamState",
            "EntityStates.Headstompers.HeadstompersFall", "EntityStates.VagrantNovaItem.DetonateState", "EntityStates.DroneWeaponsChainGun.FireChainGun"
        };
        static ManualLogSource log;
        /// <summary>
        /// Counts procCoefficient stores rewritten across all IL hooks; Audit treats zero as a
        /// failed patch, and Uninstall does not reset it.
        /// </summary>
        static int coefficientWrites;

        static bool Active => ArtifactRegistry.IsEnabled(ArtifactRegistry.Nadir);

        internal static void Install(ManualLogSource logger) {
            log = logger;
            IL.RoR2.GlobalEventManager.OnCharacterDeath += RegisterProjectileSources;
            IL.RoR2.GlobalEventManager.OnHitEnemy += ZeroGeneratedAttackCoefficients;
            IL.RoR2.HealthComponent.TakeDamageProcess += ZeroGeneratedAttackCoefficients;
            // Every declared method with an IL body is hooked, static and nonpublic ones included;
            // methods with no body are skipped. Each ILHook is kept so Uninstall can dispose it.
            foreach (string sourceName in ItemSources)
                foreach (Type sourceType in SourceTypes(typeof(CharacterBody).Assembly.GetType(sourceName) ?? throw new System.InvalidOperationException("Missing Nadir source " + sourceName)))
                    foreach (MethodInfo method in sourceType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                        if (method.GetMethodBody() != null) Hooks.Add(new ILHook(method, ZeroGeneratedAttackCoefficients));
            On.RoR2.Projectile.ProjectileManager.InitializeProjectile += InitializeProjectile;
            On.RoR2.Projectile.ProjectileController.Start += StartProjectile;
            On.RoR2.Orbs.OrbManager.AddOrb += AddOrb;
            On.RoR2.DelayBlast.Detonate += Detonate;
            RoR2Application.onLoad += Audit;
        }

        internal static void Uninstall() {
            RoR2Application.onLoad -= Audit;
            On.RoR2.DelayBlast.Detonate -= Detonate;
            On.RoR2.Orbs.OrbManager.AddOrb -= AddOrb;
            On.RoR2.Projectile.ProjectileController.Start -= StartProjectile;
            On.RoR2.Projectile.ProjectileManager.InitializeProjectile -= InitializeProjectile;
            IL.RoR2.HealthComponent.TakeDamageProcess -= ZeroGeneratedAttackCoefficients;
            IL.RoR2.GlobalEventManager.OnCharacterDeath -= RegisterProjectileSources;
            IL.RoR2.GlobalEventManager.OnHitEnemy -= ZeroGeneratedAttackCoefficients;
            foreach (ILHook hook in Hooks) hook.Dispose();
            Hooks.Clear();
        }

        static IEnumerable<Type> SourceTypes(Type type) {
            yield return type;
            foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                foreach (Type inner in SourceTypes(nested)) yield return inner;
        }

        static float Coefficient(float value) => Active ? 0f : value;

        static void ZeroGeneratedAttackCoefficients(ILContext il) {
            RegisterProjectileSources(il);

            ILCursor direct = new ILCursor(il);
            // After each constructor call for the three attack types, the new object is on the
            // stack. The delegate sets its procCoefficient by reflection and returns it as object,
            // and the castclass restores the type the following IL expects.
            while (direct.TryGotoNext(MoveType.After, i => i.OpCode == Mono.Cecil.Cil.OpCodes.Newobj && i.Operand is MethodReference methodReference &&
                (methodReference.DeclaringType.FullName == "RoR2.BlastAttack" || methodReference.DeclaringType.FullName == "RoR2.BulletAttack" || methodReference.DeclaringType.FullName == "RoR2.OverlapAttack"))) {
                Mono.Cecil.TypeReference type = ((MethodReference)direct.Prev.Operand).DeclaringType;
                direct.EmitDelegate<System.Func<object, object>>(delegate(object attack) {
                    if (Active) attack.GetType().GetField("procCoefficient").SetValue(attack, 0f);
                    return attack;
                });
                direct.Emit(Mono.Cecil.Cil.OpCodes.Castclass, type);
            }

            ILCursor inherited = new ILCursor(il);
            // Before a float procCoefficient store, the stack holds the target and then the value,
            // so Coefficient replaces the value in place. Stores into DamageInfo keep their value.
            // Stepping Index past the stfld keeps the next search from matching the same store.
            while (inherited.TryGotoNext(MoveType.Before, instruction => instruction.OpCode == Mono.Cecil.Cil.OpCodes.Stfld &&
                instruction.Operand is FieldReference field && field.Name == "procCoefficient" && field.FieldType.FullName == "System.Single" && field.DeclaringType.FullName != "RoR2.DamageInfo")) {
                inherited.EmitDelegate<System.Func<float, float>>(Coefficient);
                inherited.Index++;
                coefficientWrites++;
            }
        }

        static void RegisterProjectileSources(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            while (cursor.TryGotoNext(MoveType.Before, i => i.MatchStfld<FireProjectileInfo>("projectilePrefab"))) {
                // The prefab passes through unchanged; its name is recorded only when the hooked
                // method runs, not when it is patched.
                cursor.EmitDelegate<System.Func<GameObject, GameObject>>(delegate(GameObject prefab) { if (prefab) ItemProjectiles.Add(prefab.name); return prefab; });
                cursor.Index++;
            }
        }

        /// <summary>
        /// Strips "(Clone)" so instance names match prefab names; for example, "StickyBomb(Clone)"
        /// becomes "StickyBomb". Because &amp;&amp; binds tighter than ||, the MissileProjectile
        /// test needs the Item damage colour, while the proc chain tests accept any projectile
        /// carrying those proc types.
        /// </summary>
        static bool IsItemProjectile(ProjectileController projectile) {
            string name = projectile.gameObject.name.Replace("(Clone)", string.Empty);
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            return ItemProjectiles.Contains(name) || name == "MissileProjectile" && damage && damage.damageColorIndex == DamageColorIndex.Item
                || projectile.procChainMask.HasProc(ProcType.Missile) || projectile.procChainMask.HasProc(ProcType.LightningStrikeOnHit)
                || projectile.procChainMask.HasProc(ProcType.BleedOnHitAndExplode) || projectile.procChainMask.HasProc(ProcType.LoaderLightning);
        }

        /// <summary>
        /// Tested twice: before the original using the fire info, and after it using the
        /// initialised controller, so a projectile matching either view ends with a zero
        /// coefficient.
        /// </summary>
        static void InitializeProjectile(On.RoR2.Projectile.ProjectileManager.orig_InitializeProjectile orig, ProjectileController projectile, FireProjectileInfo info) {
            if (Active && (ItemProjectiles.Contains(info.projectilePrefab.name) || info.procChainMask.HasProc(ProcType.Missile) ||
                info.projectilePrefab.name == "MissileProjectile" && info.damageColorIndex == DamageColorIndex.Item)) projectile.procCoefficient = 0f;
            orig(projectile, info);
            if (Active && IsItemProjectile(projectile)) projectile.procCoefficient = 0f;
        }

        static void StartProjectile(On.RoR2.Projectile.ProjectileController.orig_Start orig, ProjectileController self) {
            // Repeats the test when the controller starts, so the coefficient is zero again at
            // that point.
            if (Active && IsItemProjectile(self)) self.procCoefficient = 0f;
            orig(self);
        }

        /// <summary>
        /// Lightning orbs are judged by lightning type, so only the four listed types count and
        /// types such as CaptainDefenseMatrix do not. Other orbs match by full type name, where '+'
        /// marks a nested type.
        /// </summary>
        static bool IsItemOrb(Orb orb) => orb is LightningOrb lightning
            ? lightning.lightningType == LightningOrb.LightningType.Tesla || lightning.lightningType == LightningOrb.LightningType.BFG
                || lightning.lightningType == LightningOrb.LightningType.Ukulele || lightning.lightningType == LightningOrb.LightningType.BrilliantBehemoth
            : orb.GetType().FullName is "RoR2.Orbs.BounceOrb" or "RoR2.Orbs.MissileVoidOrb" or "RoR2.Orbs.VoidLightningOrb" or "RoR2.Orbs.MicroMissileOrb" or "RoR2.Orbs.ChainGunOrb" or "RoR2.Orbs.DevilOrb" or "RoR2.NanoBugDebuffController+NanoBugOrb";

        static void AddOrb(On.RoR2.Orbs.OrbManager.orig_AddOrb orig, OrbManager self, Orb orb) {
            if (Active && IsItemOrb(orb)) {
                // Only a public instance float field named procCoefficient is zeroed; orbs without
                // one pass through unchanged.
                FieldInfo field = orb.GetType().GetField("procCoefficient", BindingFlags.Instance | BindingFlags.Public);
                if (field?.FieldType == typeof(float)) field.SetValue(orb, 0f);
            }
            orig(self, orb);
        }

        static void Detonate(On.RoR2.DelayBlast.orig_Detonate orig, DelayBlast self) {
            if (Active && (self.damageColorIndex == DamageColorIndex.Item || self.damageColorIndex == DamageColorIndex.BossItem)) {
                self.procCoefficient = 0f;
                if (self.blastAttackOverride != null) self.blastAttackOverride.procCoefficient = 0f;
            }
            orig(self);
        }

        static void Audit() {
            // Runs on game load. It checks that the artifact has an index, self-tests IsItemOrb on
            // two item lightning types and one that must be excluded, and requires at least one
            // rewritten store. A failure is only logged.
            bool registered = ArtifactRegistry.Nadir.artifactIndex != ArtifactIndex.None;
            bool orbIsolation = IsItemOrb(new LightningOrb { lightningType = LightningOrb.LightningType.Tesla })
                && !IsItemOrb(new LightningOrb { lightningType = LightningOrb.LightningType.CaptainDefenseMatrix })
                && IsItemOrb(new LightningOrb { lightningType = LightningOrb.LightningType.BrilliantBehemoth });
            log.LogInfo($"Nadir audit: registered={registered}, coefficientWrites={coefficientWrites}, orbIsolation={orbIsolation}.");
            if (!registered || !orbIsolation || coefficientWrites == 0) log.LogError("Nadir validation failed.");
        }
    }
}
