/*
 * Redirects the game's reward generation and pickup-creation calls so that each spawned pickup can
 * be traced back to the weighted pool it was drawn from. Install pre-scans the game and mod
 * assemblies for methods that call drop-table generators or pickup creators, then IL-hooks them so
 * that each such call also receives its caller as a "source". Generator calls record the pool per
 * source and pickup index in weak tables, and creation calls hand the source on to
 * ChoiceArtifactModule. Shrine and boss hooks set a temporary conditional pool around the original
 * method, and Resolve later picks the best-matching pool. Records are dropped when a run is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EntityStates;
using HurricaneDifficulty;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using static On.RoR2.BossGroup;
using static On.RoR2.ShrineChanceBehavior;
namespace HurricaneDifficulty; internal static class DominionSourceHooks { private sealed class SourceData { internal ChoicePickupPools.Entry[]? Conditional; internal readonly Dictionary<PickupIndex, ChoicePickupPools.Entry[]> Pools = new(); internal ChoicePickupPools.Entry[] Last = []; } private static ConditionalWeakTable<object, SourceData> sources = new(); private static ConditionalWeakTable<PickupPickerController.Option[], ChoicePickupPools.Entry[]> optionPools = new(); private static readonly List<ILHook> Hooks = new(); private static readonly HashSet<Type> UnknownTables = new(); private static int generators, drops; private static ManualLogSource log = null!; private const BindingFlags AllFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Skips the target types and this mod's Choice, Dominion and AssemblyArtifact types,
        /// because the replacement lambdas below call the original methods, and rewriting them
        /// would route each call back into itself. RuntimeOpcodes maps each opcode's 16-bit value
        /// to its OpCode, so raw IL bytes can be decoded without loading the method into Cecil.
        /// </summary>
        internal static void Install(ManualLogSource logger) { log = logger; foreach (Assembly assembly in new[]{typeof(Run).Assembly, typeof(DominionSourceHooks).Assembly}) foreach (Type type in assembly.GetTypes()) { if (type.ContainsGenericParameters || type.FullName!.StartsWith("HurricaneDifficulty.Dominion") || type.FullName.StartsWith("HurricaneDifficulty.Choice") || type.FullName.StartsWith("HurricaneDifficulty.AssemblyArtifact") || type.FullName == "RoR2.PickupDropTable" || type.FullName == "RoR2.PickupDropletController" || type.FullName == "RoR2.GenericPickupController" || type.FullName == "RoR2.PickupPickerController") continue; foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)) if (!method.ContainsGenericParameters && HasSourceCalls(method)) Hooks.Add(new ILHook(method, Rewrite)); } AddShrineStack += Shrine; DropRewards += Boss; Run.onRunDestroyGlobal += Clear; log.LogInfo($"Choice source hooks: methods={Hooks.Count}, generators={generators}, drops={drops}."); } private static readonly Dictionary<short, OpCode> RuntimeOpcodes = typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public).Where(f=>f.FieldType==typeof(OpCode)).Select(f=>(OpCode)f.GetValue(null)!).ToDictionary(op=>op.Value,op=>op);
        /// <summary>
        /// Walks raw IL bytes as a cheap filter, so that only methods that really call a target get
        /// an ILHook. A 0xfe prefix forms a two-byte opcode, for example 0xfe 0x01 becomes 0xfe01.
        /// Operand sizes are skipped by type; a switch with 3 targets skips 4 + 3*4 = 16 bytes. The
        /// name list must stay in step with IsTarget.
        /// </summary>
        private static bool HasSourceCalls(MethodInfo method) { byte[]? il = method.GetMethodBody()?.GetILAsByteArray(); if (il == null) return false; for (int at=0;at<il.Length;) { short value=il[at++]; if (value==0xfe) value=(short)(0xfe00|il[at++]); OpCode op=RuntimeOpcodes[value]; if (op.OperandType==OperandType.InlineMethod){var call=method.Module.ResolveMethod(BitConverter.ToInt32(il,at)); string name=call.DeclaringType?.FullName??""; if ((name=="RoR2.PickupDropTable" && (call.Name=="GeneratePickup"||call.Name=="GenerateDistinctPickups"||call.Name=="GenerateDrop"))||(name=="RoR2.PickupDropletController"&&call.Name=="CreatePickupDroplet")||(name=="RoR2.GenericPickupController"&&call.Name=="CreatePickup")||(name=="RoR2.PickupPickerController"&&call.Name=="GenerateOptionsFromDropTable")) return true;} at+=op.OperandType switch{OperandType.InlineNone=>0,OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar=>1,OperandType.InlineVar=>2,OperandType.InlineI8 or OperandType.InlineR=>8,OperandType.InlineSwitch=>4+BitConverter.ToInt32(il,at)*4,_=>4}; } return false; }
        /// <summary>
        /// Reverses Install in full, and Clear's argument is unused, so passing null is harmless.
        /// </summary>
        internal static void Uninstall() { Run.onRunDestroyGlobal-=Clear; AddShrineStack-=Shrine; DropRewards-=Boss; foreach(ILHook hook in Hooks) hook.Dispose(); Hooks.Clear(); Clear(null!); }
        /// <summary>
        /// Replaces the weak tables rather than emptying them, so no record from one run can leak
        /// into the next.
        /// </summary>
        private static void Clear(Run _){ sources=new(); optionPools=new(); UnknownTables.Clear(); }
        /// <summary>
        /// Collapses a component, or an entity state with an outer state machine, onto its
        /// GameObject, so that records made and looked up from different scripts on one object
        /// meet. Any other source, including the type-name string pushed for static methods, is its
        /// own key.
        /// </summary>
        private static object Key(object source)=> source is Component c?c.gameObject:source is EntityState s&&s.outer?s.outer.gameObject:source;
        /// <summary>
        /// Cecil-side twin of the check in HasSourceCalls; both lists must name the same methods or
        /// hooks will be created that rewrite nothing.
        /// </summary>
        private static bool IsTarget(Mono.Cecil.MethodReference method)=> method!=null&&(
            method.DeclaringType.FullName=="RoR2.PickupDropTable" && (method.Name=="GeneratePickup"||method.Name=="GenerateDistinctPickups"||method.Name=="GenerateDrop") ||
            method.DeclaringType.FullName=="RoR2.PickupDropletController"&&method.Name=="CreatePickupDroplet" ||
            method.DeclaringType.FullName=="RoR2.GenericPickupController"&&method.Name=="CreatePickup" ||
            method.DeclaringType.FullName=="RoR2.PickupPickerController"&&method.Name=="GenerateOptionsFromDropTable");
        /// <summary>
        /// Iterates over a copy because emitting inserts instructions. Each target call becomes a
        /// nop, which leaves its arguments on the stack. Then the source is pushed: "this" for
        /// reference-type instance methods, otherwise the declaring type's name. A delegate with
        /// the original parameters plus that source is called in its place. GenerateDistinctPickups
        /// records only entries appended past the old count, for example 2 existing plus 3 new
        /// records indices 2 to 4. Droplet overloads are told apart by first parameter and count,
        /// and any unknown overload throws.
        /// </summary>
        private static void Rewrite(ILContext il){ foreach(var instruction in il.Body.Instructions.ToArray()){ if(instruction.OpCode!=Mono.Cecil.Cil.OpCodes.Call&&instruction.OpCode!=Mono.Cecil.Cil.OpCodes.Callvirt)continue; if(instruction.Operand is not Mono.Cecil.MethodReference call||!IsTarget(call))continue; ILCursor cursor=new(il); instruction.OpCode=Mono.Cecil.Cil.OpCodes.Nop; instruction.Operand=null; cursor.Goto(instruction,MoveType.After); if(il.Method.HasThis&&!il.Method.DeclaringType.IsValueType) cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0); else cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldstr,il.Method.DeclaringType.FullName); if(call.Name=="GeneratePickup"){ cursor.EmitDelegate<Func<PickupDropTable,Xoroshiro128Plus,object,UniquePickup>>((table,rng,source)=>{var pickup=table.GeneratePickup(rng);Record(source,table,pickup);return pickup;}); generators++; } else if(call.Name=="GenerateDrop"){ cursor.EmitDelegate<Func<PickupDropTable,Xoroshiro128Plus,object,PickupIndex>>((table,rng,source)=>{var pickup=table.GenerateDrop(rng);Record(source,table,new(pickup));return pickup;}); generators++; } else if(call.Name=="GenerateDistinctPickups"){ cursor.EmitDelegate<Action<PickupDropTable,List<UniquePickup>,int,Xoroshiro128Plus,bool,object>>((table,destination,count,rng,canRepeat,source)=>{int first=destination.Count;table.GenerateDistinctPickups(destination,count,rng,canRepeat);for(int i=first;i<destination.Count;i++)Record(source,table,destination[i]);}); generators++; }
                else if(call.Name=="GenerateOptionsFromDropTable") { cursor.EmitDelegate<Func<int,PickupDropTable,Xoroshiro128Plus,object,PickupPickerController.Option[]>>((count,table,rng,source)=>{var options=PickupPickerController.GenerateOptionsFromDropTable(count,table,rng);if(ChoiceArtifactModule.DominionActive)optionPools.Add(options,ChoicePickupPools.Read(table));return options;}); generators++; }
                else if(call.Name=="CreatePickup") { cursor.EmitDelegate<DirectDrop>(ChoiceArtifactModule.CreateFromSource); drops++; }
                else{ string first=call.Parameters[0].ParameterType.FullName; int count=call.Parameters.Count; if(first=="RoR2.GenericPickupController/CreatePickupInfo") cursor.EmitDelegate<Action<GenericPickupController.CreatePickupInfo,Vector3,Vector3,object>>(ChoiceArtifactModule.DropFromSource); else if(first=="RoR2.PickupIndex") cursor.EmitDelegate<Action<PickupIndex,Vector3,Vector3,object>>((pickup,position,velocity,source)=>ChoiceArtifactModule.DropFromSource(Info(new(pickup),position),position,velocity,source)); else if(count==3) cursor.EmitDelegate<Action<UniquePickup,Vector3,Vector3,object>>((pickup,position,velocity,source)=>ChoiceArtifactModule.DropFromSource(Info(pickup,position),position,velocity,source)); else if(count==4) cursor.EmitDelegate<Action<UniquePickup,Vector3,Vector3,bool,object>>((pickup,position,velocity,duplicate,source)=>{var data=Info(pickup,position);data.duplicated=duplicate;ChoiceArtifactModule.DropFromSource(data,position,velocity,source);}); else if(count==5) cursor.EmitDelegate<Action<UniquePickup,Vector3,Vector3,bool,bool,object>>((pickup,position,velocity,duplicate,recycled,source)=>{var data=Info(pickup,position);data.duplicated=duplicate;data.recycled=recycled;ChoiceArtifactModule.DropFromSource(data,position,velocity,source);}); else throw new InvalidOperationException("Unsupported pickup call: "+call.FullName); drops++; }
            } }
        /// <summary>
        /// Wraps a bare pickup for droplet overloads that carry no CreatePickupInfo, using identity
        /// rotation.
        /// </summary>
        private static GenericPickupController.CreatePickupInfo Info(UniquePickup pickup,Vector3 position)=>new(){pickup=pickup,position=position,rotation=Quaternion.identity};
        private static void Record(object source, PickupDropTable table, UniquePickup pickup)
        {
            // Outside Dominion, generation is left unrecorded.
            if(!ChoiceArtifactModule.DominionActive)return;
            var normal=ChoicePickupPools.Read(table);
            // An empty result means the table's type could not be read. HashSet.Add returns false
            // on repeats, so the warning appears once per type, and no record is kept, so Resolve
            // falls through to its later cases.
            if(normal.Length==0){ if(UnknownTables.Add(table.GetType()))log.LogWarning($"Dominion: no readable weighted pool for {table.GetType().FullName}; retaining its native reward.");return; }
            Remember(source,pickup.pickupIndex,normal);
        }
        /// <summary>
        /// Keeps both the latest pool and a per-pickup entry; if two tables on one source yield the
        /// same pickup index, the later pool wins.
        /// </summary>
        internal static void Remember(object source, PickupIndex pickup, ChoicePickupPools.Entry[] pool)
        {
            var data=sources.GetOrCreateValue(Key(source));data.Last=pool;data.Pools[pickup]=pool;
        }
        internal static ChoicePickupPools.Entry[] Resolve(object source, GenericPickupController.CreatePickupInfo info)
        {
            // Lookup order: a conditional pool set by WithPool, then the pool recorded for this
            // exact pickup index, then for picker drops the source's most recent pool.
            if(source!=null&&sources.TryGetValue(Key(source),out var data)){ if(data.Conditional!=null)return data.Conditional; if(data.Pools.TryGetValue(info.pickup.pickupIndex,out var known))return known; if(info.pickerOptions!=null&&data.Last.Length>0)return data.Last; }
            // Option arrays are matched by identity, so only the exact array returned by
            // GenerateOptionsFromDropTable is found.
            if(info.pickerOptions!=null&&optionPools.TryGetValue(info.pickerOptions,out var selected))return selected;
            // Falls back to the chest's own table unless the pickup carries the DELUSION flag.
            if(info.chest && info.chest.dropTable && !info.artifactFlag.HasFlag(GenericPickupController.PickupArtifactFlag.DELUSION)) return ChoicePickupPools.Read(info.chest.dropTable);
            return Array.Empty<ChoicePickupPools.Entry>();
        }
        private static void Shrine(orig_AddShrineStack orig, ShrineChanceBehavior shrine, Interactor buyer)
        {
            if(!ChoiceArtifactModule.DominionActive){orig(shrine,buyer);return;}
            // Doll count is 0 when the buyer has no body or inventory, which keeps the normal
            // pool.
            var body=buyer?buyer.GetComponent<CharacterBody>():null;int dolls=body&&body.inventory?body.inventory.GetItemCountEffective(DLC2Content.Items.ExtraShrineItem):0;var pool=ShrinePool(shrine.dropTable,shrine.chanceDollDropTable,dolls);string source=$"{shrine.name}, buyer={(body?body.name:"null")}, dolls={dolls}";log.LogInfo($"Dominion shrine reward pool: source={source}, normal={(shrine.dropTable?shrine.dropTable.name:"null")}, bonus={(shrine.chanceDollDropTable?shrine.chanceDollDropTable.name:"null")}, candidates={pool.Length}, qualities=[{string.Join(",",pool.Select(e=>ChoicePickupPools.Category(e.Pickup)).Distinct())}].");
            // The shrine's conditional pool stays in place only for the duration of the original
            // call.
            WithPool(shrine,pool,()=>ChoiceArtifactModule.WithShrineRewardPool(pool,source,()=>orig(shrine,buyer))); }
        /// <summary>
        /// With a normal table, a bonus table and doll count 0 the result is the normal pool alone;
        /// with 3 it is normal plus bonus; with 7 or more it is the bonus pool only.
        /// </summary>
        internal static ChoicePickupPools.Entry[] ShrinePool(PickupDropTable normal, PickupDropTable bonus, int dolls)
        {
            var normalPool=ReadShrineTable(normal);
            if(!normal||!bonus||dolls<=0)return normalPool;
            var bonusPool=ReadShrineTable(bonus);
            return dolls>=7?bonusPool:normalPool.Concat(bonusPool).ToArray();
        }
        private static ChoicePickupPools.Entry[] ReadShrineTable(PickupDropTable table)
        {
            // An empty BasicPickupDropTable is regenerated against the current run first, so that
            // reading it does not return no candidates.
            if(table is BasicPickupDropTable basic&&basic.GetPickupCount()==0&&Run.instance)basic.RegenerateDropTable(Run.instance);
            return ChoicePickupPools.Read(table);
        }
        private static void Boss(orig_DropRewards orig, BossGroup boss)
        {
            if(!ChoiceArtifactModule.DominionActive) { orig(boss); return; }
            var pools=new List<ChoicePickupPools.Entry>();
            // Reflection yields null if the field is absent or of another type, and the null
            // checks below rely on that.
            var drops=typeof(BossGroup).GetField("bossDrops",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)?.GetValue(boss) as List<UniquePickup>;
            var tables=typeof(BossGroup).GetField("bossDropTables",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)?.GetValue(boss) as List<PickupDropTable>;
            // Boss-specific rewards count only if their chance is positive and there is at least
            // one drop or table.
            bool unlocked=boss.bossDropChance>0f&&(drops?.Count>0||tables?.Count>0);
            // The base pool is added unless boss rewards are certain. At chance 0.15 both pools
            // mix; at chance 1 with tables only boss pools remain. Without a drop table, each tier
            // 3 or tier 2 pickup gets weight 1.
            if(!unlocked||boss.bossDropChance<1f){if(boss.dropTable)pools.AddRange(ChoicePickupPools.Read(boss.dropTable));else pools.AddRange((boss.forceTier3Reward?Run.instance.availableTier3DropList:Run.instance.availableTier2DropList).Select(p=>new ChoicePickupPools.Entry(p,1f)));}
            if(unlocked)
            {
                // Boss tables take precedence over the fixed drop list.
                if(tables!=null&&tables.Count>0)foreach(var table in tables)pools.AddRange(ChoicePickupPools.Read(table));
                else if(drops!=null)pools.AddRange(drops.Select(p=>new ChoicePickupPools.Entry(p.pickupIndex,1f)));
            }
            // A fixed array is captured, so the logged pool and the one in use cannot differ.
            var snapshot=pools.ToArray();
            string source=boss.name;
            log.LogInfo($"Dominion boss reward pool: source={source}, chance={boss.bossDropChance}, tables=[{string.Join(",",(tables??[] ).Select(t=>t?t.name:"null"))}], candidates={snapshot.Length}, qualities=[{string.Join(",",snapshot.Select(e=>ChoicePickupPools.Category(e.Pickup)).Distinct())}].");
            WithPool(boss,snapshot,()=>ChoiceArtifactModule.WithBossRewardPool(snapshot,source,()=>orig(boss)));
        }
        internal static void WithPool(object source,ChoicePickupPools.Entry[] pool,Action action)
        {
            // Restores the previous conditional pool in finally, so nested calls on the same key
            // unwind in order and an exception cannot leave the pool set.
            var data=sources.GetOrCreateValue(Key(source));var old=data.Conditional;data.Conditional=pool;try{action();}finally{data.Conditional=old;}
        }
        /// <summary>
        /// A named delegate is needed because CreatePickup takes its info as an in parameter, which
        /// Func cannot express; CreateFromSource must match this signature.
        /// </summary>
        private delegate GenericPickupController DirectDrop(in GenericPickupController.CreatePickupInfo info,object source);
}
