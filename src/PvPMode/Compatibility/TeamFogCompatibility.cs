/*
 * Widens the team loops inside FogBuffController.GetAffectedBodies to cover every team TeamsAPI
 * knows. The method is an iterator, so the IL hook goes on the MoveNext of the state-machine type
 * named by its IteratorStateMachineAttribute. Each load of the constant 6 there is followed by a
 * delegate that drops that value and pushes TeamsAPI.TeamCount instead.
 */
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using R2API;
using RoR2;
using System;
using System.Reflection;

namespace PvPMode.Compatibility
{
    internal static class TeamFogCompatibility
    {
        private static ILHook fogBuffHook;

        internal static void Install()
        {
            var iterator = typeof(FogBuffController)
                .GetMethod(nameof(FogBuffController.GetAffectedBodies))
                .GetCustomAttribute<System.Runtime.CompilerServices.IteratorStateMachineAttribute>()
                .StateMachineType;
            fogBuffHook = new ILHook(
                iterator.GetMethod(
                    "MoveNext",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance),
                il =>
                {
                    var cursor = new ILCursor(il);
                    int patched = 0;
                    while (cursor.TryGotoNext(
                        MoveType.After,
                        instruction => instruction.MatchLdcI4(6)))
                    {
                        // The delegate takes the 6 just pushed off the stack and returns the team
                        // count, so the surrounding IL sees one int as before.
                        cursor.EmitDelegate<Func<int, int>>(
                            _ => TeamsAPI.TeamCount);
                        patched++;
                    }

                    // Exactly two matches are expected; any other count throws, so a changed
                    // method body fails at Install instead of being patched in the wrong places.
                    if (patched != 2)
                    {
                        throw new InvalidOperationException(
                            $"FogBuff team iterator changed: {patched} bounds.");
                    }
                    Plugin.Log.LogInfo(
                        "PvP fog compatibility: patched both native FogBuff iterator team bounds.");
                });
        }

        internal static void Uninstall()
        {
            fogBuffHook?.Dispose();
            fogBuffHook = null;
        }
    }
}
