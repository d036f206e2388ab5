// VRM part: a chosen VRM avatar is downloaded, loaded and shown, its body lives, dances, stands on a floor,
// is framed by the camera and its face follows the companion's. The .vrm files are made here (SharpGLTF),
// served by the brain stand-in as the avatar download host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Ixmero.Vrm;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Xunit;
using Accessor = SharpGLTF.Schema2.Accessor;
using ModelRoot = SharpGLTF.Schema2.ModelRoot;
using Node = SharpGLTF.Schema2.Node;
using G = SharpGLTF.Schema2;
using N = System.Numerics;
using Object = UnityEngine.Object;

namespace Ixmero.Tests
{
    public class VrmTests
    {
        const int Sunny = 1, Luna = 2;   // girl_sunny.vrm, girl_luna.vrm in IxmeroFace.Avatars
        /// <summary>
        /// The order is load-bearing. Index s of this array is morph target s in MakeVrm and is
        /// bound by preset i of the same index. So "mouth_a" pairs with "aa" or "a", and "fun"
        /// pairs with "relaxed" or "fun".
        /// </summary>
        static readonly string[] Shapes = { "mouth_a", "mouth_i", "mouth_u", "mouth_e", "mouth_o", "eyes_closed", "joy", "angry", "sorrow", "fun" };

