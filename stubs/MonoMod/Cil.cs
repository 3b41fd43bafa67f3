// Stand-in for MonoMod.Cil (ILContext, ILCursor, ILLabel) over real Mono.Cecil bodies, written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        AfterLabel,
        After
    }

    // A branch target that follows its instruction when code is inserted or removed around it.
    public class ILLabel
    {
        internal ILLabel(ILContext context, Instruction target = null)
        {
            Context = context;
            Target = target;
        }

        public ILContext Context { get; }
        public Instruction Target { get; set; }

        public override string ToString() => Target == null ? "ILLabel(unmarked)" : "ILLabel(" + Target + ")";
    }

    // Delegates emitted by ILCursor.EmitDelegate, fetched back by the emitted code.
    public static class DelegateCache
    {
        private static readonly List<Delegate> delegates = new List<Delegate>();
        private static readonly object gate = new object();

        public static int Add(Delegate d)
        {
            lock (gate) { delegates.Add(d); return delegates.Count - 1; }
        }

        public static Delegate Get(int id)
        {
            lock (gate) return delegates[id];
        }
    }

    // One method body being edited. Branch operands are ILLabels while the context is open.
    public class ILContext : IDisposable
    {
        public delegate void Manipulator(ILContext il);

        internal readonly List<ILLabel> labels = new List<ILLabel>();

        public ILContext(MethodDefinition method)
        {
            Method = method ?? throw new ArgumentNullException(nameof(method));
            if (!method.HasBody) throw new ArgumentException("The method has no body: " + method.FullName, nameof(method));
            // Every branch target becomes an ILLabel, one per target instruction.
            var byTarget = new Dictionary<Instruction, ILLabel>();
            ILLabel LabelFor(Instruction target)
            {
                if (!byTarget.TryGetValue(target, out ILLabel label)) byTarget[target] = label = DefineLabel(target);
                return label;
            }
            foreach (Instruction instr in Instrs)
            {
                if (instr.Operand is Instruction target) instr.Operand = LabelFor(target);
                else if (instr.Operand is Instruction[] targets) instr.Operand = targets.Select(LabelFor).ToArray();
            }
        }

        public MethodDefinition Method { get; }
        public MethodBody Body => Method.Body;
        public ModuleDefinition Module => Method.Module;
        public ILProcessor IL => Body.GetILProcessor();
        public Collection<Instruction> Instrs => Body.Instructions;
        public IEnumerable<ILLabel> Labels => labels;
        public bool IsReadOnly { get; private set; }

        // Runs a manipulator on this body, then turns the labels back into instruction operands.
        public void Invoke(Manipulator manip)
        {
            if (IsReadOnly) throw new InvalidOperationException("This ILContext has already been finished.");
            manip?.Invoke(this);
            Finish();
        }

        // Writes the labels back as Cecil branch targets and widens short branches that no longer reach.
        public void Finish()
        {
            if (IsReadOnly) return;
            foreach (Instruction instr in Instrs)
            {
                if (instr.Operand is ILLabel label) instr.Operand = Resolve(label);
                else if (instr.Operand is ILLabel[] all) instr.Operand = all.Select(Resolve).ToArray();
            }
            WidenShortBranches(Body);
            IsReadOnly = true;
        }

        private Instruction Resolve(ILLabel label) =>
            label.Target ?? throw new InvalidOperationException("A branch targets a label that was never marked in " + Method.FullName);

        private static void WidenShortBranches(MethodBody body)
        {
            for (bool changed = true; changed;)
            {
                changed = false;
                int offset = 0;
                foreach (Instruction instr in body.Instructions) { instr.Offset = offset; offset += instr.GetSize(); }
                foreach (Instruction instr in body.Instructions)
                {
                    if (instr.OpCode.OperandType != OperandType.ShortInlineBrTarget || !(instr.Operand is Instruction target)) continue;
                    int delta = target.Offset - (instr.Offset + instr.GetSize());
                    if (delta >= sbyte.MinValue && delta <= sbyte.MaxValue) continue;
                    instr.OpCode = LongForm(instr.OpCode);
                    changed = true;
                }
            }
        }

        private static OpCode LongForm(OpCode op)
        {
            switch (op.Code)
            {
                case Code.Br_S: return OpCodes.Br;
                case Code.Brfalse_S: return OpCodes.Brfalse;
                case Code.Brtrue_S: return OpCodes.Brtrue;
                case Code.Beq_S: return OpCodes.Beq;
                case Code.Bge_S: return OpCodes.Bge;
                case Code.Bgt_S: return OpCodes.Bgt;
                case Code.Ble_S: return OpCodes.Ble;
                case Code.Blt_S: return OpCodes.Blt;
                case Code.Bne_Un_S: return OpCodes.Bne_Un;
                case Code.Bge_Un_S: return OpCodes.Bge_Un;
                case Code.Bgt_Un_S: return OpCodes.Bgt_Un;
                case Code.Ble_Un_S: return OpCodes.Ble_Un;
                case Code.Blt_Un_S: return OpCodes.Blt_Un;
                case Code.Leave_S: return OpCodes.Leave;
                default: return op;
            }
        }

        public ILLabel DefineLabel()
        {
            var label = new ILLabel(this);
            labels.Add(label);
            return label;
        }

        public ILLabel DefineLabel(Instruction target)
        {
            ILLabel label = DefineLabel();
            label.Target = target;
            return label;
        }

        public IEnumerable<ILLabel> GetIncomingLabels(Instruction instr) => labels.Where(l => l.Target == instr);

        public int IndexOf(Instruction instr)
        {
            int index = Instrs.IndexOf(instr);
            return index < 0 ? Instrs.Count : index;
        }

        public TypeReference Import(Type type) => ModuleOrThrow().ImportReference(type);
        public FieldReference Import(FieldInfo field) => ModuleOrThrow().ImportReference(field);
        public MethodReference Import(MethodBase method) => ModuleOrThrow().ImportReference(method);

        private ModuleDefinition ModuleOrThrow() =>
            Module ?? throw new InvalidOperationException("The method " + Method.FullName + " belongs to no module, so nothing can be imported into it.");

        // Moves whatever pointed at an instruction about to be removed onto the one after it.
        internal void Retarget(Instruction from, Instruction to)
        {
            foreach (ILLabel label in labels)
                if (label.Target == from) label.Target = to;
            if (!Body.HasExceptionHandlers) return;
            foreach (ExceptionHandler handler in Body.ExceptionHandlers)
            {
                if (handler.TryStart == from) handler.TryStart = to;
                if (handler.TryEnd == from) handler.TryEnd = to;
                if (handler.HandlerStart == from) handler.HandlerStart = to;
                if (handler.HandlerEnd == from) handler.HandlerEnd = to;
                if (handler.FilterStart == from) handler.FilterStart = to;
            }
        }

        public void Dispose() => Finish();

        public override string ToString()
        {
            var text = new StringBuilder();
            text.AppendLine("// ILContext: " + Method.FullName);
            foreach (Instruction instr in Instrs)
            {
                foreach (ILLabel _ in GetIncomingLabels(instr)) text.Append("label -> ");
                text.AppendLine(Format(instr));
            }
            return text.ToString();
        }

        internal string Format(Instruction instr)
        {
            string operand = instr.Operand switch
            {
                null => "",
                ILLabel l => " -> " + (l.Target == null ? "?" : "IL_" + Instrs.IndexOf(l.Target).ToString("X4")),
                ILLabel[] ls => " -> (" + string.Join(", ", ls.Select(l => l.Target == null ? "?" : "IL_" + Instrs.IndexOf(l.Target).ToString("X4"))) + ")",
                string s => " \"" + s + "\"",
                _ => " " + instr.Operand
            };
            return "IL_" + Instrs.IndexOf(instr).ToString("X4") + ": " + instr.OpCode.Name + operand;
        }
    }

    // A position between two instructions of an ILContext: Prev is before it, Next after it.
    public class ILCursor
    {
        private Instruction next;
        private Instruction lastMatch;
        private ILLabel[] afterLabels;

        public ILCursor(ILContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            next = Instrs.Count > 0 ? Instrs[0] : null;
        }

        public ILCursor(ILCursor other)
        {
            Context = other.Context;
            next = other.next;
            lastMatch = other.lastMatch;
            afterLabels = other.afterLabels;
        }

        public ILContext Context { get; }
        public MethodDefinition Method => Context.Method;
        public MethodBody Body => Context.Body;
        public ModuleDefinition Module => Context.Module;
        public Collection<Instruction> Instrs => Context.Instrs;

        public Instruction Next
        {
            get => next;
            set => Goto(value);
        }

        public Instruction Prev
        {
            get => next == null ? (Instrs.Count > 0 ? Instrs[Instrs.Count - 1] : null) : next.Previous;
            set => Goto(value, MoveType.After);
        }

        public Instruction Previous
        {
            get => Prev;
            set => Prev = value;
        }

        public int Index
        {
            get => Context.IndexOf(next);
            set => Goto(value);
        }

        public IEnumerable<ILLabel> IncomingLabels => next == null ? Enumerable.Empty<ILLabel>() : Context.GetIncomingLabels(next);

        public ILCursor Goto(int index, MoveType moveType = MoveType.Before, bool setTarget = false)
        {
            if (index < 0) index += Instrs.Count;
            if (index < 0 || index > Instrs.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return Goto(index == Instrs.Count ? null : Instrs[index], moveType, setTarget);
        }

        public ILCursor Goto(Instruction instr, MoveType moveType = MoveType.Before, bool setTarget = false)
        {
            next = moveType == MoveType.After ? instr?.Next : instr;
            if (instr != null && moveType == MoveType.After && !Instrs.Contains(instr)) throw new ArgumentException("The instruction is not in this method body.");
            lastMatch = setTarget ? instr : null;
            afterLabels = null;
            if (moveType == MoveType.AfterLabel) MoveAfterLabels();
            return this;
        }

        // Code emitted next becomes the target of the labels that now point at Next.
        public ILCursor MoveAfterLabels()
        {
            afterLabels = IncomingLabels.ToArray();
            return this;
        }

        public ILCursor MoveBeforeLabels()
        {
            afterLabels = null;
            return this;
        }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            int start = Index;
            if (lastMatch != null && Instrs.Contains(lastMatch)) start = Math.Max(start, Instrs.IndexOf(lastMatch) + 1);
            for (int i = start; i + predicates.Length <= Instrs.Count; i++)
                if (Matches(i, predicates)) return Found(i, moveType, predicates.Length);
            return false;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            int start = Index - 1;
            if (lastMatch != null && Instrs.Contains(lastMatch)) start = Math.Min(start, Instrs.IndexOf(lastMatch) - 1);
            start = Math.Min(start, Instrs.Count - predicates.Length);
            for (int i = start; i >= 0; i--)
                if (Matches(i, predicates)) return Found(i, moveType, predicates.Length);
            return false;
        }

        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates) => TryGotoPrev(MoveType.Before, predicates);

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) =>
            TryGotoNext(moveType, predicates) ? this : throw new KeyNotFoundException("No matching instructions after " + Index + " in " + Method.FullName);

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);

        public ILCursor GotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates) =>
            TryGotoPrev(moveType, predicates) ? this : throw new KeyNotFoundException("No matching instructions before " + Index + " in " + Method.FullName);

        public ILCursor GotoPrev(params Func<Instruction, bool>[] predicates) => GotoPrev(MoveType.Before, predicates);

        private bool Matches(int start, Func<Instruction, bool>[] predicates)
        {
            for (int j = 0; j < predicates.Length; j++)
                if (!predicates[j](Instrs[start + j])) return false;
            return true;
        }

        // Moves onto a match; the next search in either direction skips this match.
        private bool Found(int start, MoveType moveType, int length)
        {
            int target = moveType == MoveType.After ? start + length : start;
            Goto(target);
            if (moveType == MoveType.AfterLabel) MoveAfterLabels();
            lastMatch = Instrs[start];
            return true;
        }

        public ILLabel DefineLabel() => Context.DefineLabel();

        public ILLabel MarkLabel(ILLabel label = null)
        {
            if (next == null) throw new InvalidOperationException("A label can only be marked before an instruction.");
            label ??= Context.DefineLabel();
            label.Target = next;
            return label;
        }

        public ILCursor Remove() => RemoveRange(1);

        public ILCursor RemoveRange(int count)
        {
            if (count < 0 || Index + count > Instrs.Count) throw new ArgumentOutOfRangeException(nameof(count));
            for (int k = 0; k < count; k++)
            {
                Instruction removed = next;
                Instruction after = removed.Next;
                Context.Retarget(removed, after);
                Instrs.Remove(removed);
                next = after;
            }
            lastMatch = null;
            afterLabels = null;
            return this;
        }

        // Inserts before Next; the cursor stays in front of Next, after the new instruction.
        private ILCursor Insert(Instruction instr)
        {
            Instrs.Insert(Index, instr);
            if (afterLabels != null)
            {
                foreach (ILLabel label in afterLabels) label.Target = instr;
                afterLabels = null;
            }
            return this;
        }

        private static Instruction Make(OpCode opcode, object operand)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            return instr;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Make(opcode, null));
        public ILCursor Emit(OpCode opcode, ParameterDefinition parameter) => Insert(Make(opcode, parameter));
        public ILCursor Emit(OpCode opcode, VariableDefinition variable) => Insert(Make(opcode, variable));
        public ILCursor Emit(OpCode opcode, Instruction target) => Insert(Make(opcode, Context.DefineLabel(target)));
        public ILCursor Emit(OpCode opcode, Instruction[] targets) => Insert(Make(opcode, targets.Select(Context.DefineLabel).ToArray()));
        public ILCursor Emit(OpCode opcode, ILLabel label) => Insert(Make(opcode, label));
        public ILCursor Emit(OpCode opcode, ILLabel[] labels) => Insert(Make(opcode, labels));
        public ILCursor Emit(OpCode opcode, string value) => Insert(Make(opcode, value));
        public ILCursor Emit(OpCode opcode, sbyte value) => Insert(Make(opcode, value));
        public ILCursor Emit(OpCode opcode, byte value) => Insert(Make(opcode, value));
        public ILCursor Emit(OpCode opcode, long value) => Insert(Make(opcode, value));
        public ILCursor Emit(OpCode opcode, float value) => Insert(Make(opcode, value));
        public ILCursor Emit(OpCode opcode, double value) => Insert(Make(opcode, value));
        public ILCursor Emit(OpCode opcode, TypeReference type) => Insert(Make(opcode, type));
        public ILCursor Emit(OpCode opcode, MethodReference method) => Insert(Make(opcode, method));
        public ILCursor Emit(OpCode opcode, FieldReference field) => Insert(Make(opcode, field));
        public ILCursor Emit(OpCode opcode, CallSite site) => Insert(Make(opcode, site));
        public ILCursor Emit(OpCode opcode, Type type) => Insert(Make(opcode, Context.Import(type)));
        public ILCursor Emit(OpCode opcode, MethodBase method) => Insert(Make(opcode, Context.Import(method)));
        public ILCursor Emit(OpCode opcode, FieldInfo field) => Insert(Make(opcode, Context.Import(field)));

        // An int is read as the opcode needs it: a short constant, an argument or local index, or an int32.
        public ILCursor Emit(OpCode opcode, int value)
        {
            switch (opcode.OperandType)
            {
                case OperandType.ShortInlineI:
                    return Insert(Make(opcode, opcode.Code == Code.Ldc_I4_S ? (object)(sbyte)value : (byte)value));
                case OperandType.InlineVar:
                case OperandType.ShortInlineVar:
                    return Insert(Make(opcode, IsArgumentOpCode(opcode) ? (object)Parameter(value) : Body.Variables[value]));
                case OperandType.InlineI8:
                    return Insert(Make(opcode, (long)value));
                default:
                    return Insert(Make(opcode, value));
            }
        }

        public ILCursor Emit(OpCode opcode, object operand)
        {
            switch (operand)
            {
                case null: return Emit(opcode);
                case int i: return Emit(opcode, i);
                case Type t: return Emit(opcode, t);
                case MethodBase m: return Emit(opcode, m);
                case FieldInfo f: return Emit(opcode, f);
                case Instruction target: return Emit(opcode, target);
                case Instruction[] targets: return Emit(opcode, targets);
                default: return Insert(Make(opcode, operand));
            }
        }

        private static bool IsArgumentOpCode(OpCode opcode) =>
            opcode.Code == Code.Ldarg || opcode.Code == Code.Ldarg_S || opcode.Code == Code.Ldarga ||
            opcode.Code == Code.Ldarga_S || opcode.Code == Code.Starg || opcode.Code == Code.Starg_S;

        private ParameterDefinition Parameter(int index)
        {
            if (Method.HasThis)
            {
                if (index == 0) return Body.ThisParameter;
                index--;
            }
            return Method.Parameters[index];
        }

        // Stores the delegate in DelegateCache and emits code that fetches it and calls Invoke with the
        // arguments already on the stack (kept in fresh locals while the delegate is loaded).
        public int EmitDelegate<T>(T cb) where T : Delegate
        {
            if (cb == null) throw new ArgumentNullException(nameof(cb));
            // Every delegate goes through DelegateCache and Invoke, even a static method with no
            // captured target, which MonoMod emits as a direct call to that method instead.
            int id = DelegateCache.Add(cb);
            MethodInfo invoke = typeof(T).GetMethod("Invoke");
            ParameterInfo[] parameters = invoke.GetParameters();
            var locals = new VariableDefinition[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                locals[i] = new VariableDefinition(Context.Import(parameters[i].ParameterType));
                Body.Variables.Add(locals[i]);
            }
            if (locals.Length > 0) Body.InitLocals = true;
            for (int i = locals.Length - 1; i >= 0; i--) Emit(OpCodes.Stloc, locals[i]);
            Emit(OpCodes.Ldc_I4, id);
            Emit(OpCodes.Call, typeof(DelegateCache).GetMethod(nameof(DelegateCache.Get)));
            Emit(OpCodes.Castclass, typeof(T));
            foreach (VariableDefinition local in locals) Emit(OpCodes.Ldloc, local);
            Emit(OpCodes.Callvirt, invoke);
            return id;
        }

        public override string ToString() =>
            "// ILCursor: " + Method.FullName + ", " + Index + "\n" +
            "// Prev: " + (Prev == null ? "null" : Context.Format(Prev)) + "\n" +
            "// Next: " + (next == null ? "null" : Context.Format(next));
    }
}
