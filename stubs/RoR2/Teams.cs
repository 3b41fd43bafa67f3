// Stand-in for the game's RoR2 assembly (teams), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Lunar = 3,
        Void = 4,
    }

    public class TeamDef
    {
        public string nameToken;
        public int softCharacterLimit;
        public float friendlyFireScaling;
        public GameObject levelUpEffect;
        public string levelUpSound;
    }

    // Holds the game's teams and those that R2API's TeamsAPI adds through Register.
    public static class TeamCatalog
    {
        private static readonly Dictionary<TeamIndex, TeamDef> defs = new Dictionary<TeamIndex, TeamDef>();

        public static void Register(TeamIndex teamIndex, TeamDef teamDef) => defs[teamIndex] = teamDef;

        public static TeamDef GetTeamDef(TeamIndex teamIndex) => defs.TryGetValue(teamIndex, out TeamDef def) ? def : null;
    }

    public struct TeamMask
    {
        public ulong mask;

        public static TeamMask all => new TeamMask { mask = ulong.MaxValue };

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (int)teamIndex < 64 && (mask & (1UL << (int)teamIndex)) != 0;

        public void AddTeam(TeamIndex teamIndex)
        {
            global::On.RoR2.TeamMask.orig_AddTeam body = (ref TeamMask self, TeamIndex index) =>
            {
                if (index >= 0 && (int)index < 64) self.mask |= 1UL << (int)index;
            };
            global::On.RoR2.TeamMask.AddTeam_Hooks.Wrap(body)(ref this, teamIndex);
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && (int)teamIndex < 64) mask &= ~(1UL << (int)teamIndex);
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask result = all;
            result.RemoveTeam(TeamIndex.Neutral);
            result.RemoveTeam(teamIndex);
            return result;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] membersByTeam = new List<TeamComponent>[64];
        private static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembersByTeam = new ReadOnlyCollection<TeamComponent>[64];
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new ReadOnlyCollection<TeamComponent>(new List<TeamComponent>());

        private TeamIndex _teamIndex = TeamIndex.None;
        private bool registered;

        public CharacterBody body;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                TeamIndex old = _teamIndex;
                if (registered) Unregister(old);
                _teamIndex = value;
                if (registered) Register(value);
                OnChangeTeam(value);
            }
        }

        private static List<TeamComponent> ListFor(TeamIndex teamIndex)
        {
            int i = (int)teamIndex;
            if (i < 0 || i >= membersByTeam.Length) return null;
            if (membersByTeam[i] == null)
            {
                membersByTeam[i] = new List<TeamComponent>();
                readOnlyMembersByTeam[i] = new ReadOnlyCollection<TeamComponent>(membersByTeam[i]);
            }
            return membersByTeam[i];
        }

        private void Register(TeamIndex team)
        {
            List<TeamComponent> list = ListFor(team);
            if (list != null && !list.Contains(this)) list.Add(this);
        }

        private void Unregister(TeamIndex team)
        {
            ListFor(team)?.Remove(this);
        }

        private void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            registered = true;
            Register(_teamIndex);
        }

        private void OnDisable()
        {
            registered = false;
            Unregister(_teamIndex);
        }

        public void OnChangeTeam(TeamIndex newTeamIndex) =>
            global::On.RoR2.TeamComponent.OnChangeTeam_Hooks.Wrap((self, index) => { })(this, newTeamIndex);

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
            global::On.RoR2.TeamComponent.GetTeamMembers_Hooks.Wrap(index =>
            {
                ListFor(index);
                int i = (int)index;
                return i >= 0 && i < readOnlyMembersByTeam.Length ? readOnlyMembersByTeam[i] : noMembers;
            })(teamIndex);

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            TeamComponent team = gameObject.GetComponent<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class TeamManager : NetworkBehaviour
    {
        public static TeamManager instance { get; set; }

        public static readonly uint naturalLevelCap = 99;
        public static readonly ulong hardExpCap = ulong.MaxValue / 2;

        private readonly Dictionary<TeamIndex, ulong> experience = new Dictionary<TeamIndex, ulong>();
        private readonly Dictionary<TeamIndex, uint> levels = new Dictionary<TeamIndex, uint>();

        private void OnEnable() { if (!instance) instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        // Experience needed for a level: 20 for level 2, growing by the game's 1.55 ratio.
        public static ulong GetExperienceForLevel(uint level)
        {
            if (level <= 1) return 0;
            double total = 0, step = 20;
            for (uint l = 2; l <= level; l++) { total += step; step *= 1.55; }
            return total >= hardExpCap ? hardExpCap : (ulong)total;
        }

        public static uint FindLevelForExperience(ulong experience)
        {
            uint level = 1;
            while (level < naturalLevelCap && GetExperienceForLevel(level + 1) <= experience) level++;
            return level;
        }

        public uint FindLevelForBeadExperience(ulong experience) => FindLevelForExperience(experience);

        public static int AdjustCostForLongstandingSolitude(CostTypeIndex costType, int cost, CharacterBody activator) => cost;

        public ulong GetTeamExperience(TeamIndex team) => experience.TryGetValue(team, out ulong xp) ? xp : 0;

        public uint GetTeamLevel(TeamIndex team) =>
            global::On.RoR2.TeamManager.GetTeamLevel_Hooks.Wrap((self, t) => self.levels.TryGetValue(t, out uint level) ? level : 1u)(this, team);

        public void GiveTeamExperience(TeamIndex team, ulong amount) =>
            global::On.RoR2.TeamManager.GiveTeamExperience_Hooks.Wrap((self, t, a) =>
            {
                ulong current = self.GetTeamExperience(t);
                ulong next = current + a < current ? hardExpCap : Math.Min(hardExpCap, current + a);
                self.SetTeamExperience(t, next);
            })(this, team, amount);

        public void GiveTeamMoney(TeamIndex team, uint amount) =>
            global::On.RoR2.TeamManager.GiveTeamMoney_TeamIndex_uint_Hooks.Wrap((self, t, a) =>
            {
                foreach (TeamComponent member in TeamComponent.GetTeamMembers(t))
                {
                    CharacterMaster master = member && member.body ? member.body.master : null;
                    if (master) master.money += a;
                }
            })(this, team, amount);

        /// <summary>
        /// This stub only stores the experience and the level worked out from it. The game's method
        /// also runs its team level-up handling when the level rises, and that never happens here.
        /// </summary>
        private void SetTeamExperience(TeamIndex team, ulong amount) =>
            global::On.RoR2.TeamManager.SetTeamExperience_Hooks.Wrap((self, t, a) =>
            {
                self.experience[t] = a;
                self.levels[t] = FindLevelForExperience(a);
            })(this, team, amount);

        public void SetTeamLevel(TeamIndex team, uint level) =>
            global::On.RoR2.TeamManager.SetTeamLevel_Hooks.Wrap((self, t, l) =>
            {
                self.experience[t] = GetExperienceForLevel(l);
                self.levels[t] = l;
            })(this, team, level);
    }
}
