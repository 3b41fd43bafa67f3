// Stand-in for the game (RoR2.SolusWeb, RoR2.SolusWingGrid), written from this plugin's calls.
using UnityEngine;

namespace RoR2.SolusWeb
{
    public class ChipSilhouette : MonoBehaviour
    {
        public Transform[] projectileMuzzleTransforms;
    }

    public class ChipAnimator : MonoBehaviour
    {
        public ChipSilhouette targetSilhouette;
    }
}

namespace RoR2.SolusWingGrid
{
    public class GridManager : MonoBehaviour
    {
        public static GridManager Instance { get; set; }
        public SolusGrid currentGrid;
    }

    public class SolusGrid : MonoBehaviour { }
}
