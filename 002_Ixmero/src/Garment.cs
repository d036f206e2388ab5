using System;
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// One wearable item: the root of a wardrobe prefab under Resources/Wardrobe/&lt;room&gt;. Its
    /// skinned pieces carry a GarmentPart each; Wardrobe moves them onto the model's bones.
    /// </summary>
    public class Garment : MonoBehaviour
    {
        /// <summary>An extra bone made under the eye-aimed parent, for pieces to be skinned to.</summary>
        [Serializable]
        public struct Prop { public string name; public Vector3 pos; public Quaternion rot; public Vector3 scale; }

        public string label = "";
        /// <summary>Slot: cloth, top, bottom, hair, shoes or glasses; empty means cloth.</summary>
        public string kind = "";
        /// <summary>Room folder the item came from (female, male or all).</summary>
        public string room = "";
        /// <summary>Model names the item is made for; empty means every model of its room.</summary>
        public string[] fits = new string[0];
        /// <summary>Renderer names, or material/mesh name prefixes, of the model's own pieces it covers.</summary>
        public string[] hides = new string[0];
        /// <summary>Items that cannot be worn together with this one.</summary>
        public string[] clash = new string[0], swaps = new string[0];
        /// <summary>The slot may be left empty.</summary>
        public bool removable;
        /// <summary>Worn when its slot is empty.</summary>
        public bool starter;
        public bool tintable;
        public Color tint = Color.white;
        /// <summary>Donor bone of eye-fitted items; fitSpan and fitAnchor are the donor's eye span and eye midpoint in that bone.</summary>
        public string fitBone = "";
        public float fitSpan;
        public Vector3 fitAnchor;
        public Prop[] props = new Prop[0];
        /// <summary>Bone turns the model takes while the item is worn.</summary>
        public GarmentPose.Turn[] pose = new GarmentPose.Turn[0];
        /// <summary>Body triangles hidden under the item, made for a body of maskVerts vertices.</summary>
        public int[] bodyMask = new int[0];
        public int maskVerts;
    }
}
