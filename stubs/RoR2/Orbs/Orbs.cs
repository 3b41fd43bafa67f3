// Stand-in for the game (RoR2.Orbs), written from this plugin's calls.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class Orb { }

    public class LightningOrb : Orb
    {
        public float procCoefficient = 1f;
        public LightningType lightningType;

        public enum LightningType
        {
            Ukulele,
            Tesla,
            BFG,
            HuntressGlaive,
            CaptainDefenseMatrix,
            BrilliantBehemoth,
        }
    }

    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; set; }
        private readonly List<Orb> orbs = new List<Orb>();

        private void Awake() { instance = this; }

        /// <summary>
        /// Orbs are only kept here; the game also flies them to their targets.
        /// </summary>
        public void AddOrb(Orb orb) => On.RoR2.Orbs.OrbManager.AddOrb_Hooks.Wrap((self, o) => { if (o != null) self.orbs.Add(o); })(this, orb);
    }
}
