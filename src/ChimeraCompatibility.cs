/*
 * Builds a player-facing note on whether a skill taken from one body may work on another base
 * body. It scans the IL of the skill def's class and its activation state's class, walking up
 * their base classes, for calls to generic GetComponent-style methods, and collects the component
 * types those calls request. The collected types are cached per type. Note reports those the donor
 * body carries but the base body lacks, apart from HuntressTracker, which ChimeraGeometry.Prepare
 * can add itself.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HurricaneDifficulty {
    internal static class ChimeraCompatibility {
        /// <summary>
        /// Cache of scanned types and their component dependencies, filled by FindDependencies.
        /// </summary>
        private static readonly Dictionary<Type, Type[]> Dependencies = new();
        /// <summary>
        /// Maps each opcode's Value to its OpCode so raw IL bytes can be decoded. Two-byte opcodes
        /// appear under 0xFE00 combined with their second byte, which matches how the decoder below
        /// builds them.
        /// </summary>
        private static readonly Dictionary<short, OpCode> Codes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(OpCode))
            .Select(f => (OpCode)f.GetValue(null))
            .ToDictionary(op => op.Value, op => op);
        internal static string Note(string baseName, ChimeraCatalog.Skill skill) {
            // When the base is the skill's own body, no dependency check is needed.
            if (baseName == skill.Body.name) return "原生身体技能；更换技能槽后按新槽位按键。";
            GameObject target = ChimeraCatalog.FindBody(baseName);
            // A dependency counts as missing only when the donor has it somewhere in its
            // hierarchy, including inactive children, and the base lacks it. If baseName names no
            // catalogued body, every such dependency is reported.
            string[] missing = FindDependencies(skill.Def.GetType()).Concat(FindDependencies(skill.Def.activationState.stateType)).Distinct().ToArray()
                .Where(t => t != typeof(HuntressTracker) && skill.Body.GetComponentInChildren(t, true) &&
                    (!target || !target.GetComponentInChildren(t, true))).Select(t => t.Name).ToArray();
            return missing.Length == 0 ? "跨角色组合：按新槽位按键。专属资源、变身、装填及联动技能仍需实测；报错时恢复基底技能。"
                : "此基底缺少技能可能依赖的机制：" + string.Join("、", missing) + "。跨角色移植未保证兼容；报错时恢复基底技能。";
        }

        private static Type[] FindDependencies(Type type) {
            if (Dependencies.TryGetValue(type, out Type[] value)) return value;
            HashSet<Type> found = new();
            // Stops at BaseState, EntityState and SkillDef so that only classes below those roots
            // are scanned. DeclaredOnly keeps each class's methods from being scanned again for
            // its subclasses.
            for (Type current = type; current != null && current != typeof(BaseState) && current != typeof(EntityState) && current != typeof(SkillDef); current = current.BaseType) {
                foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    // Methods without a body yield null, and any reflection error just skips that
                    // method.
                    byte[] intermediate; try { intermediate = method.GetMethodBody()?.GetILAsByteArray(); } catch { continue; }
                    if (intermediate == null) continue;
                    int offset = 0; while (offset < intermediate.Length) {
                        // A 0xFE byte is a prefix, so the next byte completes the opcode; for
                        // example, FE 01 becomes 0xFE01.
                        short opcode = intermediate[offset++];
                        if (opcode == 0xfe) { if (offset >= intermediate.Length) break; opcode = (short)(0xfe00 | intermediate[offset++]); }
                        // An unknown opcode means the operand length can't be known, so scanning
                        // of this method stops.
                        if (!Codes.TryGetValue(opcode, out OpCode op)) break;
                        int size = OperandSize(op.OperandType, intermediate, offset);
                        if (size < 0 || offset + size > intermediate.Length) break;
                        // Method tokens are resolved with the generic arguments of both the
                        // declaring type and the method. Only generic methods whose names start
                        // with GetComponent, and whose closed type arguments derive from
                        // Component, add a dependency; unresolvable tokens are ignored.
                        if (op.OperandType == OperandType.InlineMethod) try {
                                if (method.Module.ResolveMethod(BitConverter.ToInt32(intermediate, offset), current.GetGenericArguments(), method.GetGenericArguments()) is MethodInfo resolved
                                    && resolved.IsGenericMethod && resolved.Name.StartsWith("GetComponent", StringComparison.Ordinal))
                                    foreach (Type component in resolved.GetGenericArguments()) if (!component.ContainsGenericParameters && typeof(Component).IsAssignableFrom(component)) found.Add(component);
                            } catch (ArgumentException) { }
                        offset += size;
                    }
                }
            }
            // Even an empty result is cached, so each type is scanned at most once.
            return Dependencies[type] = found.ToArray();
        }

        /// <summary>
        /// Returns the operand byte count. A switch holds a 4-byte count followed by that many
        /// 4-byte targets, so a count of 3 gives 16; it returns -1 when the count itself would run
        /// past the end.
        /// </summary>
        private static int OperandSize(OperandType operand, byte[] il, int offset) {
            return operand switch {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                OperandType.InlineSwitch => offset + 4 <= il.Length ? 4 + BitConverter.ToInt32(il, offset) * 4 : -1,
                _ => 4
            };
        }
    }
}
