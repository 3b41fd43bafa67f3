/*
 * Patches BaseState.OnEnter so that vacuum and multi-beam states ignore attack speed on a
 * fifth-phase King Unbounded. Right after the body's attack speed is read, a delegate swaps it for
 * 1 before the rest of OnEnter uses it.
 */
using EntityStates;
using EntityStates.VoidRaidCrab;
using EntityStates.VoidRaidCrab.Weapon;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon {
    internal static class KingUnboundedVoidAttackSpeed
    {
        internal static void Install() { IL.EntityStates.BaseState.OnEnter += CacheSkillSpeed; }
        internal static void Uninstall() { IL.EntityStates.BaseState.OnEnter -= CacheSkillSpeed; }

        private static bool IsBorrowedSkill(BaseState state)
        {
            return state is BaseVacuumAttackState || state is BaseMultiBeamState;
        }

        private static void CacheSkillSpeed(ILContext il)
        {
            var cursor = new ILCursor(il);
            // Only the first attack-speed read is patched; if none is found, installation throws
            // instead of running unpatched.
            if (!cursor.TryGotoNext(MoveType.After, instruction =>
                instruction.MatchCallOrCallvirt<CharacterBody>("get_attackSpeed")))
            { throw new System.InvalidOperationException("King Unbounded could not find the BaseState attack-speed snapshot."); }
            // Pushes the state itself as the delegate's second argument, after the speed already
            // on the stack.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<System.Func<float, BaseState, float>>((speed, state) =>
                IsBorrowedSkill(state) && state.outer && KingUnboundedFifthPhase.IsFifthPhase(state.outer.GetComponent<CharacterBody>())
                    ? 1f : speed);
            PantheonModule.Log.LogInfo("King Unbounded P5 void-skill speed hook installed: fixed attackSpeedStat=1 for vacuum and multi-beam states.");
        }
    }
}
