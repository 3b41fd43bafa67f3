// Stand-in for the game (RoR2.CameraModes), written from this plugin's calls.
using System.Collections.Generic;
using RoR2.Networking;
using UnityEngine;

namespace RoR2
{
    // src names these types as `CameraModes.CameraModeBase` etc. from code that only has `using RoR2;`,
    // which resolves when CameraModes is a type of RoR2 holding them (a namespace would not be imported).
    public static class CameraModes
    {
        public abstract class CameraModeBase
        {
            // One instance data object per installed camera rig.
            private readonly Dictionary<object, object> camToRawInstanceData = new Dictionary<object, object>();

            public void OnInstall(CameraRigController cameraRigController) { camToRawInstanceData[cameraRigController ?? (object)this] = CreateInstanceData(cameraRigController); }

            public void OnUninstall(CameraRigController cameraRigController) { camToRawInstanceData.Remove(cameraRigController ?? (object)this); }

            public object FindInstanceData(CameraRigController cameraRigController)
            {
                camToRawInstanceData.TryGetValue(cameraRigController ?? (object)this, out object data);
                return data;
            }

            protected abstract object CreateInstanceData(CameraRigController cameraRigController);

            public abstract void ApplyLookInput(ref CameraModeContext context, ref ApplyLookInputArgs args);

            public abstract void MatchState(ref CameraModeContext context, ref CameraState cameraStateToMatch);

            public struct CameraInfo
            {
                public CameraRigController cameraRigController;
            }

            public struct TargetInfo
            {
                public GameObject target;
                public CharacterBody body;
                public InputBankTest inputBank;
                public bool isViewerControlled;
                public NetworkUser networkUser;
                public NetworkedViewAngles networkedViewAngles;
            }

            public struct CameraModeContext
            {
                public CameraInfo cameraInfo;
                public TargetInfo targetInfo;
            }

            public struct ApplyLookInputArgs
            {
                public Vector2 lookInput;
            }
        }

        // The player's camera: a viewer-controlled target turns the view by the look input; otherwise
        // the view follows the target's aim (or its synced view angles).
        public class CameraModePlayerBasic : CameraModeBase
        {
            public class InstanceData
            {
                public float pitch;
                public float yaw;
            }

            protected override object CreateInstanceData(CameraRigController cameraRigController) => new InstanceData();

            public override void ApplyLookInput(ref CameraModeContext context, ref ApplyLookInputArgs args)
            {
                if (!(FindInstanceData(context.cameraInfo.cameraRigController) is InstanceData data)) return;
                if (context.targetInfo.isViewerControlled)
                {
                    data.yaw += args.lookInput.x;
                    data.pitch = Mathf.Clamp(data.pitch - args.lookInput.y, -89f, 89f);
                }
                else if (context.targetInfo.inputBank)
                {
                    Vector3 aim = context.targetInfo.inputBank.aimDirection;
                    data.yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                    data.pitch = -Mathf.Atan2(aim.y, Mathf.Sqrt(aim.x * aim.x + aim.z * aim.z)) * Mathf.Rad2Deg;
                }
            }

            public override void MatchState(ref CameraModeContext context, ref CameraState cameraStateToMatch)
            {
                if (!(FindInstanceData(context.cameraInfo.cameraRigController) is InstanceData data)) return;
                Vector3 euler = cameraStateToMatch.rotation.eulerAngles;
                data.pitch = euler.x > 180f ? euler.x - 360f : euler.x;
                data.yaw = euler.y;
            }
        }
    }
}
