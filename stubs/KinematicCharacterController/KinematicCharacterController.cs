// Stand-in for KinematicCharacterController, written from this plugin's calls.
using UnityEngine;

namespace KinematicCharacterController
{
    public abstract class BaseMoverController : MonoBehaviour { }

    public class PhysicsMover : MonoBehaviour
    {
        public Rigidbody Rigidbody;
        public BaseMoverController MoverController;

        public void ValidateData()
        {
            Rigidbody = GetComponent<Rigidbody>();
            if (Rigidbody) Rigidbody.isKinematic = true;
        }

        // Non-public instance Awake: the plugin hooks it by reflection.
        private void Awake() => ValidateData();
    }

    // The capsule the motor keeps: SetCapsuleDimensions writes it through to the CapsuleCollider.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public float CapsuleRadius = 0.5f;
        public float CapsuleHeight = 2f;
        public float CapsuleYOffset = 1f;
        public float MaxStepHeight = 0.5f;
        public float MinRequiredStepDepth = 0.1f;
        public float MaxStableDistanceFromLedge = 0.5f;
        public float GroundDetectionExtraDistance;
        public float CurrentCapsuleRadius => Capsule ? Capsule.radius : CapsuleRadius;

        private void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            SetCapsuleDimensions(CapsuleRadius, CapsuleHeight, CapsuleYOffset);
        }

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius;
            CapsuleHeight = Mathf.Max(height, radius * 2f);
            CapsuleYOffset = yOffset;
            if (!Capsule) return;
            Capsule.radius = CapsuleRadius;
            Capsule.height = CapsuleHeight;
            Capsule.center = new Vector3(0f, CapsuleYOffset, 0f);
        }

        /// <summary>
        /// Only the transform moves, and SetRotation works the same way: bypassInterpolation is
        /// ignored here, while in KinematicCharacterController it also resets the motor's internal
        /// simulation state and, when true, skips interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void SetRotation(Quaternion rotation, bool bypassInterpolation = true) => transform.rotation = rotation;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            SetPosition(position, bypassInterpolation);
            SetRotation(rotation, bypassInterpolation);
        }

        /// <summary>
        /// Empty in this stub. In KinematicCharacterController it rebuilds the collidable layer
        /// mask from the physics collision matrix.
        /// </summary>
        public void RebuildCollidableLayers() { }
    }
}
