/*
 * Tests the face: an Art fixture writes a small rigged glTF head into a temporary folder placed
 * first among the resource folders, so booting a World loads it as the face model. Each test
 * boots, finds IxmeroFace and steps frames, then reads blend-shape weights, child objects,
 * PlayerPrefs keys and log lines. A restart is imitated by Host.Reset followed by another Boot on
 * the same World, which checks what settings survive. Art is created before World and so disposed
 * after it, which keeps the folder in place while the world may still read from it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using N = System.Numerics;
using Object = UnityEngine.Object;
using Camera = UnityEngine.Camera;

namespace Ixmero.Tests
{
    /// <summary>
    /// A face model the way a user adds one: face_source.glb (a head on a CC skeleton, CC4 morph names)
    /// in a temp Resources folder put first in Host.ResourceFolders.
    /// </summary>
    sealed class Art : IDisposable
    {
        /// <summary>
        /// The index in this array is the morph target index in the mesh. The names are stored in
        /// the mesh's extras as targetNames, which is where the importer takes blend-shape names
        /// from. The last two use a different naming scheme from the rest, and the emote test
        /// relies on that.
        /// </summary>
        public static readonly string[] Morphs =
        {
            "eye_blink_l", "eye_blink_r", "eye_squint_inner_l", "eye_squint_inner_r", "eye_widen_l", "eye_widen_r",
            "eye_look_left_l", "eye_look_left_r", "eye_look_right_l", "eye_look_right_r", "eye_look_up_l", "eye_look_up_r",
            "eye_look_down_l", "eye_look_down_r", "eye_cheek_raise_l", "eye_cheek_raise_r", "brow_raise_in_l", "brow_raise_in_r",
            "brow_raise_outer_l", "brow_raise_outer_r", "brow_down_l", "brow_down_r", "jaw_open", "mouth_corner_pull_l",
            "mouth_corner_pull_r", "mouth_corner_up_l", "mouth_corner_up_r", "mouth_stretch_l", "mouth_stretch_r",
            "mouth_lips_purse_ul", "mouth_lips_purse_ur", "mouth_lips_purse_dl", "mouth_lips_purse_dr", "mouth_lips_press_l",
            "mouth_lips_press_r", "nose_nostril_dilate_l", "nose_nostril_dilate_r", "neck_throat_inhale", "neck_throat_exhale",
            "Mouth_Frown_L", "Mouth_Frown_R",
        };
        /// <summary>
        /// A fresh GUID per instance keeps fixtures from different tests out of each other's
        /// folders.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ixmero-art-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The resource name can include a folder, as in "kevin/kevin", so the directory created is
        /// the file's own, not just Dir.
        /// </summary>
        public Art(string resource = "face_source")
        {
            var file = Path.Combine(Dir, resource + ".glb");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, Glb());
            // Inserting at index 0 makes this folder win over any other folder holding a resource
            // of the same name.
            Host.ResourceFolders.Insert(0, Dir);
        }

        public void Dispose()
        {
            Host.ResourceFolders.Remove(Dir);
            // Only an IOException from the delete is swallowed, so a folder that cannot be removed
            // does not fail the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        static byte[] Glb()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("Scene");
            // Each bone is a translation relative to its parent, so heights add up. The hip sits
            // at 1, waist 1.1, Spine01 1.2, Spine02 1.35, neck 1.5 and head 1.6.
            Node At(Node parent, string name, float x, float y, float z)
            {
                var n = parent.CreateNode(name);
                n.LocalMatrix = N.Matrix4x4.CreateTranslation(x, y, z);
                return n;
            }
            var root = scene.CreateNode("RL_BoneRoot");
            var hip = At(root, "CC_Base_Hip", 0, 1f, 0);
            var spine = At(At(At(hip, "CC_Base_Waist", 0, 0.1f, 0), "CC_Base_Spine01", 0, 0.1f, 0), "CC_Base_Spine02", 0, 0.15f, 0);
            var head = At(At(spine, "CC_Base_NeckTwist01", 0, 0.15f, 0), "CC_Base_Head", 0, 0.1f, 0);
            At(head, "CC_Base_JawRoot", 0, 0.02f, 0.02f);
            // x is 1 for the left side and -1 for the right, mirroring every bone across the x
            // axis. Eyes sit at x = ±0.032.
            foreach (var (s, x) in new[] { ("L", 1f), ("R", -1f) })
            {
                At(head, $"CC_Base_{s}_Eye", 0.032f * x, 0.07f, 0.085f);
                // The arm offsets add up to 0.69 from the spine, and each hand is 1.47 high (1.35
                // + 0.12). The fingers are 0.08 further out, separated only in z.
                var hand = At(At(At(At(spine, $"CC_Base_{s}_Clavicle", 0.08f * x, 0.12f, 0), $"CC_Base_{s}_Upperarm", 0.1f * x, 0, 0),
                    $"CC_Base_{s}_Forearm", 0.26f * x, 0, 0), $"CC_Base_{s}_Hand", 0.25f * x, 0, 0);
                foreach (var (f, z) in new[] { ("Index1", 0.025f), ("Mid1", 0f), ("Pinky1", -0.03f) }) At(hand, $"CC_Base_{s}_{f}", 0.08f * x, 0, z);
                // The thigh is at 0.95 and the foot 0.87 lower, about 0.08 above the floor.
                At(At(hip, $"CC_Base_{s}_Thigh", 0.1f * x, -0.05f, 0), $"CC_Base_{s}_Foot", 0, -0.87f, 0);
            }

            // The head: a small sphere round (0, 1.66, 0) over a box of a body from the floor up, all
            // of it skinned to the head bone.
            var pos = new System.Collections.Generic.List<N.Vector3>();
            var idx = new System.Collections.Generic.List<int>();
            const int rings = 6, segs = 8;
            // With 6 rings and 8 segments this makes 7 rows of 8 vertices, 56 in all. The poles
            // repeat one point 8 times. The radius is 0.1 across and 0.12 up, round y = 1.66.
            for (int r = 0; r <= rings; r++)
                for (int g = 0; g < segs; g++)
                {
                    double th = Math.PI * r / rings, ph = 2 * Math.PI * g / segs;
                    pos.Add(new N.Vector3((float)(0.1 * Math.Sin(th) * Math.Sin(ph)), 1.66f + (float)(0.12 * Math.Cos(th)), (float)(0.1 * Math.Sin(th) * Math.Cos(ph))));
                }
            for (int r = 0; r < rings; r++)
                for (int g = 0; g < segs; g++)
                {
                    // Each quad joins ring r to ring r + 1, and % segs wraps the last segment back
                    // to the first. That gives 6 × 8 × 2 = 96 triangles.
                    int a = r * segs + g, b = r * segs + (g + 1) % segs;
                    idx.AddRange(new[] { a, a + segs, b, b, a + segs, b + segs });
                }
            int box = pos.Count;
            // The bits of k pick the corner: bit 0 gives x = ±0.15, bit 1 gives y = 0 or 1.5, bit
            // 2 gives z = ±0.1.
            for (int k = 0; k < 8; k++) pos.Add(new N.Vector3((k & 1) == 0 ? -0.15f : 0.15f, (k & 2) == 0 ? 0f : 1.5f, (k & 4) == 0 ? -0.1f : 0.1f));
            // The 24 numbers are six faces of four corners each, grouped by k / 4. Each face is
            // split into the triangles f0 f1 f2 and f0 f2 f3. That adds 12 triangles, for 108 and
            // 324 indices in all.
            foreach (var q in new[] { 0, 1, 3, 2, 4, 6, 7, 5, 0, 4, 5, 1, 2, 3, 7, 6, 0, 2, 6, 4, 1, 5, 7, 3 }.Select((v, k) => (v, k)).GroupBy(t => t.k / 4))
            {
                var f = q.Select(t => box + t.v).ToArray();
                idx.AddRange(new[] { f[0], f[1], f[2], f[0], f[2], f[3] });
            }
            var mesh = model.CreateMesh("CC_Base_Body");
            var prim = mesh.CreatePrimitive();
            prim.DrawPrimitiveType = SharpGLTF.Schema2.PrimitiveType.TRIANGLES;
            prim.SetVertexAccessor("POSITION", Vectors(model, pos.ToArray()));
            // every vertex on joint 0: four ushort zeros in a ulong
            prim.SetVertexAccessor("JOINTS_0", Vectors(model, new ulong[pos.Count], EncodingType.UNSIGNED_SHORT));
            // UnitX gives each vertex its full weight on the first of its four joints, which is
            // the head.
            prim.SetVertexAccessor("WEIGHTS_0", Vectors(model, pos.Select(_ => N.Vector4.UnitX).ToArray()));
            prim.SetIndexAccessor(Indices(model, idx.ToArray()));
            for (int m = 0; m < Morphs.Length; m++)
            {
                // Every target moves every vertex up by 0.001 to 0.003 (by i % 3) and forward by
                // 0.0005 × (m % 5). No target is empty: morph 0 moves vertex 4 by (0, 0.002, 0).
                var d = pos.Select((p, i) => new N.Vector3(0, 0.001f * (1 + i % 3), 0.0005f * (m % 5))).ToArray();
                prim.SetMorphTargetAccessors(m, new System.Collections.Generic.Dictionary<string, Accessor> { ["POSITION"] = Vectors(model, d) });
            }
            mesh.Extras = new JsonObject { ["targetNames"] = new JsonArray(Morphs.Select(x => (JsonNode)JsonValue.Create(x)).ToArray()) };
            var skin = model.CreateSkin("Body");
            // The skin has a single joint, the head, with an identity inverse bind matrix.
            skin.BindJoints(N.Matrix4x4.Identity, head);
            var body = scene.CreateNode("CC_Base_Body");
            body.Mesh = mesh;
            body.Skin = skin;

            // A mesh the hologram looks hide (an eye occlusion shell).
            var occ = model.CreateMesh("CC_Base_EyeOcclusion");
            var op = occ.CreatePrimitive();
            op.SetVertexAccessor("POSITION", Vectors(model, new[] { new N.Vector3(0, 1.7f, 0.09f), new N.Vector3(0.05f, 1.7f, 0.09f), new N.Vector3(0, 1.75f, 0.09f) }));
            // This shell is a single triangle with no skin. The first test expects its renderer to
            // be switched off.
            scene.CreateNode("CC_Base_EyeOcclusion").Mesh = occ;
            return model.WriteGLB(new WriteSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip }).ToArray();
        }

        /// <summary>A vertex accessor: a 12-byte item (Vector3) is a VEC3, any other a VEC4 of the encoding.</summary>
        public static Accessor Vectors<T>(ModelRoot model, T[] items, EncodingType enc = EncodingType.FLOAT) where T : unmanaged
        {
            var a = model.CreateAccessor();
            // The size of T picks the shape. Vector3 is 12 bytes and becomes VEC3. Vector4 (16
            // bytes) and the ulong used for joints (8 bytes) become VEC4; for the ulong, that
            // means four UNSIGNED_SHORT values.
            var dim = Marshal.SizeOf<T>() == 12 ? DimensionType.VEC3 : DimensionType.VEC4;
            // The items' raw bytes are copied into a new buffer view on every call, and the count
            // is the number of items, not bytes.
            a.SetVertexData(model.UseBufferView(MemoryMarshal.AsBytes(items.AsSpan()).ToArray()), 0, items.Length, new AttributeFormat(dim, enc, false));
            return a;
        }

        public static Accessor Indices(ModelRoot model, int[] idx)
        {
            var a = model.CreateAccessor();
            // Indices are always written as 32-bit unsigned integers, whatever the mesh size.
            a.SetIndexData(model.UseBufferView(MemoryMarshal.AsBytes(idx.AsSpan()).ToArray()), 0, idx.Length, IndexEncodingType.UNSIGNED_INT);
            return a;
        }
    }

    public class FaceTests
    {
        static IxmeroFace Face() => Object.FindFirstObjectByType<IxmeroFace>();

        /// <summary>
        /// The renderer is picked by the node name given in the glb. First throws if the model has
        /// no such renderer.
        /// </summary>
        static SkinnedMeshRenderer Skin(IxmeroFace f)
            => f.BodyModel.GetComponentsInChildren<SkinnedMeshRenderer>().First(s => s.name == "CC_Base_Body");

        /// <summary>A face morph's weight now, 0..100.</summary>
        static float W(IxmeroFace f, string morph)
        {
            var s = Skin(f);
            // The morph is looked up by name on the shared mesh each time, so W reads the weight
            // the renderer has right now.
            return s.GetBlendShapeWeight(s.sharedMesh.GetBlendShapeIndex(morph));
        }

        [Fact]
        public void AvatarSwitchAndLooksAreSavedAndRebuildTheModelAndWire()
        {
            using var art = new Art();
            using var w = new World();
            var face = Boot(w);
            Assert.Equal(IxmeroFace.Look.NeonGrid, face.CurrentLook);
            Assert.Equal("face_source(Clone)", face.BodyModel.name);
            // The wire has one vertex per triangle corner, so its vertex count equals the body's
            // triangles length. For the Art mesh that is 108 triangles, so 324.
            var wire = face.BodyModel.GetComponentsInChildren<SkinnedMeshRenderer>().Single(s => s.name == "IxmeroWire");
            Assert.Equal(Skin(face).sharedMesh.triangles.Length, wire.sharedMesh.vertexCount);
            // More than 30 blend shapes means the wire carries the face's morphs (41 in Art).
            Assert.True(wire.sharedMesh.blendShapeCount > 30);
            // GetComponentsInChildren(true) also finds inactive objects. The shell must exist in
            // the model but be disabled.
            Assert.False(face.BodyModel.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "CC_Base_EyeOcclusion").enabled);

            face.SetLook(IxmeroFace.Look.Code);
            Assert.Equal("Ixmero/Dots", wire.sharedMaterial.shader.name);
            face.SetLook(IxmeroFace.Look.White);
            w.Step(0.1f);
            Assert.False(wire.enabled);
            Assert.Equal(1f, Skin(face).sharedMaterial.GetFloat("_Natural"));     // White is her own skin, not a hologram
            // The look is saved under a key ending in the avatar slot, here slot 0.
            Assert.Equal((int)IxmeroFace.Look.White, PlayerPrefs.GetInt("argus_look2_0"));

            bool done = false;
            // The callback fires once the switch has finished, within the 0.2 s stepped.
            face.SwitchAvatar(9, () => done = true);
            w.Step(0.2f);
            Assert.True(done);
            Assert.Equal("katya(Clone)", face.BodyModel.name);
            Assert.Equal(IxmeroFace.Look.Original, face.CurrentLook);
            face.SwitchAvatar(1);
            w.Step(0.2f);
            // Slot 1 is a VRM file: no body model is built, and VrmFile names the file instead.
            Assert.Null(face.BodyModel);
            Assert.Equal("girl_sunny.vrm", face.VrmFile);

            // Started again: the saved avatar comes back, and the face's own look with it.
            face.SetAvatar(0);
            Host.Reset();
            face = Boot(w);
            Assert.Equal(0, face.AvatarIndex);
            Assert.Equal(IxmeroFace.Look.White, face.CurrentLook);
            Assert.NotNull(face.BodyModel);
        }

        static IxmeroFace Boot(World w)
        {
            w.Boot();
            // The 0.2 s step gives the face model time to load before the face is returned.
            w.Step(0.2f);
            return Face();
        }

        static float Peak(World w, float seconds, Func<float> f)
        {
            float max = 0f;
            // Steps at 30 frames a second and keeps the largest value f gives after each step.
            // Eight seconds is about 240 frames.
            for (float t = 0; t < seconds; t += 1f / 30f) { w.Step(1f / 30f); max = Math.Max(max, f()); }
            return max;
        }

        [Fact]
        public void EmotesHoldThenEndAndIdleLifeMovesTheFace()
        {
            using var art = new Art();
            using var w = new World();
            var face = Boot(w);
            float gaze = 0f;
            // Idle life must close the right eye past 50 within eight seconds. Meanwhile the four
            // left-eye gaze morphs must together pass 5 at some frame.
            Assert.True(Peak(w, 8f, () =>
            {
                gaze = Math.Max(gaze, W(face, "eye_look_left_l") + W(face, "eye_look_right_l") + W(face, "eye_look_up_l") + W(face, "eye_look_down_l"));
                return W(face, "eye_blink_r");
            }) > 50f);
            Assert.True(gaze > 5f);
            Assert.True(W(face, "nose_nostril_dilate_l") > 1f);

            // An emote is held after one second and gone by four: after 1 s the frown is over 50,
            // after 4 s it is under 1. The wink is quicker, shown at 0.5 s and gone by 2 s.
            face.Emote("грусть");
            w.Step(1f);
            Assert.Equal("грусть", face.EmoteName);
            Assert.True(W(face, "Mouth_Frown_L") > 50f);      // a CC3 name, driven under its CC4 key
            w.Step(3f);
            Assert.True(W(face, "Mouth_Frown_L") < 1f);
            face.Emote("подмигивание");
            w.Step(0.5f);
            Assert.True(W(face, "eye_blink_l") > 50f);
            w.Step(1.5f);
            Assert.True(W(face, "eye_blink_l") < 1f);
            face.Emote("нет такого");
            // An unknown emote only logs its name and changes nothing else that is checked.
            Assert.True(w.Logged("нет такого выражения: нет такого"));
        }

        [Fact]
        public void TheBrainsVoiceMovesTheMouthAndCanPauseAndHush()
        {
            using var art = new Art();
            using var brain = new Brain();
            using var w = new World();
            PlayerPrefs.SetString(AgentClient.BrainUrlKey, brain.Url);
            var face = Boot(w);
            var client = face.GetComponent<AgentClient>();
            // If the brain is never reached, the failure message is the client's connection
            // status.
            Assert.True(w.RunUntil(() => client.Brain != ""), client.ConnectionStatus);
            client.SendText("Расскажи, пожалуйста, что-нибудь весёлое про море и про мамины пироги");
            // The reply has up to 20 seconds to start being spoken.
            Assert.True(w.RunUntil(() => face.IsSpeaking, 20f));
            float jaw = Peak(w, 1f, () => W(face, "jaw_open"));
            Assert.True(jaw > 5f);
            // MouthNow returns true while the mouth is moving with speech, giving a pose from 0 to
            // 21 and a loudness of at least 0.
            Assert.True(face.MouthNow(out int pose, out float loud) && pose >= 0 && pose <= 21 && loud >= 0f);
            float p = face.SpeechProgress01;
            Assert.True(p > 0f && p < 1f);
            // While paused, IsSpeaking stays true, MouthNow reports nothing, and progress stays
            // the same to two decimals. Resuming moves progress forward again.
            face.PauseVoice();
            w.Step(0.3f);
            Assert.True(face.IsSpeaking);
            Assert.False(face.MouthNow(out _, out _));
            Assert.Equal(p, face.SpeechProgress01, 2);
            face.ResumeVoice();
            w.Step(0.3f);
            Assert.True(face.SpeechProgress01 > p);
            // Hush stops speech at once, with no frame stepped, and the jaw has closed within a
            // second.
            face.Hush();
            Assert.False(face.IsSpeaking);
            w.Step(1f);
            Assert.True(W(face, "jaw_open") < 1f);
        }

        static AudioClip Voice(float seconds)
        {
            // A mono clip at 16 kHz, so 2 seconds is 32000 samples. At 0.07 radians per sample the
            // sine is about 178 Hz, with an amplitude of 0.3.
            var clip = AudioClip.Create("voice", (int)(16000 * seconds), 1, 16000, false);
            var data = new float[clip.samples];
            for (int i = 0; i < data.Length; i++) data[i] = 0.3f * Mathf.Sin(i * 0.07f);
            clip.SetData(data, 0);
            return clip;
        }

        [Fact]
        public void ActionsStartDancesNumbersAndStagesWithTheirMusic()
        {
            using var art = new Art();
            using var w = new World();
            var face = Boot(w);
            var music = face.GetComponent<ShowMusic>();

            face.SetAction("groove", "started", "gangnam");
            w.Step(0.5f);
            Assert.Equal("dance_plain", face.ActionState);
            Assert.Contains("сейчас танцуешь: Gangnam Style", face.DanceContext());
            face.SetAction("groove", "started", "all");
            w.Step(0.5f);
            string first = face.DanceContext();
            Assert.Contains("(все по очереди)", first);
            w.Step(9f);
            // With "all", the dance changes on its own within nine seconds, so the context read
            // later differs from the first.
            Assert.NotEqual(first, face.DanceContext());
            face.SetAction("groove_stop");
            Assert.False(IxmeroFace.DanceLoop);
            Assert.Equal("idle", face.ActionState);

            // Her own dance_combo: the cue sheet with lasers, clones and feet under its music, ducked under her voice.
            face.SetAction("dance_combo", "started");
            w.Step(9f);
            var stage = face.GetComponent<DanceStage>();
            Assert.True(stage.Running);
            Assert.True(face.GetComponent<DanceClones>().Visible);
            Assert.True(face.GetComponent<DanceLasers>().Lit);
            Assert.Equal("DanceCombo", music.Source.clip.name);
            Assert.True(music.IsPlaying);
            face.Speak(Voice(2f));
            w.Step(0.5f);
            // Her voice lowers the show music to 0.14 (checked to two decimals) within half a
            // second.
            Assert.Equal(0.14f, music.Source.volume, 2);
            face.Hush();
            w.Step(0.2f);
            // Hush also stops the dance stage and its music, not just the voice.
            Assert.False(stage.Running);
            Assert.False(music.IsPlaying);

            // The next one in turn is a break number: podium, disco ball, its own music.
            face.SetAction("idle");
            face.SetAction("dance_combo", "started");
            // Going back to idle and starting dance_combo again plays the next number in turn, a
            // different one from before.
            w.Step(1f);
            Assert.True(face.IsShowNumberPlaying);
            Assert.Equal("Bboy 1", music.Source.clip.name);
            Assert.True(face.GetComponent<DiscoBall>().transform.Find("DiscoBall").gameObject.activeSelf);
            w.Step(7f);
            // This number ends by itself: after seven more seconds the disco ball is hidden again.
            Assert.False(face.GetComponent<DiscoBall>().transform.Find("DiscoBall").gameObject.activeSelf);

            // The on/off list: a dance switched off is left out, and the last one stays on.
            face.SetDanceOn("bboy2", false);
            Assert.DoesNotContain("bboy2", face.DancesOn);
            Assert.Equal("bboy2", PlayerPrefs.GetString("argus_dance_off"));
            // The dance is switched back on after the check.
            face.SetDanceOn("bboy2", true);
        }

        [Fact]
        public void TheShowBedPlaysAFileOrAFoldersSongsAndSwitches()
        {
            using var w = new World();
            var music = Boot(w).GetComponent<ShowMusic>();
            // Writes a 16-bit, 16 kHz sine wave of the given length through World.Wav, creating
            // its folder first.
            string Song(string path, float sec) { Directory.CreateDirectory(Path.GetDirectoryName(path)); return World.Wav(path, new short[(int)(16000 * sec)].Select((_, i) => (short)(8000 * Math.Sin(i * 0.07))).ToArray(), 16000); }
            string single = Song(Path.Combine(w.Home, "single.wav"), 1f), a = Path.Combine(w.Home, "a"), b = Path.Combine(w.Home, "b"), bad = Path.Combine(w.Home, "bad");
            Song(Path.Combine(a, "a.wav"), 1f); Song(Path.Combine(b, "b.wav"), 1f);
            Directory.CreateDirectory(bad); File.WriteAllText(Path.Combine(bad, "bad.wav"), "not a song");
            // The log is read under its own lock, because the code locks it. The helper counts
            // lines containing the text, so each assertion checks for an exact number of
            // announcements.
            int Said(string line) { lock (w.Log) return w.Log.Count(l => l.Contains(line)); }

            music.UseBed(single);
            Assert.True(w.RunUntil(() => music.BedPlaying && Said("фон — свой файл single.wav") == 1));
            music.UseBed(a);                                        // the file plays out, then the folder
            Assert.True(w.RunUntil(() => Said("фон: a.wav") == 1));
            music.UseBed(b);                                        // another folder takes over
            Assert.True(w.RunUntil(() => Said("фон: b.wav") == 1));
            music.UseBed(single);                                   // the cached file is still there
            w.Step(0.1f);
            Assert.True(music.BedPlaying && Said("фон — свой файл single.wav") == 2);

            // An empty path stops the bed. Here the bed is stopped once before the bad folder and
            // once while its song is still loading; the unreadable file must still be reported
            // exactly once.
            music.UseBed("");
            music.UseBed(bad);
            w.Step(1f / 30f);                                       // its song is loading…
            music.UseBed("");                                       // …when the bed is stopped
            Assert.True(w.RunUntil(() => Said("не прочиталась bad.wav") == 1));
            music.UseBed(a);
            Assert.True(w.RunUntil(() => Said("фон: a.wav") == 2));
        }

        [Fact]
        public void WardrobeDressesUnclashesTintsAndComesBackOnRestart()
        {
            using var kevin = new Art("kevin/kevin");
            using var w = new World();
            // A shared garment named tee is written into the wardrobe's "all" folder as prefab
            // JSON, with the label "Общая", next to the avatar's art.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(kevin.Dir, "Wardrobe", "all")).FullName, "tee.prefab"),
                "{\"components\": {\"Ixmero.Garment\": {\"label\": \"Общая\", \"kind\": \"top\"}}, \"children\": [{\"name\": \"tee\", \"components\": {\"Ixmero.GarmentPart\": {}}}]}");
            var face = Boot(w);
            // Exactly one item named tee is listed for slot 9, and it carries the room's label,
            // not the shared one.
            Assert.Equal("Футболка", Assert.Single(Wardrobe.Items(IxmeroFace.Avatars[9].resource), g => g.name == "tee").label);   // the room's tee over the shared one
            Assert.True(face.SetAvatar(9));                        // Ася: the female room
            Assert.Equal("dress", face.Outfit("cloth"));           // the starter of an empty slot
            Assert.True(face.SetOutfit("bottom", "skirt"));
            // Choosing a bottom empties the cloth slot.
            Assert.Equal("", face.Outfit("cloth"));
            Assert.True(face.SetOutfit("top", "tee"));             // the skirt clashes with the tee
            Assert.Equal("jeans", face.Outfit("bottom"));
            // The unclashed bottom is saved per slot and kind, in the key argus_outfit_9_bottom.
            Assert.Equal("jeans", PlayerPrefs.GetString("argus_outfit_9_bottom"));
            // A garment name that is not in the wardrobe is refused with false.
            Assert.False(face.SetOutfit("top", "nothing"));
            face.SetOutfitTint("top", new Color(1f, 0f, 0f));
            // The tint is read back by the garment's name, tee, though it was set by its slot.
            Assert.Equal(new Color(1f, 0f, 0f), face.OutfitTint("tee"));

            Assert.True(face.SetAvatar(11));                       // Кевин: the body takes a tint
            face.SetBodyTint(new Color(0f, 1f, 0f));
            var body = face.BodyModel.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "CC_Base_Body");
            Assert.Equal(new Color(0f, 1f, 0f), body.sharedMaterial.GetColor("_BaseColor"));

            face.SetAvatar(9);
            Host.Reset();
            face = Boot(w);
            Assert.Equal("tee", face.Outfit("top"));
            Assert.Equal("jeans", face.Outfit("bottom"));
        }

        [Fact]
        public void EmblemsNeonLightStageFramingAndWarmingFlicker()
        {
            using var art = new Art();
            using var w = new World();
            var face = Boot(w);
            bool dark = false;
            // Dark is OR-ed over about two seconds of frames because the flicker only needs to go
            // dark at some frame. Turning Warming off afterwards keeps it from dimming later
            // checks.
            Peak(w, 2f, () => { dark |= face.Dark; return 0f; });   // no brain yet: she warms up
            Assert.True(dark);
            face.Warming = false;

            face.SetLook(IxmeroFace.Look.WhiteGlow);
            face.SetMedicalCross(true);
            face.SetThirdEye(true);
            w.Step(0.1f);
            var cross = face.BodyModel.transform.Find("IxmeroMedicalCrossPreview").gameObject;
            var eye = face.BodyModel.transform.Find("IxmeroThirdEyePreview").gameObject;
            Assert.True(cross.activeSelf);
            Assert.False(eye.activeSelf);
            // Both emblems stay switched on. Which one shows depends on the look: the cross with
            // WhiteGlow, the third eye with NeonGrid.
            face.SetLook(IxmeroFace.Look.NeonGrid);
            w.Step(0.1f);
            Assert.False(cross.activeSelf);
            Assert.True(eye.activeSelf);

            var cam = Camera.main.transform;
            w.Step(2f);
            var head = face.BodyModel.GetComponentsInChildren<Transform>().First(t => t.name == "CC_Base_Head");
            float voice = (cam.position - head.position).magnitude;
            face.SetStage(IxmeroFace.Stage.Chat);
            w.Step(2f);
            Assert.True(face.DockTop && face.InTextMode);
            // In Chat stage the face docks at the top in text mode, and the camera ends up more
            // than twice as far from the head as in the voice stage.
            Assert.True((cam.position - head.position).magnitude > 2f * voice);

            Assert.True(face.SetAvatar(9));                         // the Original look has the studio
            face.SetNeonLight(true);
            var key = face.transform.Find("IxmeroStudio/Key").GetComponent<Light>();
            Assert.True(key.color.r > 0.9f && key.color.g < 0.3f);
            // The neon light is saved per slot, as argus_neon_light_9.
            Assert.Equal(1, PlayerPrefs.GetInt("argus_neon_light_9"));
            Host.Reset();
            face = Boot(w);
            // After the restart, all three switches are read back as on.
            Assert.True(face.MedicalCrossOn && face.ThirdEyeOn && face.NeonLight);
        }

        [Fact]
        public void OrbPresetsAreWornStoredAndDrawnInsteadOfHerModel()
        {
            using var art = new Art();
            using var w = new World();
            Orbs.Reload();
            var face = Boot(w);
            face.SetOrb("b3");
            w.Step(0.5f);
            // Wearing an orb removes her model, and the orb is drawn on a quad under the main
            // camera that shows a render texture.
            Assert.Null(face.BodyModel);
            Assert.Equal("b3", PlayerPrefs.GetString("argus_orb"));
            var quad = Camera.main.transform.Find("IxmeroOrb").GetComponent<MeshRenderer>();
            Assert.IsAssignableFrom<RenderTexture>(quad.sharedMaterial.mainTexture);

            string id = Orbs.Add(new OrbPreset { name = "Мой огонь", form = 11 });
            // Find matches the name regardless of case.
            Assert.Equal(id, Orbs.Find("мой огонь").id);
            string fresh = null;
            // Adding with true runs on a worker thread and must finish within five seconds. A name
            // clashing apart from case comes back with " 2" added, and the earlier preset keeps
            // its name.
            Assert.True(System.Threading.Tasks.Task.Run(() => fresh = Orbs.Add(new OrbPreset { name = "мой огонь", form = 2 }, true)).Wait(5000));
            Assert.Equal("мой огонь 2", Orbs.ById(fresh).name);
            Assert.Equal("Мой огонь", Orbs.ById(id).name);
            face.SetOrb(id);
            // The worn preset survives a Reload.
            Orbs.Reload();
            Assert.Equal("Мой огонь", Orbs.Worn.name);
            Orbs.Remove(id);
            Assert.Null(Orbs.ById(id));
            // Removing the worn preset also clears WornId.
            Assert.Equal("", Orbs.WornId);
            face.SetOrb("b1");
            // Switching to one orb and then to none within the same frames ends with no orb, so
            // her model is built again.
            face.SetOrb("");
            w.Step(0.2f);
            Assert.NotNull(face.BodyModel);

            var patch = new GameObject("patch", typeof(RectTransform));
            ((RectTransform)patch.transform).sizeDelta = new Vector2(200, 100);
            var raw = patch.AddComponent<UnityEngine.UI.RawImage>();
            patch.AddComponent<OrbPatch>().Dress(Orbs.Builtin[4]);
            w.Step(0.1f);
            // A 200 × 100 patch gets a 320 × 160 texture, keeping the 2:1 ratio at 1.6 times the
            // size.
            Assert.Equal(320, raw.texture.width);
            Assert.Equal(160, raw.texture.height);
        }

        [Fact]
        public void TheOrbTourWritesItsFiles()
        {
            var home = Path.Combine(Path.GetTempPath(), "ixmero-tour-" + Guid.NewGuid().ToString("N"));
            var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            // The player runs as a separate dotnet process with the -orbtour mode for six seconds.
            // STANDIN_HOME points its files at a fresh temporary folder.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-orbtour", "--seconds", "6" }) psi.ArgumentList.Add(a);
            psi.Environment["STANDIN_HOME"] = home;
            using var p = System.Diagnostics.Process.Start(psi);
            // Standard output is read to the end before WaitForExit, so a full pipe cannot keep
            // the child from exiting.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The result file may sit at any depth under home, but exactly one must exist. Its
            // folder also holds the orbtour pictures.
            var data = Directory.GetFiles(home, "orbtour.txt", SearchOption.AllDirectories).Single();
            Assert.Equal("b1", File.ReadAllText(data));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(data), "orbtour", "b1-quiet.png")));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(data), "orbtour", "b1-voice.png")));
            Assert.Contains("[Orbs] обход: b1", output);
            // The temporary home is deleted only when every assertion before it has passed.
            Directory.Delete(home, true);
        }

        [Fact]
        public void TheSearchGlobeShowsFadesAndTheHandsHoldIt()
        {
            using var art = new Art();
            using var w = new World();
            var face = Boot(w);
            Transform B(string n) => face.BodyModel.GetComponentsInChildren<Transform>().First(t => t.name == n);
            var globe = new SearchGlobe();
            globe.Build(face.transform, 0.12f);
            Assert.True(globe.Ready);
            var hand = B("CC_Base_L_Hand");
            // Fifteen frames at 1/30 s is half a second. That is long enough for the globe to fade
            // fully in, and then fully out again.
            for (int i = 0; i < 15; i++) globe.Tick(1f / 30f, true, hand.position, 0.12f, true);
            Assert.Equal(1f, globe.Visible);
            for (int i = 0; i < 15; i++) globe.Tick(1f / 30f, false, hand.position, 0.12f, true);
            Assert.Equal(0f, globe.Visible);

            float before = hand.position.z;
            var side = (B("CC_Base_L_Upperarm").position - B("CC_Base_R_Upperarm").position).normalized;
            // PoseHand returns the position it gave the hand. The hand must end up more than 0.1
            // further forward in z than before.
            var at = SearchGlobe.PoseHand(B("CC_Base_L_Upperarm"), B("CC_Base_L_Forearm"), hand, B("CC_Base_R_Upperarm"), Vector3.forward, side, 1f);
            Assert.Equal(at, hand.position);
            Assert.True(hand.position.z > before + 0.1f);          // held out in front
            SearchGlobe.PalmUp(hand, B("CC_Base_L_Mid1"), B("CC_Base_L_Index1"), B("CC_Base_L_Pinky1"), Vector3.forward, side, 1f);
            // The palm's normal is the cross product of the hand-to-middle-finger bone and the
            // index-to-pinky line. After PalmUp it must point straight up, to within a y of 0.99.
            var palm = Vector3.Cross(B("CC_Base_L_Mid1").position - hand.position, B("CC_Base_L_Pinky1").position - B("CC_Base_L_Index1").position);
            Assert.True(palm.normalized.y > 0.99f);                 // the left palm, down at rest, turned up
            var rest = B("CC_Base_R_Hand");
            SearchGlobe.RestHand(B("CC_Base_R_Upperarm"), B("CC_Base_R_Forearm"), rest, B("CC_Base_L_Upperarm"), Vector3.forward, -side, 1f);
            // RestHand must bring the right hand more than 0.3 below its upper arm.
            Assert.True(rest.position.y < B("CC_Base_R_Upperarm").position.y - 0.3f);
            globe.Dispose();
            // Dispose clears Ready, so the globe can be built again.
            Assert.False(globe.Ready);
        }

        [Fact]
        public void CatalogueMigrationMovesEachSlotsSettingsToItsNewSlot()
        {
            using var w = new World();
            // Catalogue version 2 is set with avatar 3 saved. Booting must move the avatar to slot
            // 4, move each per-slot key to its new slot and remove the old key, then record
            // version 3.
            PlayerPrefs.SetInt("argus_catalog", 2);
            PlayerPrefs.SetInt("argus_avatar", 3);
            PlayerPrefs.SetInt("argus_neon_light_3", 1);            // v2 slot 3 is slot 4 now
            PlayerPrefs.SetInt("argus_look2_9", (int)IxmeroFace.Look.Original);   // v2 slot 9 is slot 2
            var face = Boot(w);
            Assert.Equal(4, face.AvatarIndex);
            Assert.Equal(1, PlayerPrefs.GetInt("argus_neon_light_4"));
            Assert.False(PlayerPrefs.HasKey("argus_neon_light_3"));
            Assert.Equal((int)IxmeroFace.Look.Original, PlayerPrefs.GetInt("argus_look2_2"));
            Assert.Equal(3, PlayerPrefs.GetInt("argus_catalog"));
        }

        [Fact]
        public void AFullBodyAvatarsLifeCycleWalksAndStandsInTurn()
        {
            using var kevin = new Art("kevin/kevin");
            using var w = new World();
            var face = Boot(w);
            Assert.True(face.SetAvatar(11));
            // The private _body field is read by reflection to reach the body animator.
            var body = (BodyAnim)typeof(IxmeroFace).GetField("_body", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(face);
            Assert.True(body.Living);
            w.Step(1f);
            Assert.Equal("Walk", body.Playing);
            bool stood = false;
            // The avatar has up to 750 frames at 30 fps, 25 seconds, to stop walking and stand
            // Idle.
            for (int i = 0; i < 25 * 30 && !stood; i++) { w.Step(1f / 30f); stood = body.Playing == "Idle"; }
            Assert.True(stood);
        }

        [Fact]
        public void TheUgcFaceShowsItsPupilsAndMouthFromTheFront()
        {
            using var w = new World();
            w.Boot();
            var cube = GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
            var ugc = cube.AddComponent<UgcFace>();
            // The mouth is fully open, so the mouth mesh must be more than 0.1 high.
            ugc.mouthOpen = 1f;
            w.Step(0.1f);
            var eye = cube.GetComponentsInChildren<Transform>().First(t => t.name == "ГлазЛ");
            var pupil = cube.GetComponentsInChildren<Transform>().First(t => t.name == "ЗрачокЛ");
            // Front is -Z: the pupil's front reaches out of the eyeball.
            Assert.True(pupil.position.z - pupil.lossyScale.z * 0.5f < eye.position.z - eye.lossyScale.z * 0.5f);
            var mouth = cube.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Рот").sharedMesh;
            var v = mouth.vertices; var t = mouth.triangles;
            // The first mouth triangle must rise less than one unit from its first to its second
            // corner, and its cross product must point towards -z, the front given above.
            Assert.True(v[t[1]].y - v[t[0]].y < 1f && Vector3.Cross(v[t[1]] - v[t[0]], v[t[2]] - v[t[0]]).z < 0f);
            Assert.True(mouth.bounds.size.y > 0.1f);
        }
    }
}
