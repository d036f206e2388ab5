/*
 * Declares the data shapes the face component and the orb code share. AvatarDef is an immutable
 * record whose shorter constructors each forward to the next, filling in defaults. Its last
 * constructor makes a VRM entry: no resource, always full body, and a single Original look.
 * OrbPreset is a plain serializable preset whose Copy gives an independent instance.
 */
using System;
using UnityEngine;

namespace Ixmero
{
public partial class IxmeroFace : MonoBehaviour
{
    public enum Look { White, NeonGrid, NeonNoGrid, Original, WhiteGlow, Code }

    public readonly struct AvatarDef
    {
        public readonly string resource, label, vrm; public readonly Look[] looks; public readonly string[] dances;
        public readonly bool fullBody, female; public readonly float frameScale, frameLift;
        public readonly string animationSet;
        /// <summary>
        /// Reads the first entry of looks, so every AvatarDef needs at least one look; an empty
        /// params list makes this throw.
        /// </summary>
        public Look look => looks[0];
        /// <summary>
        /// The shorter overloads leave animationSet null, frameLift 0.06 and frameScale 1.
        /// </summary>
        public AvatarDef(string resource, string label, bool fullBody, string[] dances, bool female, params Look[] looks)
            : this(resource, label, fullBody, dances, female, null, looks) { }
        public AvatarDef(string resource, string label, bool fullBody, string[] dances, bool female, string animationSet, params Look[] looks)
            : this(resource, label, fullBody, dances, female, animationSet, 0.06f, looks) { }
        public AvatarDef(string resource, string label, bool fullBody, string[] dances, bool female, string animationSet, float frameLift, params Look[] looks)
            : this(resource, label, fullBody, dances, female, animationSet, frameLift, 1f, looks) { }
        public AvatarDef(string resource, string label, bool fullBody, string[] dances, bool female, string animationSet, float frameLift, float frameScale, params Look[] looks)
        { this.resource = resource; this.label = label; this.fullBody = fullBody; this.vrm = null; this.looks = looks;
          this.female = female; this.dances = dances; this.animationSet = animationSet; this.frameLift = frameLift; this.frameScale = frameScale; }
        /// <summary>
        /// The VRM form ignores looks from the caller and always uses Original, with the same lift
        /// and scale defaults as the chained constructors.
        /// </summary>
        public AvatarDef(string label, string vrm, bool female, string[] dances)
        { resource = null; this.label = label; fullBody = true; this.vrm = vrm; looks = new[] { Look.Original }; this.female = female; this.dances = dances; animationSet = null; frameLift = 0.06f; frameScale = 1f; }
    }

    /// <summary>
    /// Each part pairs an id with a weight; the params array is stored as given, not copied.
    /// </summary>
    public struct Expr { public string name; public (string id, float w)[] parts; public Expr(string n, params (string, float)[] p) { name = n; parts = p; } }
    readonly struct Pose
    {
        public readonly float jaw, speed;
        public readonly (string name, float w)[] parts;
        public Pose(float jaw, float speed, params (string name, float w)[] parts) { this.jaw = jaw; this.speed = speed; this.parts = parts; }
    }

    public enum Stage { Voice, Typing, Chat, Show }

    sealed class WireData { public Vector3[] v, nrm, pick, near; public BoneWeight[] w; public Vector2[] bary; public Vector4[] seeds; }

    struct Shape { public SkinnedMeshRenderer smr; public int idx; }
}

[Serializable]
public class OrbPreset
{
    public string id = "";
    public string name = "";
    /// <summary>
    /// Orbs.Apply clamps this into range and draws retired forms as form 0.
    /// </summary>
    public int form;                        // 0..19
    public string core = "#8A5CFF", glow = "#FF59D8", back = "#0C0520";
    public float speed = 1, density = 1, reach = 1, spin = 0.4f, glowAmt = 1;
    /// <summary>
    /// A field-by-field copy; every field is a string or a number, so the copy shares nothing that
    /// can be changed in place.
    /// </summary>
    public OrbPreset Copy()             // копия — чтоб правка своих не меняла живой
        => new OrbPreset { id = id, name = name, form = form, core = core, glow = glow, back = back,
            speed = speed, density = density, reach = reach,
            spin = spin, glowAmt = glowAmt };
}
}
