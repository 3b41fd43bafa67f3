/*
 * Holds the numeric rules and game hooks behind the Butian difficulties, together with run
 * diagnostics. ButianVariants registers ten difficulty variants whose catalog scaling comes from
 * DifficultyScalingRules, installs ButianAcceleration, and audits the result once the game has
 * loaded. ButianAcceleration rewrites the game's difficulty-coefficient methods through
 * ButianAccelerationIL, so that elapsed minutes become equivalent minutes of accelerating growth.
 * ButianVariantAvailability removes the variants from the lobby choice mask when their switch is
 * off. SettingsReportDiagnostics only logs config hashes and run-report items, and WideExperience
 * is a standalone big-number type.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using RoR2.Networking;
using RoR2.ConVar;
using UnityEngine;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using Mono.Cecil;
using UnityEngine.Networking;
using UnityEngine.UI;
using R2API;
using HG;
using System.Runtime.CompilerServices;

using UnityEngine.SceneManagement;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using BepInDependency = BepInEx.BepInDependency;
using System.IO;
using TMPro;
using RoR2.Stats;

using Path = System.IO.Path;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Globalization;
using System.Numerics;

using R2API.ContentManagement;

namespace HurricaneDifficulty {
    /// <summary>
    /// A nonnegative number stored as Mantissa × 2^Exponent, with the mantissa cut to at most
    /// PrecisionBits significant bits. One value can have several representations (mantissa 2 at
    /// exponent 0 equals mantissa 1 at exponent 1), so equality, ordering and hashing all go by
    /// value, not by the fields.
    /// </summary>
    internal readonly struct WideExperience : System.IEquatable<WideExperience>, System.IComparable<WideExperience> {
        internal const int PrecisionBits = 6400;
        internal const int MaxBytes = 801;
        internal readonly BigInteger Mantissa;
        internal readonly int Exponent;

        /// <summary>
        /// A zero or negative mantissa collapses to zero with exponent 0, so the type never holds a
        /// negative value. Excess low bits are shifted away and added to the exponent; for example,
        /// a 6410-bit mantissa loses 10 bits and the exponent grows by 10. The checked addition
        /// throws OverflowException instead of wrapping.
        /// </summary>
        internal WideExperience(BigInteger mantissa, int exponent = 0) {
            if (mantissa.Sign <= 0) {
                Mantissa = BigInteger.Zero;
                Exponent = 0;
                return;
            }
            int discard = Math.Max(0, Bits(mantissa) - PrecisionBits);
            Mantissa = mantissa >> discard;
            Exponent = checked(exponent + discard);
        }
        /// <summary>
        /// Counts significant bits from the little-endian byte array and skips high zero bytes such
        /// as a sign byte. For example, 5 gives [05] and 3 bits, 256 gives [00,01] and 8 + 1 = 9
        /// bits, and zero gives 0.
        /// </summary>
        private static int Bits(BigInteger value) {
            byte[] bytes = value.ToByteArray();
            int index = bytes.Length - 1;
            while (index > 0 && bytes[index] == 0) index--;
            int bits = index * 8;
            for (int v = bytes[index]; v != 0; v >>= 1) bits++;
            return bits;
        }
        /// <summary>
        /// 31/20 = 1.55, scaled up by 2^(PrecisionBits-1) and stored with the matching negative
        /// exponent, so the value is 1.55 at nearly full precision.
        /// </summary>
        internal static WideExperience Growth =>
            new WideExperience((BigInteger.One << (PrecisionBits - 1))
                * new BigInteger(31) / new BigInteger(20), -(PrecisionBits - 1));
        public static implicit operator WideExperience(BigInteger value) => new WideExperience(value);
        public static implicit operator WideExperience(ulong value) => new WideExperience(value);
        public static implicit operator WideExperience(int value) => new WideExperience(value);
        /// <summary>
        /// Aligns both operands to the larger exponent by right-shifting the other mantissa, so
        /// that operand's bits below that exponent are dropped before the sum.
        /// </summary>
        public static WideExperience operator +(WideExperience a, WideExperience b) {
            if (a.Mantissa.IsZero) return b;
            if (b.Mantissa.IsZero) return a;
            int exponent = Math.Max(a.Exponent, b.Exponent);
            return new WideExperience((a.Mantissa >> (exponent - a.Exponent))
                + (b.Mantissa >> (exponent - b.Exponent)), exponent);
        }
        /// <summary>
        /// A negative difference is clamped to zero by the constructor, so a - b with b greater
        /// than a gives zero.
        /// </summary>
        public static WideExperience operator -(WideExperience a, WideExperience b) {
            if (b.Mantissa.IsZero) return a;
            int exponent = Math.Max(a.Exponent, b.Exponent);
            return new WideExperience((a.Mantissa >> (exponent - a.Exponent))
                - (b.Mantissa >> (exponent - b.Exponent)), exponent);
        }
        /// <summary>
        /// The mantissas multiply exactly and the product is then trimmed back to PrecisionBits;
        /// the exponent sum is checked for overflow.
        /// </summary>
        public static WideExperience operator *(WideExperience a, WideExperience b) =>
            new WideExperience(a.Mantissa * b.Mantissa, checked(a.Exponent + b.Exponent));
        /// <summary>
        /// Integer division truncates the mantissa at its current exponent; for example, mantissa 7
        /// at exponent 0 divided by 2 gives 3. A zero divisor throws from BigInteger.
        /// </summary>
        public static WideExperience operator /(WideExperience value, int divisor) =>
            new WideExperience(value.Mantissa / divisor, value.Exponent);
        /// <summary>
        /// A negative exponent marks fraction bits, which are shifted off; mantissa 7 at exponent
        /// -1 (3.5) becomes 3. Values with a nonnegative exponent are already whole.
        /// </summary>
        internal WideExperience Floor() =>
            Exponent < 0 ? new WideExperience(Mantissa >> -Exponent) : this;
        /// <summary>
        /// Saturates at maximum. Below it, the value is shifted to a whole number, dropping any
        /// fraction, before it is narrowed to ulong.
        /// </summary>
        internal ulong Mirror(ulong maximum) {
            if (CompareTo(new WideExperience(maximum)) >= 0) return maximum;
            return (ulong)(Exponent >= 0 ? (Mantissa << Exponent)
                : (Mantissa >> -Exponent));
        }
        /// <summary>
        /// Gives numerator / denominator clamped to [0, 1]. A zero numerator gives 0, and a
        /// numerator at least as large as the denominator gives 1, which also covers a zero
        /// denominator. Otherwise each mantissa is cut to its top 53 bits, the precision of a
        /// double, and the dropped bits and the exponents are put back as a power of two.
        /// </summary>
        internal static float Ratio(WideExperience numerator, WideExperience denominator) {
            if (numerator.Mantissa.IsZero) return 0f;
            if (numerator.CompareTo(denominator) >= 0) return 1f;
            int leftDiscard = Math.Max(0, Bits(numerator.Mantissa) - 53);
            int rightDiscard = Math.Max(0, Bits(denominator.Mantissa) - 53);
            double left = (double)(numerator.Mantissa >> leftDiscard);
            double right = (double)(denominator.Mantissa >> rightDiscard);
            return (float)(left / right * Math.Pow(2d,
                (double)numerator.Exponent + leftDiscard - denominator.Exponent - rightDiscard));
        }
        /// <summary>
        /// With equal exponents the mantissas compare directly. Otherwise the position of the
        /// highest set bit (bit length plus exponent) decides, and only on a tie are both mantissas
        /// shifted to the smaller exponent for an exact comparison.
        /// </summary>
        public int CompareTo(WideExperience other) {
            if (Exponent == other.Exponent) return Mantissa.CompareTo(other.Mantissa);
            // When one side is zero, the comparison reduces to comparing the signs.
            if (Mantissa.IsZero || other.Mantissa.IsZero) return Mantissa.Sign.CompareTo(other.Mantissa.Sign);
            int magnitude = (Bits(Mantissa) + Exponent).CompareTo(Bits(other.Mantissa) + other.Exponent);
            if (magnitude != 0) return magnitude;
            int shared = Math.Min(Exponent, other.Exponent);
            return (Mantissa << (Exponent - shared)).CompareTo(other.Mantissa << (other.Exponent - shared));
        }
        public bool Equals(WideExperience other) => CompareTo(other) == 0;
        public override bool Equals(object obj) => obj is WideExperience value && Equals(value);
        /// <summary>
        /// Hashes the top-bit position and the leading 32 mantissa bits, so equal values with
        /// different representations agree. Mantissa 2 at exponent 0 and mantissa 1 at exponent 1
        /// both give position 2 and a top of 0x80000000.
        /// </summary>
        public override int GetHashCode() {
            if (Mantissa.IsZero) return 0;
            int bits = Bits(Mantissa);
            uint top = (uint)(bits >= 32 ? Mantissa >> (bits - 32) : Mantissa << (32 - bits));
            return unchecked((bits + Exponent) * 397 ^ (int)top);
        }
        public static bool operator ==(WideExperience a, WideExperience b) => a.Equals(b);
        public static bool operator !=(WideExperience a, WideExperience b) => !a.Equals(b);
        public static bool operator <(WideExperience a, WideExperience b) => a.CompareTo(b) < 0;
        public static bool operator >(WideExperience a, WideExperience b) => a.CompareTo(b) > 0;
        public static bool operator <=(WideExperience a, WideExperience b) => a.CompareTo(b) <= 0;
        public static bool operator >=(WideExperience a, WideExperience b) => a.CompareTo(b) >= 0;
    }

    /// <summary>
    /// Hooks used only for logging. Each hook calls the game's original and catches its own logging
    /// failures; a failed save is the one exception, and it is logged and rethrown.
    /// </summary>
    internal static class SettingsReportDiagnostics {
        private static ManualLogSource log;

        internal static void Install(ManualLogSource logger) {
            log = logger;
            On.RoR2.Console.SaveArchiveConVars += Save;
            On.RoR2.RunReport.PlayerInfo.Generate += Generate;
            On.RoR2.UI.GameEndReportPanelController.SetPlayerInfo += Display;
            RoR2Application.onLoad += Loaded;
        }

        internal static void Uninstall() {
            On.RoR2.Console.SaveArchiveConVars -= Save;
            On.RoR2.RunReport.PlayerInfo.Generate -= Generate;
            On.RoR2.UI.GameEndReportPanelController.SetPlayerInfo -= Display;
            RoR2Application.onLoad -= Loaded;
        }
        /// <summary>
        /// Returns the SHA-256 of the config file under the game's data folder as uppercase hex
        /// without dashes, or "missing" if the file is absent. Read errors reach the callers, which
        /// catch them.
        /// </summary>
        private static string ConfigFingerprint() {
            string path = Path.Combine(Application.dataPath, "Config", "config.cfg");
            if (!File.Exists(path)) return "missing";
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        private static void Loaded() {
            try {
                log.LogInfo("[SETTINGS-DIAG] loaded localConfigHash=" + ConfigFingerprint());
            } catch (Exception exception) {
                log.LogWarning("[SETTINGS-DIAG] read failed: " + exception.Message);
            }
        }

        /// <summary>
        /// The original save runs first, and any exception it throws is logged and rethrown
        /// unchanged. The hash is taken only after a successful save.
        /// </summary>
        private static void Save(On.RoR2.Console.orig_SaveArchiveConVars orig, RoR2.Console self) {
            log.LogInfo("[SETTINGS-DIAG] native save started");
            try {
                orig(self);
            } catch (Exception exception) {
                log.LogError($"[SETTINGS-DIAG] native save failed: {exception}");
                throw;
            }
            try {
                log.LogInfo($"[SETTINGS-DIAG] native save returned; localConfigHash={ConfigFingerprint()}, localProfile={LocalUserManager.GetFirstLocalUser()?.userProfile != null}");
            } catch (Exception exception) {
                log.LogWarning("[SETTINGS-DIAG] verification read failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Lists only positive stacks, as name=count, and uses the numeric index when the catalog
        /// has no definition for it.
        /// </summary>
        private static string Items(RoR2.RunReport.PlayerInfo info) =>
            string.Join(",", info.itemStacks.Select((count, index) => count <= 0 ? null
                : $"{ItemCatalog.GetItemDef((ItemIndex)index)?.name ?? index.ToString()}={count}")
                .Where(value => value != null));
        /// <summary>
        /// Compares the report with the live inventory for every catalog index, and counts indices
        /// past the end of the report array as mismatches. The report is returned as generated
        /// whether or not the check throws.
        /// </summary>
        private static RoR2.RunReport.PlayerInfo Generate(On.RoR2.RunReport.PlayerInfo.orig_Generate orig,
            PlayerCharacterMasterController player, GameEndingDef ending) {
            var info = orig(player, ending);
            try {
                var inventory = player.master.inventory;
                int mismatches = 0;
                for (int index = 0; index < ItemCatalog.itemCount; index++)
                    if (index >= info.itemStacks.Length ||
                        info.itemStacks[index] != inventory.CalculateEffectiveItemStacks((ItemIndex)index)) mismatches++;
                log.LogInfo($"[REPORT-DIAG] generated master={player.master.netId}, inventoryMismatch={mismatches}, items=[{Items(info)}]");
            } catch (Exception exception) {
                log.LogWarning("[REPORT-DIAG] generation check failed: " + exception.Message);
            }
            return info;
        }

        /// <summary>
        /// The panel is filled before anything is logged; a null report still goes to the original
        /// but is not logged.
        /// </summary>
        private static void Display(On.RoR2.UI.GameEndReportPanelController.orig_SetPlayerInfo orig,
            GameEndReportPanelController self, RoR2.RunReport.PlayerInfo info, int index) {
            orig(self, info, index);
            if (info == null) return;
            try {
                log.LogInfo($"[REPORT-DIAG] displayed playerIndex={index}, items=[{Items(info)}]");
            } catch (Exception exception) {
                log.LogWarning("[REPORT-DIAG] display check failed: " + exception.Message);
            }
        }
    }
    /// <summary>
    /// Patches both difficulty-coefficient methods so elapsed minutes pass through MapProgress. The
    /// site counters are written during patching and read by the variant audit.
    /// </summary>
    internal static class ButianAcceleration {
        internal static int ClassicSites, TowerSites;

        internal static void Install() {
            IL.RoR2.Run.RecalculateDifficultyCoefficentInternal += Classic;
            IL.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal += Tower;
        }
        /// <summary>
        /// At the rounded site the IL stack holds the unrounded minutes under the rounded ones.
        /// MapProgress consumes both values plus the run, so the game keeps its rounded value
        /// whenever the variant logic is off.
        /// </summary>
        private static void Classic(MonoMod.Cil.ILContext il) {
            ClassicSites = ButianAccelerationIL.Classic(il, (cursor, rounded) => {
                if (!rounded) { Emit(cursor); return; }
                cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<float, float, Run, float>>(MapProgress);
            });
        }
        private static void Tower(MonoMod.Cil.ILContext il) {
            TowerSites = ButianAccelerationIL.Tower(il, Emit);
        }
        private static void Emit(MonoMod.Cil.ILCursor cursor) {
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, Run, float>>(Progress);
        }
        private static float Progress(float minutes, Run run) => MapProgress(minutes, minutes, run);
        /// <summary>
        /// Returns the native minutes when there is no run, when the difficulty module is off, or
        /// when the difficulty is not a Butian variant (source scaling 0). Otherwise the raw
        /// minutes become equivalent minutes. For example, Butian scaling 2 with source 1 gives
        /// catalog rate 3, and 10 minutes become (2·10 + 0.5·1·100) / 3 ≈ 23.3.
        /// </summary>
        private static float MapProgress(float minutes, float nativeMinutes, Run run) {
            if (!run || !Config.ResonatorModules.DifficultiesActive) return nativeMinutes;
            float suffix = ButianVariants.SourceScaling(run.selectedDifficulty);
            if (suffix <= 0f) return nativeMinutes;
            float catalog = DifficultyScalingRules.CatalogScaling(Plugin.ButianScalingValue, suffix);
            return DifficultyScalingRules.EquivalentMinutes(minutes, Plugin.ButianScalingValue, suffix, catalog);
        }

        internal static void Uninstall() {
            IL.RoR2.Run.RecalculateDifficultyCoefficentInternal -= Classic;
            IL.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal -= Tower;
        }
    }

    internal static class ButianAccelerationIL {
        /// <summary>
        /// Finds every multiply by 1/60, the seconds-to-minutes step. When a Mathf.Floor call
        /// follows, a Dup before it keeps the unrounded value and the cursor steps past the call,
        /// leaving unrounded then rounded minutes on the stack for the callback. Any count other
        /// than two sites with one rounding throws, so the hook fails instead of partly patching a
        /// changed method.
        /// </summary>
        internal static int Classic(MonoMod.Cil.ILContext il, Action<MonoMod.Cil.ILCursor,bool> emit) {
            var cursor = new MonoMod.Cil.ILCursor(il);
            int sites = 0, rounded = 0;
            while (cursor.TryGotoNext(MonoMod.Cil.MoveType.After,
                i => i.MatchLdcR4(1f/60),
                i => i.OpCode == Mono.Cecil.Cil.OpCodes.Mul)) {
                bool isRounded = cursor.Next.MatchCallOrCallvirt("UnityEngine.Mathf", "Floor");
                if (isRounded) { cursor.Emit(Mono.Cecil.Cil.OpCodes.Dup); cursor.Index++; rounded++; }
                emit(cursor, isRounded);
                sites++;
            }
            if (sites != 2 || rounded != 1)
                throw new InvalidOperationException($"Butian acceleration: expected 2 minute calculations with 1 rounding site, got {sites}/{rounded}.");
            return sites;
        }
        /// <summary>
        /// Matches 1.5 × waveIndex converted to float and places the callback right after the
        /// multiply; exactly one site is expected.
        /// </summary>
        internal static int Tower(MonoMod.Cil.ILContext il, Action<MonoMod.Cil.ILCursor> emit) {
            var cursor = new MonoMod.Cil.ILCursor(il);
            if (!cursor.TryGotoNext(MonoMod.Cil.MoveType.After,
                i => i.MatchLdcR4(1.5f), i => i.MatchLdarg(0),
                i => i.MatchCallOrCallvirt("RoR2.InfiniteTowerRun", "get_waveIndex"),
                i => i.OpCode == Mono.Cecil.Cil.OpCodes.Conv_R4, i => i.OpCode == Mono.Cecil.Cil.OpCodes.Mul))
                throw new InvalidOperationException("Butian acceleration: missing native wave-to-minute conversion.");
            emit(cursor);
            return 1;
        }
    }

    internal static class ButianVariantAvailability {
        internal static void Install() {
            IL.RoR2.PreGameController.ResolveChoiceMask += FilterResolvedMask;
            Config.ResonatorModules.ButianVariantsEnabled.SettingChanged += Changed;
        }
        internal static void Uninstall() {
            IL.RoR2.PreGameController.ResolveChoiceMask -= FilterResolvedMask;
            Config.ResonatorModules.ButianVariantsEnabled.SettingChanged -= Changed;
        }
        /// <summary>
        /// Only the host in the lobby recomputes availability; a change made during a run or on a
        /// client triggers nothing here.
        /// </summary>
        private static void Changed(object sender, System.EventArgs args) {
            if (NetworkServer.active && !Run.instance && PreGameController.instance)
                PreGameController.instance.RecalculateModifierAvailability();
        }
        /// <summary>
        /// Inserts Filter just before the mask is published, so Filter takes the mask argument
        /// already on the stack and leaves its result in the same place.
        /// </summary>
        private static void FilterResolvedMask(MonoMod.Cil.ILContext il) {
            var cursor = new MonoMod.Cil.ILCursor(il);
            if (!cursor.TryGotoNext(MonoMod.Cil.MoveType.Before,
                i => i.MatchCallOrCallvirt<NetworkRuleChoiceMask>("SetRuleChoiceMask")))
                throw new InvalidOperationException("Butian visibility: native choice-mask publish call not found.");
            cursor.EmitDelegate<Func<RuleChoiceMask,RuleChoiceMask>>(Filter);
        }
        /// <summary>
        /// With the switch on, the mask passes through unchanged. With it off, each Difficulty rule
        /// choice that is a Butian variant is marked unavailable. A missing Difficulty rule leaves
        /// the mask untouched.
        /// </summary>
        internal static RuleChoiceMask Filter(RuleChoiceMask mask) {
            if (Config.ResonatorModules.ButianVariantsEnabled.Value) return mask;
            var rule = RuleCatalog.FindRuleDef("Difficulty");
            if (rule != null) foreach (var choice in rule.choices)
                if (ButianVariants.Contains(choice.difficultyIndex))
                    mask[choice.globalIndex] = false;
            return mask;
        }
    }

    internal static class ButianVariants {
        /// <summary>
        /// Source scaling is each variant's extra growth per minute; the difficulty's catalog
        /// scaling is derived from it through CatalogScaling.
        /// </summary>
        private static readonly Variant[] Variants = {
            new Variant("drizzle","Drizzle","细雨",1),
            new Variant("rainstorm","Rainstorm","暴雨",2),
            new Variant("monsoon","Monsoon","季风",3),
            new Variant("cyclone","Cyclone","气旋",Plugin.CycloneScalingValue),
            new Variant("hurricane","Hurricane","飓风",Plugin.HurricaneScalingValue),
            new Variant("tempest","Tempest","荒风",Plugin.TempestScalingValue),
            new Variant("cataclysm","Cataclysm","灾变",Plugin.CataclysmScalingValue),
            new Variant("solarstorm","Solar","日耀",Plugin.SolarStormScalingValue),
            new Variant("ruindustwind","Ruin","破灭",Plugin.RuinDustwindScalingValue),
            new Variant("infinite","Infinite","无限",Plugin.ButianScalingValue)
        };
        /// <summary>
        /// Index stays Invalid until Register runs, and the Invalid check stops those unregistered
        /// entries from matching.
        /// </summary>
        internal static bool Contains(DifficultyIndex index) =>
            index != DifficultyIndex.Invalid && Variants.Any(v => v.Index == index);
        /// <summary>
        /// Returns 0 for Invalid and for any difficulty that is not a variant, and MapProgress
        /// treats 0 as no acceleration.
        /// </summary>
        internal static float SourceScaling(DifficultyIndex index) {
            if (index != DifficultyIndex.Invalid) foreach (var variant in Variants)
                if (variant.Index == index) return variant.SourceScaling;
            return 0f;
        }
        /// <summary>
        /// Every suffix in Variants needs an entry here; an unknown suffix throws when the language
        /// strings are registered.
        /// </summary>
        private static string Flavor(Variant variant, bool chinese) {
            var flavour = variant.Suffix switch {
                "drizzle" => ("Above the heavens, even a drizzle grows heavier. Catch your breath while you still can.",
                              "天穹之上，细雨也会越下越急。趁现在，还来得及喘口气。"),
                "rainstorm" => ("The rainstorm has caught your trail. Show what you can do, or stay here forever.",
                                "暴雨追上了你的脚步。拿出你的本事，别让它把你留在这里。"),
                "monsoon" => ("For those still testing their limits. The monsoon has reached the heavens, and your time is running short.",
                              "为仍想挑战极限的玩家准备。季风已至天际，留给你的时间越来越少。"),
                "cyclone" => ("The winds tighten until the heavens turn. Find your footing. Keep going.",
                              "风势渐紧，连天穹也开始旋转。站稳，然后继续。"),
                "hurricane" => ("The storm has no eye, and the sky offers no shelter. Don't expect it to wait for you.",
                                "风暴无眼，天上也没有避风处。别指望它会等你。"),
                "tempest" => ("The wild wind never relents. It only grows fiercer. Let's see how long you last.",
                              "荒风永不停息，也愈发凶猛。看看你能撑到什么时候。"),
                "cataclysm" => ("All things must collapse. That day is coming faster now. You'd better find the exit first.",
                                "万物终将崩毁，而这一天正在加速到来。你最好先找到出口。"),
                "solarstorm" => ("The sun itself turns hostile. Every step skyward brings you closer.",
                                 "烈日亦成为敌人。步天而行，只会离它更近。"),
                "ruindustwind" => ("All things return to dust. Climb as high as you like. You will still come down.",
                                   "万物皆归于尘。走得再高，也只是晚一点落下。"),
                "infinite" => ("Beyond the heavens lie more heavens. The storm has no end. Can you really keep winning forever?",
                               "天外仍有天，风雨没有尽头。你真能一直赢下去吗？"),
                _ => throw new InvalidOperationException("Missing Butian flavor: " + variant.Suffix)
            };
            return chinese ? flavour.Item2 : flavour.Item1;
        }
        private static string Describe(Variant variant, bool chinese) =>
            Flavor(variant, chinese) + "\n\n" + (chinese
                ? "<style=cStack>>玩家生命值再生速度：<style=cIsHealth>-90%</style>\n" +
                  ">初始难度增长：<style=cIsHealth>+666%</style>\n" +
                    ">增长加速：<style=cIsHealth>每分钟增加一份" + variant.ReferenceName(true) + "的增长速度</style>\n" +
                    ">高级怪物出现门槛：<style=cIsHealth>原来的50%</style>\n" +
                    ">怪物技能冷却时间：<style=cIsHealth>-50%</style></style>"
                : "<style=cStack>>Player Health Regeneration: <style=cIsHealth>-90%</style>\n" +
                  ">Initial Difficulty Scaling: <style=cIsHealth>+666%</style>\n" +
                  ">Scaling Acceleration: <style=cIsHealth>Add one " + variant.ReferenceName(false) + " growth rate each minute</style>\n" +
                  ">High-tier Monster Threshold: <style=cIsHealth>50%</style>\n" +
                  ">Monster Skill Cooldowns: <style=cIsHealth>-50%</style></style>");
        /// <summary>
        /// Adds English and Simplified Chinese name and description strings for each variant.
        /// </summary>
        internal static void RegisterLanguage() {
            foreach (var variant in Variants) {
                LanguageAPI.Add(variant.NameToken, "Butian · " + variant.English, "en");
                LanguageAPI.Add(variant.NameToken, "步天·" + variant.Chinese, "zh-CN");
                LanguageAPI.Add(variant.DescriptionToken, Describe(variant,false), "en");
                LanguageAPI.Add(variant.DescriptionToken, Describe(variant,true), "zh-CN");
            }
        }
        /// <summary>
        /// Each variant gets its own DifficultyDef, copying Butian's colour and hard-mode flag and
        /// taking its catalog scaling from the variant. A failed registration throws and stops the
        /// remaining variants. ButianAcceleration is installed only after every variant has
        /// registered.
        /// </summary>
        internal static void Register(DifficultyDef butian, ManualLogSource log) {
            foreach (var variant in Variants) {
                var difficulty = new DifficultyDef(variant.Scaling,
                    variant.NameToken, string.Empty, variant.DescriptionToken, butian.color,
                    "BT_" + variant.Suffix, butian.countsAsHardMode);
                Sprite sprite = Plugin.LoadEmbeddedSprite(
                    "HurricaneDifficulty.Assets.butian_" + variant.Suffix + ".png", "texButian" + variant.English);
                variant.Index = DifficultyAPI.AddDifficulty(difficulty, sprite);
                if (variant.Index == DifficultyIndex.Invalid)
                    throw new InvalidOperationException("Could not register " + variant.NameToken);
                log.LogInfo($"Registered Butian {variant.English}: index={variant.Index}, initialScaling={Plugin.ButianScalingValue}, acceleration={variant.Acceleration} Drizzle rates/min, extraSpeedBonuses=False.");
            }
            ButianAcceleration.Install();
            // Runs once at game load and unsubscribes first. It checks that Invalid and Hard are
            // not Butian, and that each variant's catalog entry, icon, scaling, threshold,
            // cooldown multiplier and Difficulty rule choice match, along with both IL site
            // counts. Failures are only logged.
            void Audit() {
                RoR2Application.onLoad -= Audit;
                bool ok = !Plugin.IsButianDifficulty(DifficultyIndex.Invalid)
                       && !Plugin.IsButianDifficulty(DifficultyIndex.Hard);
                foreach (var variant in Variants) {
                    var difficultyDef = DifficultyCatalog.GetDifficultyDef(variant.Index);
                    var rule = RuleCatalog.FindRuleDef("Difficulty");
                    bool registered = difficultyDef != null && difficultyDef.countsAsHardMode == butian.countsAsHardMode
                       && difficultyDef.GetIconSprite() && Math.Abs(difficultyDef.scalingValue - variant.Scaling) < 0.0001f
                       && ButianAcceleration.ClassicSites == 2
                       && ButianAcceleration.TowerSites == 1
                       && Plugin.GetMonsterThreshold(variant.Index) == DifficultyScalingRules.AdvancedThreshold
                       && Plugin.IsButianDifficulty(variant.Index)
                       && Plugin.GetMonsterCooldownMultiplier(variant.Index) == 0.5f
                       && rule != null && rule.choices.Any(c => c.difficultyIndex == variant.Index);
                    ok &= registered;
                    log.LogInfo($"Butian variant audit: {variant.English}, registeredAndInherited={registered}, acceleration={variant.Acceleration}, classicSites={ButianAcceleration.ClassicSites}, towerSites={ButianAcceleration.TowerSites}.");
                }
                if (!ok) log.LogError("Butian variant catalog/rules audit failed.");
            }
            RoR2Application.onLoad += Audit;
        }
        private sealed class Variant {
            internal readonly string Suffix, English, Chinese;
            internal readonly float SourceScaling;
            internal float Scaling => DifficultyScalingRules.CatalogScaling(Plugin.ButianScalingValue, SourceScaling);
            internal string Acceleration => SourceScaling.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            /// <summary>
            /// Three suffixes use a longer reference name in descriptions; every other variant
            /// reuses its short name.
            /// </summary>
            internal string ReferenceName(bool chinese) => Suffix switch {
                "solarstorm" => chinese ? "太阳风暴" : "Solar Storm",
                "ruindustwind" => chinese ? "破灭尘风" : "Ruin Dustwind",
                "infinite" => chinese ? "步天" : "Butian",
                _ => chinese ? Chinese : English
            };
            internal string NameToken => "BUTIAN_" + Suffix.ToUpperInvariant() + "_DIFFICULTY_NAME";
            internal string DescriptionToken => "BUTIAN_" + Suffix.ToUpperInvariant() + "_DIFFICULTY_DESCRIPTION";
            /// <summary>
            /// Written once by Register; read by Contains, SourceScaling and the audit.
            /// </summary>
            internal DifficultyIndex Index = DifficultyIndex.Invalid;
            internal Variant(string suffix,string english,string chinese,float sourceScaling) {
                Suffix=suffix; English=english; Chinese=chinese; SourceScaling=sourceScaling;
            }
        }
    }

    internal static class DifficultyScalingRules {
        internal const float CycloneThreshold = 0.85f;
        internal const float HurricaneThreshold = 0.7f;
        internal const float AdvancedThreshold = 0.5f;

        /// <summary>
        /// Catalog rate of a variant is butianScaling × (1 + suffix / 2); for example, Butian 2
        /// with suffix 1 gives 3.
        /// </summary>
        internal static float CatalogScaling(float butianScaling, float suffixScaling) =>
            butianScaling * (1f + suffixScaling / 2f);

        /// <summary>
        /// Integral of a rate that starts at butian and rises by suffix each minute: butian·t +
        /// suffix·t²/2. With butian 2, suffix 1 and 10 minutes this is 20 + 50 = 70.
        /// </summary>
        internal static double AccumulatedProgress(double minutes, double butian, double suffix) =>
            (butian * minutes) + (0.5 * suffix * minutes * minutes);

        /// <summary>
        /// Gives the minutes that reach the same accumulated progress at the constant catalog rate,
        /// for example 70 / 3 ≈ 23.3. Non-positive, NaN or infinite minutes and non-positive rates
        /// pass through unchanged, and the result is capped at float.MaxValue.
        /// </summary>
        internal static float EquivalentMinutes(float minutes, float butian, float suffix,
            float catalogScaling) {
            if (minutes <= 0f || float.IsNaN(minutes) || float.IsInfinity(minutes)
                || suffix <= 0f || catalogScaling <= 0f) return minutes;
            return (float)Math.Min(float.MaxValue, AccumulatedProgress(minutes, butian, suffix) / catalogScaling);
        }

        /// <summary>
        /// Computes scaling × 50 − 100, rounded to two decimals; scaling 3 gives 50.
        /// </summary>
        internal static double Adjustment(float scaling) =>
            Math.Round(scaling * 50.0 - 100.0, 2);

        /// <summary>
        /// Divides the credit by the threshold; credit 100 with threshold 0.5 gives 200.
        /// </summary>
        internal static float AffordabilityCredit(float actualCredit, float threshold) =>
            actualCredit / threshold;
    }
}
