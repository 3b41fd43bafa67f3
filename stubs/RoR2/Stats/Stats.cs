// Stand-in for the game (RoR2.Stats), written from this plugin's calls.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2.Stats
{
    public enum StatRecordType
    {
        Sum,
        Max,
        Newest,
    }

    public enum StatDataType
    {
        ULong,
        Double,
    }

    // Registered stats, found again by name; a stat's index is its place in every stat sheet.
    public class StatDef
    {
        private static readonly List<StatDef> allStatDefs = new List<StatDef>();
        private static readonly Dictionary<string, StatDef> nameToStatDef = new Dictionary<string, StatDef>();

        public delegate string DisplayValueFormatterDelegate(ref StatField statField);

        public int index;
        public string name;
        public StatRecordType recordType;
        public StatDataType dataType;

        internal static int statCount => allStatDefs.Count;

        public static StatDef Find(string statName) => statName != null && nameToStatDef.TryGetValue(statName, out StatDef def) ? def : null;

        /// <summary>
        /// pointValue and displayValueFormatter are dropped in this stub. The game's StatDef keeps
        /// both.
        /// </summary>
        public static StatDef Register(string name, StatRecordType recordType, StatDataType dataType, double pointValue, DisplayValueFormatterDelegate displayValueFormatter = null)
        {
            StatDef def = new StatDef { index = allStatDefs.Count, name = name, recordType = recordType, dataType = dataType };
            allStatDefs.Add(def);
            nameToStatDef[name] = def;
            return def;
        }
    }

    // A stat kept per body: one StatDef per body name, registered on first use.
    public class PerBodyStatDef
    {
        public static readonly PerBodyStatDef totalTimeAlive = new PerBodyStatDef("totalTimeAlive", StatRecordType.Sum, StatDataType.Double);

        private readonly string prefix;
        private readonly StatRecordType recordType;
        private readonly StatDataType dataType;

        private PerBodyStatDef(string prefix, StatRecordType recordType, StatDataType dataType)
        {
            this.prefix = prefix;
            this.recordType = recordType;
            this.dataType = dataType;
        }

        internal StatDef FindStatDef(string bodyName)
        {
            string statName = prefix + "." + bodyName;
            return StatDef.Find(statName) ?? StatDef.Register(statName, recordType, dataType, 0.0);
        }
    }

    public struct StatField
    {
        public ulong ulongValue;
        public double doubleValue;
    }

    // One value per registered stat; grows when stats are registered after it was made.
    public class StatSheet
    {
        public StatField[] fields = new StatField[0];

        public StatSheet() { EnsureFields(); }

        private void EnsureFields()
        {
            if (fields.Length < StatDef.statCount) Array.Resize(ref fields, StatDef.statCount);
        }

        private bool Valid(StatDef statDef)
        {
            if (statDef == null || statDef.index < 0) return false;
            EnsureFields();
            return statDef.index < fields.Length;
        }

        public ulong GetStatValueULong(StatDef statDef) => Valid(statDef) ? fields[statDef.index].ulongValue : 0UL;

        public double GetStatValueDouble(StatDef statDef)
        {
            if (!Valid(statDef)) return 0.0;
            return statDef.dataType == StatDataType.Double ? fields[statDef.index].doubleValue : fields[statDef.index].ulongValue;
        }

        public double GetStatValueDouble(PerBodyStatDef perBodyStatDef, string bodyName) => GetStatValueDouble(perBodyStatDef.FindStatDef(bodyName));

        public void PushStatValue(StatDef statDef, ulong statValue)
        {
            if (!Valid(statDef)) return;
            ref StatField field = ref fields[statDef.index];
            switch (statDef.recordType)
            {
                case StatRecordType.Sum: field.ulongValue += statValue; break;
                case StatRecordType.Max: field.ulongValue = Math.Max(field.ulongValue, statValue); break;
                default: field.ulongValue = statValue; break;
            }
        }

        public void PushStatValue(StatDef statDef, double statValue)
        {
            if (!Valid(statDef)) return;
            ref StatField field = ref fields[statDef.index];
            switch (statDef.recordType)
            {
                case StatRecordType.Sum: field.doubleValue += statValue; break;
                case StatRecordType.Max: field.doubleValue = Math.Max(field.doubleValue, statValue); break;
                default: field.doubleValue = statValue; break;
            }
        }
    }

    // A player master's stats: one stat sheet for the current run.
    public class PlayerStatsComponent : NetworkBehaviour
    {
        public StatSheet currentStats = new StatSheet();
    }
}
