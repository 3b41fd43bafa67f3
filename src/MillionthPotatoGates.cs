/*
 * Installs two IL hooks for the potato item. One adds its pearl-equivalent bonus everywhere
 * RecalculateStats uses the ShinyPearl count. The other reroutes the native Eclipse 8 curse gate
 * in TakeDamageProcess to a layer count and multiplies the resulting curse stacks by it.
 * PearlSites and EclipseHook record what was patched, for the audit log.
 */
using System;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using R2API;
using UnityEngine;

namespace HurricaneDifficulty {
    internal static class MillionthPotatoEclipseGate {
        /// <summary>
        /// Expects the cursor at the start of the ten-instruction gate match. Offsets 5 and 9 are
        /// its two conditional branches, and both must jump to the same target. That shared target
        /// is the exit of the guarded block.
        /// </summary>
        internal static ILLabel GetExit(ILCursor cursor) {
            Mono.Collections.Generic.Collection<Instruction> instructions = cursor.Context.Body.Instructions;
            Instruction firstBranch = instructions[cursor.Index + 5], secondBranch = instructions[cursor.Index + 9];
            if (firstBranch.OpCode.FlowControl != FlowControl.Cond_Branch || secondBranch.OpCode.FlowControl != FlowControl.Cond_Branch ||
                firstBranch.Operand is not ILLabel target || secondBranch.Operand is not ILLabel secondTarget || target.Target == null || target.Target != secondTarget.Target)
                throw new InvalidOperationException("Potato: mismatched native Eclipse branches.");
            return target;
        }
    }

    internal static class MillionthPotatoHooks {
        internal static int PearlSites;
        internal static bool EclipseHook;

        internal static void Install() {
            IL.RoR2.CharacterBody.RecalculateStats += PearlStats;
            IL.RoR2.HealthComponent.TakeDamageProcess += EclipseDamage;
        }

        internal static void Uninstall() {
            IL.RoR2.CharacterBody.RecalculateStats -= PearlStats;
            IL.RoR2.HealthComponent.TakeDamageProcess -= EclipseDamage;
        }

        private static void PearlStats(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After,
                    i => i.MatchLdsfld(typeof(RoR2Content.Items), "ShinyPearl"),
                    i => i.MatchCallOrCallvirt<Inventory>("GetItemCountEffective"),
                    i => i.MatchStloc(out _)))
                throw new InvalidOperationException("Potato: missing native ShinyPearl count.");
            // Reads back the local the pearl count was stored in.
            cursor.Prev.MatchStloc(out int pearl);
            PearlSites = 0;
            // Visits every later load of that local. An optional add after the load is stepped
            // over. A float conversion must then follow, and the bonus is added right after it, to
            // the converted value.
            while (cursor.TryGotoNext(MoveType.After, i => i.MatchLdloc(pearl))) {
                if (cursor.Next.OpCode == OpCodes.Add)
                    cursor.Index++;
                if (cursor.Next.OpCode != OpCodes.Conv_R4)
                    throw new InvalidOperationException("Potato: unexpected native pearl stat use.");
                cursor.Index++;
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<float, CharacterBody, float>>((native, body) => native + MillionthPotatoModule.PearlEquivalent(body));
                PearlSites++;
            }
            // Exactly seven patched sites are required, and any other count fails the hook.
            if (PearlSites != 7)
                throw new InvalidOperationException(string.Format("Potato: expected seven native pearl stats, got {0}.", PearlSites));
        }

        private static void EclipseDamage(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.Before,
                    i => i.MatchLdarg(0),
                    i => i.MatchLdfld<HealthComponent>("body"),
                    i => i.MatchCallOrCallvirt<CharacterBody>("get_teamComponent"),
                    i => i.MatchCallOrCallvirt<TeamComponent>("get_teamIndex"),
                    i => i.MatchLdcI4(1),
                    i => i.OpCode.FlowControl == FlowControl.Cond_Branch,
                    i => i.MatchCallOrCallvirt<Run>("get_instance"),
                    i => i.MatchCallOrCallvirt<Run>("get_selectedDifficulty"),
                    i => i.MatchLdcI4(10),
                    i => i.OpCode.FlowControl == FlowControl.Cond_Branch))
                throw new InvalidOperationException("Potato: missing native Eclipse 8 gate.");
            ILLabel exit = MillionthPotatoEclipseGate.GetExit(cursor);
            // Keeps the leading ldarg.0, so the HealthComponent is on the stack for the delegate.
            // The remaining nine instructions of the team and difficulty checks are then removed.
            cursor.Index++;
            cursor.RemoveRange(9);
            // The block now runs whenever Layers is above zero. That covers the native
            // player-on-Eclipse-8 case and any body holding the potato, whatever its team or
            // difficulty.
            cursor.EmitDelegate<Func<HealthComponent, bool>>(health => Layers(health.body) > 0);
            cursor.Emit(OpCodes.Brfalse, exit);
            // FloorToInt is the rounding of the curse stack count.
            if (!cursor.TryGotoNext(MoveType.After, i => i.MatchCallOrCallvirt<Mathf>("FloorToInt")))
                throw new InvalidOperationException("Potato: missing native permanent-damage rounding.");
            cursor.Emit(OpCodes.Ldarg_0);
            // Multiplies the rounded stacks by the layer count. A player on Eclipse 8 holding two
            // potatoes has 3 layers, so 3 native stacks become 9.
            cursor.EmitDelegate<Func<int, HealthComponent, int>>((nativeStacks, health) => MillionthPotatoRules.CurseStacks(nativeStacks, Layers(health.body)));
            EclipseHook = true;
        }

        private static int Layers(CharacterBody body) {
            if (!body)
                return 0;
            // Reproduces the removed native condition, so that case still counts as one layer.
            bool nativeEclipse = body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player &&
                                 Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse8;
            return MillionthPotatoRules.EclipseLayers(MillionthPotatoModule.Count(body.inventory), nativeEclipse);
        }
    }
}
