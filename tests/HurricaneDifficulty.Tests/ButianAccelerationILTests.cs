/*
 * Builds a small Cecil method that mimics a difficulty calculation, runs
 * ButianAccelerationIL.Classic over it and checks what it reports and changes. The method has two
 * seconds-to-minutes multiplications, and the second is followed by a Floor call. One test checks
 * that the callback runs at both sites in order, is flagged as rounded only for the floored one,
 * and that a Dup comes right before Floor. The other checks that a body without the Floor call is
 * refused with an error that gives the counts it found.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ButianAccelerationILTests
{
    // A body shaped like the game's difficulty method: two seconds-to-minutes conversions, the
    // second one floored for the displayed time.
    private static MethodDefinition Body(bool withRoundedSite)
    {
        var module = ModuleDefinition.CreateModule("Scaling", ModuleKind.Dll);
        var type = new TypeDefinition("Game", "Run", TypeAttributes.Public, module.TypeSystem.Object);
        module.Types.Add(type);
        var method = new MethodDefinition("RecalculateDifficultyCoefficentInternal", MethodAttributes.Public, module.TypeSystem.Single);
        method.Parameters.Add(new ParameterDefinition("seconds", ParameterAttributes.None, module.TypeSystem.Single));
        type.Methods.Add(method);
        var il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_1);
        // 1f/60 is the seconds-to-minutes factor; the two load-multiply groups are the two minute
        // calculations the test expects Classic to count.
        il.Emit(OpCodes.Ldc_R4, 1f / 60);
        il.Emit(OpCodes.Mul);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldc_R4, 1f / 60);
        il.Emit(OpCodes.Mul);
        // Only this call makes the second calculation a rounding site; without it Classic finds 2
        // calculations and 0 rounding sites and throws.
        if (withRoundedSite) il.Emit(OpCodes.Call, module.ImportReference(typeof(UnityEngine.Mathf).GetMethod("Floor")));
        il.Emit(OpCodes.Add);
        il.Emit(OpCodes.Ret);
        return method;
    }

    [Fact]
    public void ClassicPatchesBothMinuteSitesAndKeepsTheRawValueUnderTheFlooredOne()
    {
        var method = Body(true);
        var seen = new System.Collections.Generic.List<bool>();
        int sites = ButianAccelerationIL.Classic(new ILContext(method), (cursor, rounded) =>
        {
            seen.Add(rounded);
            cursor.Emit(OpCodes.Nop);
        });
        Assert.Equal(2, sites);
        Assert.Equal(new[] { false, true }, seen);
        var codes = method.Body.Instructions.Select(i => i.OpCode).ToArray();
        // The Floor call is the only Call in the body, so its index anchors the checks: a Dup must
        // come right before it, so the raw minutes stay under the floored value, and the
        // callback's Nop must come right after it.
        int floor = Array.FindIndex(method.Body.Instructions.ToArray(), i => i.OpCode == OpCodes.Call);
        Assert.Equal(OpCodes.Dup, codes[floor - 1]);
        Assert.Equal(OpCodes.Nop, codes[floor + 1]);
    }

    [Fact]
    public void ClassicRefusesABodyWithoutTheRoundedSite()
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            ButianAccelerationIL.Classic(new ILContext(Body(false)), (cursor, rounded) => { }));
        Assert.Contains("2 minute calculations with 1 rounding site, got 2/0", error.Message);
    }
}
