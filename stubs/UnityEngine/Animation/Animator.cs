// Stand-in for Unity's Animator, Avatar and the humanoid description types: the avatar keeps the human
// bone map by name, the Animator finds those bones under itself. Poses come from playable graphs (Playables.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public static class HumanTrait
    {
        /// <summary>The human bone names in HumanBodyBones order, words split by spaces ("Left Upper Arm").</summary>
        public static readonly string[] BoneName = Names();
        static string[] Names()
        {
            var list = new List<string>();
            for (var b = HumanBodyBones.Hips; b < HumanBodyBones.LastBone; b++)
            {
                var s = new System.Text.StringBuilder();
                foreach (char c in b.ToString())
                {
                    if (char.IsUpper(c) && s.Length > 0) s.Append(' ');
                    s.Append(c);
                }
                list.Add(s.ToString());
            }
            return list.ToArray();
        }
    }

    public struct HumanLimit
    {
        public bool useDefaultValues;
    }

    public struct HumanBone
    {
        public string humanName, boneName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position, scale;
        public Quaternion rotation;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
    }

    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> m_bones = new Dictionary<HumanBodyBones, string>();
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public static class AvatarBuilder
    {
        static readonly HumanBodyBones[] Required =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
            HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
            HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm, HumanBodyBones.LeftHand, HumanBodyBones.RightHand,
        };

        /// <summary>Valid when every named human bone exists under the root and the required bones are all given.</summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var avatar = new Avatar { name = go.name };
            var names = new HashSet<string>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) names.Add(t.name);
            bool ok = true;
            // Only the human bone list is read: the skeleton poses, the limits and the twist,
            // stretch and feet-spacing values are ignored here, whereas Unity uses them to build
            // the avatar.
            foreach (var hb in humanDescription.human ?? new HumanBone[0])
            {
                string flat = (hb.humanName ?? "").Replace(" ", "");
                if (!Enum.TryParse(flat, true, out HumanBodyBones bone) || bone == HumanBodyBones.LastBone
                    || avatar.m_bones.ContainsKey(bone) || !names.Contains(hb.boneName ?? ""))
                {
                    Debug.LogError("[AvatarBuilder] human bone '" + hb.humanName + "' → '" + hb.boneName + "' is not in the hierarchy");
                    ok = false;
                    continue;
                }
                avatar.m_bones[bone] = hb.boneName;
            }
            foreach (var r in Required) if (!avatar.m_bones.ContainsKey(r)) ok = false;
            avatar.isValid = avatar.isHuman = ok;
            return avatar;
        }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>The transform of a human bone: the first node under this object carrying the avatar's bone name.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (avatar == null || !avatar.isHuman || !avatar.m_bones.TryGetValue(humanBoneId, out var n)) return null;
            foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }
    }
}
