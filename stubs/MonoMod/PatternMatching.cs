// Stand-in for MonoMod.Cil's instruction pattern matching (Match* extensions), written from this plugin's calls.
using System;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public static class ILPatternMatchingExt
    {
        // Cecil writes nested types as Outer/Inner and reflection as Outer+Inner; generic
        // instances are compared by their definitions.
        private static string Name(Type type) =>
            (type.IsGenericType && !type.IsGenericTypeDefinition ? type.GetGenericTypeDefinition() : type).FullName?.Replace('+', '/');

        private static string Name(TypeReference type) => (type is GenericInstanceType g ? g.ElementType : type)?.FullName;

        private static bool Is(TypeReference type, string fullName) =>
            type != null && fullName != null && (type.FullName == fullName.Replace('+', '/') || Name(type) == fullName.Replace('+', '/'));

        private static bool Is(MemberReference member, Type type, string name) =>
            member != null && member.Name == name && member.DeclaringType != null && Name(member.DeclaringType) == Name(type);

        private static bool Is(MemberReference member, string typeFullName, string name) =>
            member != null && member.Name == name && Is(member.DeclaringType, typeFullName);

        private static bool IsCall(Instruction instr) => instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt;

        private static bool Operand<T>(Instruction instr, bool opcodeMatches, out T value) where T : class
        {
            value = opcodeMatches ? instr.Operand as T : null;
            return value != null;
        }

        // Arguments (ldarg and its short forms; the index counts "this" as 0).
        public static bool MatchLdarg(this Instruction instr, out int value)
        {
            switch (instr.OpCode.Code)
            {
                case Code.Ldarg_0: value = 0; return true;
                case Code.Ldarg_1: value = 1; return true;
                case Code.Ldarg_2: value = 2; return true;
                case Code.Ldarg_3: value = 3; return true;
                case Code.Ldarg:
                case Code.Ldarg_S:
                    value = instr.Operand is ParameterDefinition p ? p.Sequence : Convert.ToInt32(instr.Operand);
                    return true;
                default: value = 0; return false;
            }
        }

        public static bool MatchLdarg(this Instruction instr, int value) => instr.MatchLdarg(out int v) && v == value;

        // Locals (ldloc / stloc and their short forms).
        public static bool MatchLdloc(this Instruction instr, out int value)
        {
            switch (instr.OpCode.Code)
            {
                case Code.Ldloc_0: value = 0; return true;
                case Code.Ldloc_1: value = 1; return true;
                case Code.Ldloc_2: value = 2; return true;
                case Code.Ldloc_3: value = 3; return true;
                case Code.Ldloc:
                case Code.Ldloc_S:
                    value = instr.Operand is VariableReference v ? v.Index : Convert.ToInt32(instr.Operand);
                    return true;
                default: value = 0; return false;
            }
        }

        public static bool MatchLdloc(this Instruction instr, int value) => instr.MatchLdloc(out int v) && v == value;

        public static bool MatchStloc(this Instruction instr, out int value)
        {
            switch (instr.OpCode.Code)
            {
                case Code.Stloc_0: value = 0; return true;
                case Code.Stloc_1: value = 1; return true;
                case Code.Stloc_2: value = 2; return true;
                case Code.Stloc_3: value = 3; return true;
                case Code.Stloc:
                case Code.Stloc_S:
                    value = instr.Operand is VariableReference v ? v.Index : Convert.ToInt32(instr.Operand);
                    return true;
                default: value = 0; return false;
            }
        }

        public static bool MatchStloc(this Instruction instr, int value) => instr.MatchStloc(out int v) && v == value;

        // Constants.
        public static bool MatchLdcI4(this Instruction instr, out int value)
        {
            switch (instr.OpCode.Code)
            {
                case Code.Ldc_I4_M1: value = -1; return true;
                case Code.Ldc_I4_0: value = 0; return true;
                case Code.Ldc_I4_1: value = 1; return true;
                case Code.Ldc_I4_2: value = 2; return true;
                case Code.Ldc_I4_3: value = 3; return true;
                case Code.Ldc_I4_4: value = 4; return true;
                case Code.Ldc_I4_5: value = 5; return true;
                case Code.Ldc_I4_6: value = 6; return true;
                case Code.Ldc_I4_7: value = 7; return true;
                case Code.Ldc_I4_8: value = 8; return true;
                case Code.Ldc_I4:
                case Code.Ldc_I4_S:
                    value = Convert.ToInt32(instr.Operand);
                    return true;
                default: value = 0; return false;
            }
        }

        public static bool MatchLdcI4(this Instruction instr, int value) => instr.MatchLdcI4(out int v) && v == value;

        public static bool MatchLdcR4(this Instruction instr, out float value)
        {
            bool ok = instr.OpCode == OpCodes.Ldc_R4 && instr.Operand is float;
            value = ok ? (float)instr.Operand : 0f;
            return ok;
        }

        public static bool MatchLdcR4(this Instruction instr, float value) => instr.MatchLdcR4(out float v) && v == value;

        public static bool MatchLdstr(this Instruction instr, out string value) => Operand(instr, instr.OpCode == OpCodes.Ldstr, out value);
        public static bool MatchLdstr(this Instruction instr, string value) => instr.MatchLdstr(out string v) && v == value;

        // Calls.
        public static bool MatchCall(this Instruction instr, out MethodReference value) => Operand(instr, instr.OpCode == OpCodes.Call, out value);
        public static bool MatchCall(this Instruction instr, Type type, string name) => instr.MatchCall(out MethodReference m) && Is(m, type, name);
        public static bool MatchCall<T>(this Instruction instr, string name) => instr.MatchCall(typeof(T), name);
        public static bool MatchCall(this Instruction instr, string typeFullName, string name) => instr.MatchCall(out MethodReference m) && Is(m, typeFullName, name);

        public static bool MatchCallvirt(this Instruction instr, out MethodReference value) => Operand(instr, instr.OpCode == OpCodes.Callvirt, out value);
        public static bool MatchCallvirt(this Instruction instr, Type type, string name) => instr.MatchCallvirt(out MethodReference m) && Is(m, type, name);
        public static bool MatchCallvirt<T>(this Instruction instr, string name) => instr.MatchCallvirt(typeof(T), name);
        public static bool MatchCallvirt(this Instruction instr, string typeFullName, string name) => instr.MatchCallvirt(out MethodReference m) && Is(m, typeFullName, name);

        public static bool MatchCallOrCallvirt(this Instruction instr, out MethodReference value) => Operand(instr, IsCall(instr), out value);
        public static bool MatchCallOrCallvirt(this Instruction instr, Type type, string name) => instr.MatchCallOrCallvirt(out MethodReference m) && Is(m, type, name);
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => instr.MatchCallOrCallvirt(typeof(T), name);
        public static bool MatchCallOrCallvirt(this Instruction instr, string typeFullName, string name) => instr.MatchCallOrCallvirt(out MethodReference m) && Is(m, typeFullName, name);
        /// <summary>
        /// Only the declaring type and the name are compared here, so any overload with that name
        /// matches. MonoMod also compares the method's parameter types.
        /// </summary>
        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method) => instr.MatchCallOrCallvirt(method.DeclaringType, method.Name);

        public static bool MatchNewobj(this Instruction instr, out MethodReference value) => Operand(instr, instr.OpCode == OpCodes.Newobj, out value);
        public static bool MatchNewobj(this Instruction instr, Type type) => instr.MatchNewobj(out MethodReference m) && Name(m.DeclaringType) == Name(type);
        public static bool MatchNewobj<T>(this Instruction instr) => instr.MatchNewobj(typeof(T));

        // Fields.
        public static bool MatchLdfld(this Instruction instr, out FieldReference value) => Operand(instr, instr.OpCode == OpCodes.Ldfld, out value);
        public static bool MatchLdfld(this Instruction instr, Type type, string name) => instr.MatchLdfld(out FieldReference f) && Is(f, type, name);
        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.MatchLdfld(typeof(T), name);

        public static bool MatchLdflda(this Instruction instr, out FieldReference value) => Operand(instr, instr.OpCode == OpCodes.Ldflda, out value);
        public static bool MatchLdflda(this Instruction instr, Type type, string name) => instr.MatchLdflda(out FieldReference f) && Is(f, type, name);
        public static bool MatchLdflda<T>(this Instruction instr, string name) => instr.MatchLdflda(typeof(T), name);

        public static bool MatchStfld(this Instruction instr, out FieldReference value) => Operand(instr, instr.OpCode == OpCodes.Stfld, out value);
        public static bool MatchStfld(this Instruction instr, Type type, string name) => instr.MatchStfld(out FieldReference f) && Is(f, type, name);
        public static bool MatchStfld<T>(this Instruction instr, string name) => instr.MatchStfld(typeof(T), name);

        public static bool MatchLdsfld(this Instruction instr, out FieldReference value) => Operand(instr, instr.OpCode == OpCodes.Ldsfld, out value);
        public static bool MatchLdsfld(this Instruction instr, Type type, string name) => instr.MatchLdsfld(out FieldReference f) && Is(f, type, name);
        public static bool MatchLdsfld<T>(this Instruction instr, string name) => instr.MatchLdsfld(typeof(T), name);

        public static bool MatchStsfld(this Instruction instr, out FieldReference value) => Operand(instr, instr.OpCode == OpCodes.Stsfld, out value);
        public static bool MatchStsfld(this Instruction instr, Type type, string name) => instr.MatchStsfld(out FieldReference f) && Is(f, type, name);
        public static bool MatchStsfld<T>(this Instruction instr, string name) => instr.MatchStsfld(typeof(T), name);

        // Branches (inside an ILContext their operand is an ILLabel).
        private static bool Branch(Instruction instr, Code longForm, Code shortForm, out ILLabel value)
        {
            value = instr.OpCode.Code == longForm || instr.OpCode.Code == shortForm ? instr.Operand as ILLabel : null;
            return value != null;
        }

        public static bool MatchBr(this Instruction instr, out ILLabel value) => Branch(instr, Code.Br, Code.Br_S, out value);
        public static bool MatchBrtrue(this Instruction instr, out ILLabel value) => Branch(instr, Code.Brtrue, Code.Brtrue_S, out value);
        public static bool MatchBrfalse(this Instruction instr, out ILLabel value) => Branch(instr, Code.Brfalse, Code.Brfalse_S, out value);

        // Opcodes without operand.
        public static bool MatchLdnull(this Instruction instr) => instr.OpCode == OpCodes.Ldnull;
        public static bool MatchDup(this Instruction instr) => instr.OpCode == OpCodes.Dup;
        public static bool MatchPop(this Instruction instr) => instr.OpCode == OpCodes.Pop;
        public static bool MatchRet(this Instruction instr) => instr.OpCode == OpCodes.Ret;
    }
}
