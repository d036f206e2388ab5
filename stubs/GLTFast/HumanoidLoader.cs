// Stand-in for UniVRM's UniHumanoid.HumanoidLoader: a human description from a bone map, built by the Unity stand-in's AvatarBuilder.
using System.Collections.Generic;
using UnityEngine;

namespace UniHumanoid
{
    public static class HumanoidLoader
    {
        /// <summary>Human bones from the map, skeleton from every node under root as it is posed now.</summary>
        public static Avatar BuildHumanAvatarFromMap(Transform root, IEnumerable<(Transform, HumanBodyBones)> map)
        {
            var human = new List<HumanBone>();
            foreach (var (t, bone) in map)
                human.Add(new HumanBone { humanName = HumanTrait.BoneName[(int)bone], boneName = t.name,
                                          limit = new HumanLimit { useDefaultValues = true } });
            var skeleton = new List<SkeletonBone>();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                skeleton.Add(new SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale });
            return AvatarBuilder.BuildHumanAvatar(root.gameObject,
                new HumanDescription { human = human.ToArray(), skeleton = skeleton.ToArray() });
        }
    }
}