        [Fact]
        public void ChosenAvatarIsDownloadedLoadedAndShown()
        {
            using var w = new World();
            using var b = Cdn(w, ("girl_sunny.vrm", MakeVrm(false)));
            var face = Boot(w, b);
            var notes = new List<string>();
            face.SwitchAvatar(Sunny);
            // Every note seen on each frame is collected because the note is cleared once the
            // avatar is ready. The download note can only be checked afterwards from this list.
            Assert.True(w.RunUntil(() => { notes.Add(IxmeroFace.VrmNote); return Worn() != null && Worn().Ready && IxmeroFace.VrmNote == ""; }));

            Assert.Contains(notes, n => n.StartsWith("качаю "));
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "avatars", "girl_sunny.vrm")));
            var vrm = Worn();
            Assert.Equal("girl_sunny", vrm.name);
            Assert.Equal("Head", vrm.Head.name);
            // There are ten shapes, one per entry of Shapes, all carried over from the morph
            // targets written by MakeVrm.
            Assert.Equal(10, vrm.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.blendShapeCount);
            Assert.True(vrm.GetComponent<Animator>().avatar.isHuman);
            Assert.True(w.Logged("girl_sunny.vrm скачан"));
        }

        [Fact]
        public void BrokenOrMissingFileIsReportedAndNotFetchedAgainAndAgain()
        {
            using var w = new World();
            // The bytes start like a glTF file but are not one, so the download succeeds and only
            // the load fails.
            using var b = Cdn(w, ("girl_sunny.vrm", Encoding.ASCII.GetBytes("glTF but not really a model")));
            var face = Boot(w, b);
            face.SwitchAvatar(Sunny);
            Assert.True(w.RunUntil(() => IxmeroFace.VrmNote.StartsWith("файл не читается")));
            // Two more seconds with the failure note unchanged, and a single download line in the
            // log, show that the broken file is not fetched again.
            w.Step(2f);
            Assert.StartsWith("файл не читается", IxmeroFace.VrmNote);
            Assert.Single(w.Log, l => l.Contains("girl_sunny.vrm скачан"));
            // A file that fails to load is not left in the avatar cache.
            Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "avatars", "girl_sunny.vrm")));

            face.SwitchAvatar(Luna);   // not on the download host
            Assert.True(w.RunUntil(() => IxmeroFace.VrmNote == "не скачался — проверь интернет"));
            // After a failed switch nothing is worn, not even the previously tried avatar.
            Assert.Null(Worn());
        }

        [Fact]
        public void BodyWalksWhileFreeAndStandsWhileBusy()
        {
            using var w = new World();
            using var b = Cdn(w, ("girl_sunny.vrm", MakeVrm(false)));
            var face = Boot(w, b);
            Wear(w, face, Sunny);
            var host = Object.FindFirstObjectByType<VrmHost>();

            // The generated model brings no clips of its own, so these counts reflect the body's
            // built-in animation set.
            Assert.True(w.Logged("[VRM] тело: походок 1, стоек 2"));
            Assert.Equal("WalkRelaxedStart", Playing(host));
            w.Step(0.2f);
            var mix = Get<AnimationMixerPlayable>(host, "_mix");
            // The clip started at boot, so after 0.2 s of a 0.35 s fade a linear ramp would give
            // about 0.57. The range also allows an eased curve.
            Assert.InRange(mix.GetInputWeight(0), 0.4f, 0.8f);          // fading in over 0.35 s
            // The two mixer inputs always sum to one while crossing, to three decimals.
            Assert.Equal(1f, mix.GetInputWeight(0) + mix.GetInputWeight(1), 3);
            w.Step(0.4f);
            Assert.Equal("WalkRelaxedLoop", Playing(host));
            w.Step(3f);
            Assert.Equal("WalkRelaxedLoop", Playing(host));              // the loop wraps at its end
            // After 3 s the loop's time is back inside its first 1.2 s, so it restarted rather
            // than running on.
            Assert.InRange(Get<AnimationClipPlayable[]>(host, "_slot")[Get<int>(host, "_cur")].GetTime(), 0, 1.2);

            face.Thinking = true;
            // Going busy passes through the walk's end clip, then Idle, then the talking stance,
            // in this order.
            Assert.True(w.RunUntil(() => Playing(host) == "WalkRelaxedEnd", 5f));
            Assert.True(w.RunUntil(() => Playing(host) == "Idle", 5f));
            Assert.True(w.RunUntil(() => Playing(host) == "StandTalk", 5f));
            face.Thinking = false;
            Assert.True(w.RunUntil(() => Playing(host) == "WalkRelaxedStart", 5f));
        }

        [Fact]
        public void DanceOnRequestWithMusicBallAndDimmedFloorThenLoopsWhileAsked()
        {
            using var w = new World();
            using var b = Cdn(w, ("girl_sunny.vrm", MakeVrm(false)));
            var face = Boot(w, b);
            Wear(w, face, Sunny);
            var host = Object.FindFirstObjectByType<VrmHost>();

            face.SetAction("dance", "started");
            w.Step(0.1f);
            Assert.Equal("DanceGraceful", Playing(host));
            // The show dance plays with music cued to its first piece, and the log line confirms
            // which piece.
            Assert.True(w.Logged("[ShowMusic] номер под кусок DanceGraceful_1"));
            Assert.True(Ball(host));
            // Floor divides the red channel by 0.16, so 0.16 here means red 0.0256, which is 16%
            // of the normal floor colour. A result of 1 means the normal colour.
            Assert.Equal(0.16f, Floor(host), 2);
            // Eight seconds later the show is over: the ball is removed, the floor is back to
            // full, and the walk resumes.
            w.Step(8f);
            Assert.False(Ball(host));
            Assert.Equal(1f, Floor(host), 2);
            Assert.StartsWith("WalkRelaxed", Playing(host));

            // A requested dance takes a style argument and keeps looping, here for 20 s, until
            // groove_stop arrives.
            face.SetAction("groove", "started", "хип-хоп");
            w.Step(0.1f);
            Assert.Equal("HipHopArms", Playing(host));
            Assert.False(Ball(host));                                   // a requested dance is plain
            w.Step(20f);
            Assert.Equal("HipHopArms", Playing(host));
            face.SetAction("groove_stop");
            w.Step(0.1f);
            Assert.StartsWith("WalkRelaxed", Playing(host));
        }

        [Fact]
        public void ShowIsPutAwayWhenAPlainDanceOrAnotherAvatarCutsIn()
        {
            using var w = new World();
            using var b = Cdn(w, ("girl_sunny.vrm", MakeVrm(false)), ("girl_luna.vrm", MakeVrm(true)));
            var face = Boot(w, b);
            Wear(w, face, Sunny);
            var host = Object.FindFirstObjectByType<VrmHost>();

            face.SetAction("dance", "started");
            w.Step(1f);
            // A plain dance requested mid-show ends the show at once: no ball and a full floor.
            face.SetAction("groove", "started", "хип-хоп");
            w.Step(0.1f);
            Assert.Equal("HipHopArms", Playing(host));
            Assert.False(Ball(host));
            Assert.Equal(1f, Floor(host), 2);

            face.SetAction("groove_stop");
            // The stop and a new show are sent in the same frame, and the show must still win.
            face.SetAction("dance", "started");
            w.Step(1f);
            Assert.True(Ball(host));
            // Switching avatars during a show also puts the ball away and restores the floor.
            Wear(w, face, Luna);
            Assert.False(Ball(host));
            Assert.Equal(1f, Floor(host), 2);
        }

        [Fact]
        public void FloorBeltRunsUnderTheWalkAndCameraFramesPictureAndDock()
        {
            using var w = new World();
            using var b = Cdn(w, ("girl_sunny.vrm", MakeVrm(false)));
            var face = Boot(w, b);
            var vrm = Wear(w, face, Sunny);
            var host = Object.FindFirstObjectByType<VrmHost>();
            // The floor sits at the height of the avatar's root, so the feet at y 0 of the model
            // stand on it.
            var floor = host.GetComponentsInChildren<Transform>().First(t => t.name == "Floor");
            Assert.Equal(vrm.transform.position.y, floor.position.y, 2);

            w.Step(1f);
            Assert.Equal("WalkRelaxedLoop", Playing(host));
            float run = Belt(host);
            w.Step(0.2f);
            // The belt offset is expected to move 1.15 * 0.2 / 0.4 = 0.575 in 0.2 s. Mathf.Repeat
            // folds a wrap past 1 back into 0..1, and the check holds to one decimal.
            Assert.Equal(1.15f * 0.2f / 0.4f, Mathf.Repeat(Belt(host) - run, 1f), 1);
            face.Thinking = true;
            Assert.True(w.RunUntil(() => Playing(host) == "Idle", 5f));
            run = Belt(host);
            w.Step(0.5f);
            // While standing idle the belt does not move at all.
            Assert.Equal(run, Belt(host));

            var cam = Camera.main;
            // This is the head's height in viewport space, where 0 is the bottom of the screen and
            // 1 is the top.
            float HeadAt() => cam.WorldToViewportPoint(vrm.Head.position).y;
            Assert.InRange(HeadAt(), 0.7f, 0.95f);                       // the whole body in view, head near the top
            face.PictureUp = true;
            w.Step(5f);
            Assert.InRange(HeadAt(), 0.05f, 0.5f);                       // the body below the raised picture
            face.PictureUp = false;
            face.SetStage(IxmeroFace.Stage.Chat);
            w.Step(5f);
            Assert.InRange(HeadAt(), 0.9f, 1.2f);                        // docked to the top of the screen
            // OnDesktop is static, so the finally block resets it and later tests do not start on
            // the desktop.
            Ixmero.DesktopWindow.OnDesktop = true;
            try { w.Step(5f); Assert.InRange(HeadAt(), 0.7f, 0.95f); }
            finally { Ixmero.DesktopWindow.OnDesktop = false; }
        }

        [Fact]
        public void FaceFollowsBlinksEmotionsAndSpeech()
        {
            using var w = new World();
            using var b = Cdn(w, ("girl_luna.vrm", MakeVrm(true)));
            var face = Boot(w, b);
            var vrm = Wear(w, face, Luna);
            var smr = vrm.GetComponentInChildren<SkinnedMeshRenderer>();
            // Looks up a blend shape by the name it got from the mesh's targetNames.
            float Shape(string s) => smr.GetBlendShapeWeight(smr.sharedMesh.GetBlendShapeIndex(s));

            // A blink is awaited for up to 10 s. The eyes must be fully shut (100) and open again
            // (0) 0.2 s later.
            Assert.True(w.RunUntil(() => Shape("eyes_closed") == 100f, 10f));
            w.Step(0.2f);
            Assert.Equal(0f, Shape("eyes_closed"));

            face.Emote("радость");
            w.Step(0.5f);
            // Half a second after the emotion the joy shape holds at 45, and other emotions stay
            // at 0. It is gone after 3 more seconds.
            Assert.Equal(45f, Shape("joy"), 1);
            Assert.Equal(0f, Shape("angry"));
            w.Step(3f);
            Assert.Equal(0f, Shape("joy"));

            var client = face.GetComponent<AgentClient>();
            // Text is sent only after the client has learned which brain it talks to.
            Assert.True(w.RunUntil(() => client.Brain != ""));
            client.SendText("Расскажи, как прошёл твой день");
            Assert.True(w.RunUntil(() => face.IsSpeaking));
            var vowels = new[] { "mouth_a", "mouth_i", "mouth_u", "mouth_e", "mouth_o" };
            float most = 0f;
            // The largest vowel weight seen on any frame of the reply is tracked until speech
            // ends.
            Assert.True(w.RunUntil(() => { most = Mathf.Max(most, vowels.Max(Shape)); return !face.IsSpeaking; }, 30f));
            Assert.InRange(most, 10f, 100f);
            w.Step(0.5f);
            // Half a second after speech the mouth is fully closed on every vowel.
            Assert.All(vowels, v => Assert.Equal(0f, Shape(v)));
        }

        [Fact]
        public void BothVrmVersionsFaceTheCameraAndMapTheirThumbsAlike()
        {
            using var w = new World();
            using var b = Cdn(w, ("girl_sunny.vrm", MakeVrm(false)), ("girl_luna.vrm", MakeVrm(true)));
            var face = Boot(w, b);
            foreach (int avatar in new[] { Sunny, Luna })
            {
                var vrm = Wear(w, face, avatar);
                var smr = vrm.GetComponentInChildren<SkinnedMeshRenderer>();
                // Vertex 4 is the nose, which MakeVrm places 0.12 in front of the face for either
                // version.
                var nose = smr.transform.TransformPoint(smr.sharedMesh.vertices[4]);
                var toCamera = Camera.main.transform.position - vrm.Head.position;
                // The nose must point towards the camera, so both the -Z facing 0.x file and the
                // +Z facing 1.0 file end up turned the same way.
                Assert.True(Vector3.Dot(nose - vrm.Head.position, toCamera) > 0, vrm.name + " turns its back to the camera");
                var animator = vrm.GetComponent<Animator>();
                // The first thumb joint is the 0.x proximal and the 1.0 metacarpal. Both must land
                // on Thumb1.L as Unity's LeftThumbProximal, with the next joint on Thumb2.L.
                Assert.Equal("Thumb1.L", animator.GetBoneTransform(HumanBodyBones.LeftThumbProximal)?.name);
                Assert.Equal("Thumb2.L", animator.GetBoneTransform(HumanBodyBones.LeftThumbIntermediate)?.name);
            }
        }

        // ---------- the program as a user runs it ----------

        /// <summary>The brain stand-in serving the given files as the avatar download host.</summary>
        static Brain Cdn(World w, params (string file, byte[] data)[] files)
        {
            // Files go under the world's home folder, so each test serves only its own avatars.
            var dir = Path.Combine(w.Home, "cdn");
            Directory.CreateDirectory(dir);
            foreach (var (file, data) in files) File.WriteAllBytes(Path.Combine(dir, file), data);
            return new Brain("--avatars", dir);
        }

        static IxmeroFace Boot(World w, Brain b)
        {
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", "download.avatar-cdn.example=" + b.Url);
            PlayerPrefs.SetString(AgentClient.BrainUrlKey, b.Url);
            // These fields are static and outlive a World, so they are reset here. Without this, a
            // leftover wish, time or note from an earlier test would carry over.
            IxmeroFace.BodyWant = ""; IxmeroFace.BodyWantAt = -99f; IxmeroFace.VrmNote = "";
            w.Boot();
            w.Step(0.1f);   // the face starts before the user picks an avatar
            return Object.FindFirstObjectByType<IxmeroFace>();
        }

        static VrmAvatar Worn() => Object.FindFirstObjectByType<VrmAvatar>();

        static VrmAvatar Wear(World w, IxmeroFace face, int avatar)
        {
            face.SwitchAvatar(avatar);
            string want = Path.GetFileNameWithoutExtension(IxmeroFace.Avatars[avatar].vrm);
            // The note is passed as the failure message, so a timeout shows why loading stopped.
            Assert.True(w.RunUntil(() => Worn() is VrmAvatar v && v.name == want && v.Ready && IxmeroFace.VrmNote == ""), IxmeroFace.VrmNote);
            w.Step(0.04f);   // the stage is set up on the next frame
            return Worn();
        }

        /// <summary>
        /// Reads a private instance field by reflection. A renamed field makes GetField return null
        /// and the call throws.
        /// </summary>
        static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>The clip the body is crossing to now.</summary>
        static string Playing(VrmHost host) => Get<AnimationClipPlayable[]>(host, "_slot")[Get<int>(host, "_cur")].GetAnimationClip()?.name;

        /// <summary>
        /// The ball is detected only by a transform named DiscoBall anywhere under the host.
        /// </summary>
        static bool Ball(VrmHost host) => host.GetComponentsInChildren<Transform>().Any(t => t.name == "DiscoBall");

        /// <summary>
        /// Inactive renderers are included (true), so a hidden floor or belt is still found.
        /// </summary>
        static Material Part(VrmHost host, string name)
            => host.GetComponentsInChildren<Renderer>(true).First(r => r.name == name).sharedMaterial;

        static float Floor(VrmHost host) => Part(host, "Floor").GetColor("_BaseColor").r / 0.16f;

        /// <summary>
        /// In Unity's _ST vectors x and y are scale and z and w are offset, so w is the belt's
        /// vertical scroll.
        /// </summary>
        static float Belt(VrmHost host) => Part(host, "Belt").GetVector("_BaseMap_ST").w;

        // ---------- a small VRM file ----------

        /// <summary>A humanoid with one mesh of ten blend shapes and a nose in front, as a VRM 0.x (facing -Z) or 1.0 (facing +Z) file.</summary>
        static byte[] MakeVrm(bool v1)
        {
            // f is the facing sign: +1 for a 1.0 file facing +Z and -1 for a 0.x file facing -Z.
            // It flips the nose depth and every side offset below.
            float f = v1 ? 1f : -1f;
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("Scene");
            // Vertices 0 to 3 are a 0.5 by 1.6 quad for the body. Vertex 4 is the nose, and 5 and
            // 6 flank it under the face.
            var pos = new[] { V(-.25f, 0, 0), V(.25f, 0, 0), V(.25f, 1.6f, 0), V(-.25f, 1.6f, 0), V(0, 1.5f, .12f * f), V(-.05f, 1.45f, 0), V(.05f, 1.45f, 0) };
            var mesh = model.CreateMesh("Body");
            var prim = mesh.CreatePrimitive();
            prim.SetVertexAccessor("POSITION", Art.Vectors(model, pos));
            // The indices make two triangles for the quad (0,1,2 and 0,2,3) and one nose triangle
            // (5,6,4).
            prim.SetIndexAccessor(Art.Indices(model, new[] { 0, 1, 2, 0, 2, 3, 5, 6, 4 }));
            for (int s = 0; s < Shapes.Length; s++)
            {
                var d = new N.Vector3[pos.Length];
                // Each shape moves only the nose, down by 0.01 times its number (0.01 for mouth_a
                // up to 0.10 for fun), so no two shapes are equal.
                d[4] = V(0, -0.01f * (s + 1), 0);
                prim.SetMorphTargetAccessors(s, new Dictionary<string, Accessor> { ["POSITION"] = Art.Vectors(model, d) });
            }
            // targetNames in the mesh extras give the morph targets the names in Shapes after
            // import.
            mesh.Extras = System.Text.Json.Nodes.JsonNode.Parse(new JObject { ["targetNames"] = new JArray(Shapes) }.ToString());
            var body = scene.CreateNode("Body");
            body.Mesh = mesh;

            var bones = new Dictionary<string, int>();
            // Makes a joint node offset from its parent and records the humanoid bone name against
            // the node's index. Those indices feed the humanoid map written below.
            Node Bone(Node parent, string bone, string name, float x, float y)
            {
                var n = parent != null ? parent.CreateNode(name) : scene.CreateNode(name);
                n.LocalMatrix = N.Matrix4x4.CreateTranslation(x, y, 0);
                bones[bone] = n.LogicalIndex;
                return n;
            }
            var hips = Bone(null, "hips", "Hips", 0, 0.9f);
            var chest = Bone(Bone(hips, "spine", "Spine", 0, 0.12f), "chest", "Chest", 0, 0.15f);
            Bone(Bone(chest, "neck", "Neck", 0, 0.2f), "head", "Head", 0, 0.08f);
            foreach (var (side, sx) in new[] { ("left", 1f), ("right", -1f) })
            {
                string s = side == "left" ? ".L" : ".R";
                // For a body facing -Z the sign flips, so its left hand still lies on its own left
                // side.
                float x = sx * f;   // a body facing +Z has its left hand at +X
                var hand = Bone(Bone(Bone(chest, side + "UpperArm", "UpperArm" + s, 0.18f * x, 0.15f), side + "LowerArm", "LowerArm" + s, 0.25f * x, 0), side + "Hand", "Hand" + s, 0.22f * x, 0);
                // The three thumb joints are named by version: 0.x counts proximal, intermediate
                // and distal, while 1.0 counts metacarpal, proximal and distal. The nodes are
                // called Thumb1 to Thumb3 either way.
                string[] thumb = v1 ? new[] { "Metacarpal", "Proximal", "Distal" } : new[] { "Proximal", "Intermediate", "Distal" };
                Bone(Bone(Bone(hand, side + "Thumb" + thumb[0], "Thumb1" + s, 0.03f * x, -0.02f), side + "Thumb" + thumb[1], "Thumb2" + s, 0.03f * x, 0), side + "Thumb" + thumb[2], "Thumb3" + s, 0.02f * x, 0);
                Bone(Bone(Bone(hips, side + "UpperLeg", "UpperLeg" + s, 0.1f * x, -0.05f), side + "LowerLeg", "LowerLeg" + s, 0, -0.4f), side + "Foot", "Foot" + s, 0, -0.4f);
            }

            // SharpGLTF validation is skipped so the model is written as built.
            var glb = model.WriteGLB(new G.WriteSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip }).ToArray();
            return WithJson(glb, root =>
            {
                if (v1)
                {
                    // This 1.0 preset list keeps the order of Shapes, so preset i binds morph
                    // target i at weight 1.0.
                    string[] preset = { "aa", "ih", "ou", "ee", "oh", "blink", "happy", "angry", "sad", "relaxed" };
                    root["extensionsUsed"] = new JArray("VRMC_vrm");
                    root["extensions"] = new JObject { ["VRMC_vrm"] = new JObject
                    {
                        ["specVersion"] = "1.0", ["meta"] = new JObject { ["name"] = "Luna" },
                        ["humanoid"] = new JObject { ["humanBones"] = new JObject(bones.Select(kv => new JProperty(kv.Key, new JObject { ["node"] = kv.Value }))) },
                        ["expressions"] = new JObject { ["preset"] = new JObject(preset.Select((p, i) => new JProperty(p, new JObject
                            { ["morphTargetBinds"] = new JArray(new JObject { ["node"] = body.LogicalIndex, ["index"] = i, ["weight"] = 1.0 }) }))) },
                    } };
                }
                else
                {
                    // This 0.x preset list also follows Shapes, but each group binds mesh 0 with a
                    // weight on a 0 to 100 scale.
                    string[] preset = { "a", "i", "u", "e", "o", "blink", "joy", "angry", "sorrow", "fun" };
                    root["extensionsUsed"] = new JArray("VRM");
                    root["extensions"] = new JObject { ["VRM"] = new JObject
                    {
                        ["meta"] = new JObject { ["title"] = "Sunny" },
                        ["humanoid"] = new JObject { ["humanBones"] = new JArray(bones.Select(kv => new JObject { ["bone"] = kv.Key, ["node"] = kv.Value })) },
                        ["blendShapeMaster"] = new JObject { ["blendShapeGroups"] = new JArray(preset.Select((p, i) => new JObject
                            { ["name"] = p.ToUpperInvariant(), ["presetName"] = p, ["binds"] = new JArray(new JObject { ["mesh"] = 0, ["index"] = i, ["weight"] = 100 }) })) },
                    } };
                }
            });
        }

        static N.Vector3 V(float x, float y, float z) => new N.Vector3(x, y, z);

        /// <summary>The .glb with its JSON chunk edited, the binary chunk kept.</summary>
        static byte[] WithJson(byte[] glb, Action<JObject> edit)
        {
            // In the GLB layout the JSON chunk length is stored at byte 12, after the 12-byte
            // header, and its text starts at byte 20.
            int len = BitConverter.ToInt32(glb, 12);
            var root = JObject.Parse(Encoding.UTF8.GetString(glb, 20, len));
            edit(root);
            var json = Encoding.UTF8.GetBytes(root.ToString(Newtonsoft.Json.Formatting.None));
            // The length is rounded up to a multiple of four, as GLB chunks need; for example 101
            // becomes 104.
            int padded = (json.Length + 3) & ~3;
            // Everything after the old JSON chunk is copied whole: the binary chunk together with
            // its own header.
            var bin = glb.AsSpan(20 + len).ToArray();
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            // The header is the magic, version 2 and a total length of 12 header bytes, 8
            // chunk-header bytes, the padded JSON and the copied binary.
            bw.Write(0x46546C67); bw.Write(2); bw.Write(20 + padded + bin.Length);
            bw.Write(padded); bw.Write(0x4E4F534A); bw.Write(json);
            // The JSON chunk is padded with spaces, so the text still parses.
            for (int i = json.Length; i < padded; i++) bw.Write((byte)' ');
            bw.Write(bin);
            bw.Flush();
            return ms.ToArray();
        }
    }
}
