// Stand-in for the game (RoR2.UI.LogBook), written from this plugin's calls.
using System;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2.UI.LogBook
{
    public enum EntryStatus
    {
        None,
        Unimplemented,
        Unencountered,
        Locked,
        Available,
        New,
    }

    public class Entry
    {
        public delegate EntryStatus GetStatusDelegate(in Entry entry, UserProfile viewerProfile);

        public delegate TooltipContent GetTooltipContentDelegate(in Entry entry, UserProfile viewerProfile, EntryStatus status);

        public string nameToken;
        public Color color;
        public Sprite iconSprite;
        public object extraData;
        public ViewablesCatalog.Node viewableNode;
        public GetStatusDelegate getStatusImplementation;
        public GetTooltipContentDelegate getTooltipContentImplementation;
    }

    public class CategoryDef
    {
        public string nameToken;
        public GameObject iconPrefab;
        public Func<UserProfile, Entry[]> buildEntries;
        public Action<GameObject, Entry, EntryStatus, UserProfile> initializeElementGraphics;
        public ViewablesCatalog.Node viewableNode;

        public Entry[] BuildEntries(UserProfile viewerProfile) => buildEntries?.Invoke(viewerProfile) ?? Array.Empty<Entry>();
    }

    // The logbook: its categories are static data that the game builds after its catalogs load (not simulated here).
    public class LogBookController : MonoBehaviour
    {
        public static CategoryDef[] categories = Array.Empty<CategoryDef>();
        public static bool IsStaticDataReady { get; set; }
        public static event Action OnViewablesRegistered;

        public static class CommonAssets
        {
            public static GameObject achievementEntryIcon = (GameObject)StandIn.AssetTable.Load("RoR2/Base/UI/AchievementEntryIcon.prefab", typeof(GameObject));
            public static Texture wipIcon;
            public static Texture lockIcon;
        }

        /// <summary>
        /// Here any non-null achievement can be selected, and expansionAvailability is never read.
        /// The game's method also checks that availability.
        /// </summary>
        public static bool CanSelectAchievementEntry(AchievementDef achievementDef, Dictionary<ExpansionDef, bool> expansionAvailability)
            => On.RoR2.UI.LogBook.LogBookController.CanSelectAchievementEntry_Hooks.Wrap((achievement, expansions) => achievement != null)(achievementDef, expansionAvailability);
    }
}
