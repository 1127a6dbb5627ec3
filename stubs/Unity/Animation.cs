// Stand-in for UnityEngine's animation types: Animator (avatar, controller, GetBoneTransform), Avatar
// (which transform plays each human bone), HumanBodyBones, HumanPose and HumanPoseHandler (keeps the
// pose of a root: 95 muscles, body position and rotation), RuntimeAnimatorController and Animation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        LeftUpperLeg = 1, RightUpperLeg = 2, LeftFoot = 5, RightFoot = 6
    }

    public partial class Avatar : Object
    {
        // Stand-in only: the name of the transform under the animator that plays each bone (what
        // Unity builds from a HumanDescription); whoever builds the model fills it.
        public readonly Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();
    }

    public partial class RuntimeAnimatorController : Object { }

    public partial class Animation : Behaviour { }

    public partial class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        // This player plays no animation clips, so there is no root motion to apply.
        public void ApplyBuiltinRootMotion() { }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            avatar != null && avatar.humanBones.TryGetValue(humanBoneId, out string bone) ? Find(transform, bone) : null;

        static Transform Find(Transform t, string bone)
        {
            if (t.name == bone)
                return t;
            foreach (Transform child in t)
            {
                Transform found = Find(child, bone);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public partial struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public partial class HumanPoseHandler
    {
        const int MuscleCount = 95;
        // The pose belongs to the root, so every handler of one root sees the same pose.
        static readonly ConditionalWeakTable<Transform, HumanPose[]> poses = new ConditionalWeakTable<Transform, HumanPose[]>();
        readonly HumanPose[] kept;

        public HumanPoseHandler(Avatar avatar, Transform root) =>
            kept = poses.GetValue(root, r => new[] { new HumanPose { bodyRotation = Quaternion.identity, muscles = new float[MuscleCount] } });

        // The pose lives in managed memory here, so there is nothing to free.
        public void Dispose() { }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles == null || humanPose.muscles.Length != MuscleCount)
                humanPose.muscles = new float[MuscleCount];
            kept[0].muscles.CopyTo(humanPose.muscles, 0);
            humanPose.bodyPosition = kept[0].bodyPosition;
            humanPose.bodyRotation = kept[0].bodyRotation;
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles == null || humanPose.muscles.Length != MuscleCount)
                throw new ArgumentException("HumanPose.muscles needs " + MuscleCount + " values");
            humanPose.muscles.CopyTo(kept[0].muscles, 0);
            kept[0].bodyPosition = humanPose.bodyPosition;
            kept[0].bodyRotation = humanPose.bodyRotation;
        }
    }
}
