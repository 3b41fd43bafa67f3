// Stand-in for the game (small RoR2 types A..L), written from this plugin's calls.
using System;
using HG;
using HG.GeneralSerializer;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public enum HullClassification { Human = 0, Golem = 1 }

    [Flags]
    public enum HullMask { Human = 1 << HullClassification.Human, Golem = 1 << HullClassification.Golem }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    // The Mithrix ultimate's wave patterns.
    public class BrotherUltPattern : ScriptableObject
    {
        public GameObject projectilePrefab;
        public int waveProjectileCount = 12;
        public float waveYawOffset;
    }

    public static class BrotherUltUtils
    {
        public struct BrotherUltContext
        {
            public GameObject owner;
            public bool useOriginOverride;
            public Vector3 originOverride;
        }

        // Projectiles are not simulated: evaluating a pattern fires nothing.
        public static void EvaluatePattern(BrotherUltPattern pattern, BrotherUltContext context) { }
    }

    // Serialized field values that the game applies to a state type's static fields.
    public class EntityStateConfiguration : ScriptableObject
    {
        public SerializableSystemType targetType;
        public SerializedFieldCollection serializedFieldsCollection;

        public void ApplyStaticConfiguration() { }
    }

    public class CharacterSelectBarController : MonoBehaviour
    {
        public struct SurvivorPickInfo
        {
            public LocalUser localUser;
            public SurvivorDef pickedSurvivor;
        }

        [Serializable]
        public class SurvivorPickEvent : UnityEvent<SurvivorPickInfo> { }

        public SurvivorPickEvent onSurvivorPicked = new SurvivorPickEvent();

        public void PickIcon(SurvivorDef survivorDef, LocalUser localUser) =>
            onSurvivorPicked.Invoke(new SurvivorPickInfo { localUser = localUser, pickedSurvivor = survivorDef });
    }

    public class EclipseDifficultyMedalDisplay : MonoBehaviour
    {
        [SerializeField] private int eclipseLevel;
    }
}
