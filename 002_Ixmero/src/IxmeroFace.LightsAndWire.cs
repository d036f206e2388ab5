/*
 * Places forehead emblems on the head, builds their small procedural meshes, sets up bloom
 * post-processing and a studio light rig, and builds a skinned wireframe or dot overlay from the
 * face mesh. The overlay path runs through WireSteps, either all at once from BuildWire or as a
 * coroutine. Source arrays are read on the main thread, ComputeWire expands them into per-corner
 * channels (optionally on a thread-pool Task), then selected blend shapes are copied and a
 * renderer sharing the face bones is created. Lighting state is shared through RenderSettings
 * values saved once, the cached scene sun, and NeonLight, which prefers the dance override over
 * the saved per-avatar choice.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Ixmero
{
    public partial class IxmeroFace : MonoBehaviour
    {
        /// <summary>
        /// Bakes the current pose and keeps world-space vertices within 0.55·eyeSpan of `at` both
        /// sideways and vertically. It then averages their normals and returns a point just outside
        /// the outermost vertex of that patch. With eyeSpan 0.06 the window is ±0.033 on each axis.
        /// </summary>
        Vector3 ForeheadSurface(Vector3 at, float eyeSpan, out Vector3 normal)
        {
            // Set first so every early return leaves a usable normal.
            normal = _faceFwd;
            if (_faceSmr == null) return at + _faceFwd * 0.024f;
            Mesh baked = new Mesh();
            // The baked copy includes the current skinning and blend shapes; its vertices are
            // mapped to world space below with the renderer's matrix.
            _faceSmr.BakeMesh(baked, true);
            Vector3[] v = baked.vertices;
            Vector3[] nrm = baked.normals;
            Matrix4x4 l2w = _faceSmr.transform.localToWorldMatrix;
            // A horizontal sideways axis; _faceFwd is flattened in ComputeFaceForward, so the
            // cross product does not vanish.
            Vector3 tangent = Vector3.Cross(Vector3.up, _faceFwd).normalized;
            var cloud = new List<Vector3>();
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 w = l2w.MultiplyPoint3x4(v[i]);
                Vector3 d = w - at;
                // лоб — только то, что у глаз: не дальше 0,55 размаха глаз
                // вбок и по вертикали
                if (Mathf.Abs(Vector3.Dot(d, tangent)) > eyeSpan * 0.55f) continue;
                if (Mathf.Abs(d.y) > eyeSpan * 0.55f) continue;
                // Drops vertices more than 0.02 behind `at` along the face forward, such as the
                // back of the head.
                if (Vector3.Dot(d, _faceFwd) < -0.02f) continue;
                cloud.Add(w);
                // If the baked mesh has fewer normals than vertices, the missing ones add nothing;
                // with none at all, normal stays _faceFwd.
                if (i < nrm.Length) sum += l2w.MultiplyVector(nrm[i]);
            }
            // Each call allocates a temporary mesh, so it is released before any result is
            // returned.
            Destroy(baked);
            if (cloud.Count == 0) return at + _faceFwd * 0.024f;
            // The sum is unweighted; a near-zero sum from cancelling normals keeps the forward
            // fallback.
            if (sum.sqrMagnitude > 1e-6f) normal = sum.normalized;
            Vector3 centre = Vector3.zero;
            foreach (var p in cloud) centre += p;
            centre /= cloud.Count;
            // Projects every patch point onto the normal relative to the centroid and keeps the
            // largest offset. If that offset is 0.004, the result lies 0.006 from the centroid, 2
            // mm above the surface so the emblem does not sink into the skin.
            float outer = float.NegativeInfinity;
            foreach (var p in cloud) // самая дальняя вершина пятна по нормали
                outer = Mathf.Max(outer, Vector3.Dot(p - centre, normal));
            return centre + normal * (outer + 0.002f);
        }

        // Крест виден только при белом свечении, третий глаз — только на
        // неоновой сетке.
        void RefreshMedicalCross()
        {
            if (_medicalCross != null)
                _medicalCross.SetActive(MedicalCrossOn && WhiteGlowLook);
            if (_thirdEye != null)
                _thirdEye.SetActive(ThirdEyeOn && NeonGridLook);
        }
        /// <summary>
        /// Recomputes the world pose from the stored head-local position and rotation on each call,
        /// so both emblems follow the head with one shared pose.
        /// </summary>
        void UpdateMedicalCrossPreview()
        {
            if (_head == null) return;
            var at = _head.TransformPoint(_medicalCrossHeadPosition);
            var rot = _head.rotation * _medicalCrossHeadRotation;
            Camera cam = Camera.main;
            // Hides the emblems when the camera is behind their plane, meaning the emblem forward
            // points away from it. With no main camera they count as facing front.
            bool faceFront = cam == null ||
                             Vector3.Dot(rot * Vector3.forward,
                                         cam.transform.position - at) > 0f;
            PlaceEmblem(_medicalCross,
                        MedicalCrossOn && WhiteGlowLook && faceFront, at, rot);
            PlaceEmblem(_thirdEye,
                        ThirdEyeOn && NeonGridLook && faceFront, at, rot);
        }

        /// <summary>
        /// Toggles activation only when it changes, and moves the emblem only while it is visible.
        /// </summary>
        static void PlaceEmblem(GameObject emblem, bool visible,
                                Vector3 at, Quaternion rot)
        {
            if (emblem == null) return;
            if (emblem.activeSelf != visible) emblem.SetActive(visible);
            if (visible)
                emblem.transform.SetPositionAndRotation(at, rot);
        }

        /// <summary>
        /// A unit quad in the XY plane centred on the origin, with UVs from 0 to 1 and two
        /// triangles (0,1,2) and (0,2,3). Normals are not set.
        /// </summary>
        static Mesh ThirdEyeMesh()
        {
            var mesh = new Mesh { name = "IxmeroThirdEyeMesh" };
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f)
            });
            mesh.SetUVs(0, new List<Vector2>
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f)
            });
            mesh.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Two rectangles in one unit square: a 1×0.3 horizontal bar and a 0.3×1 vertical bar. The
        /// 0.3×0.3 centre belongs to both.
        /// </summary>
        static Mesh MedicalCrossMesh()
        {
            var mesh = new Mesh { name = "IxmeroMedicalCrossMesh" };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();

            // Appends four corners and two triangles offset by the current vertex count, so the
            // rectangles share no vertices.
            void AddRect(float left, float bottom, float right, float top)
            {
                int start = vertices.Count;
                vertices.Add(new Vector3(left, bottom, 0f));
                vertices.Add(new Vector3(right, bottom, 0f));
                vertices.Add(new Vector3(right, top, 0f));
                vertices.Add(new Vector3(left, top, 0f));
                triangles.Add(start);
                triangles.Add(start + 1);
                triangles.Add(start + 2);
                triangles.Add(start);
                triangles.Add(start + 2);
                triangles.Add(start + 3);
            }

            AddRect(-0.5f, -0.15f, 0.5f, 0.15f);
            AddRect(-0.15f, -0.5f, 0.15f, 0.5f);
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        void OnDestroy() { _body?.Dispose(); }

        // лицо смотрит туда, куда смотрят глаза, — говорит модель, а не код.
        void ComputeFaceForward()
        {
            // Without a head transform this reads _faceSmr.bounds, so at least one of the two must
            // be set.
            Vector3 c = _head != null ? _head.position
                                      : _faceSmr.bounds.center;
            // The direction from the head to the eye bounds, flattened to horizontal. If the eyes
            // sit straight above the centre it becomes zero, and +Z is used.
            Vector3 f = _hasEyes ? _eyesB.center - c : Vector3.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 1e-6f) f = Vector3.forward;
            _faceFwd = f.normalized;
            // камера встаёт так, чтобы лицо встретило её анфас: иначе модель
            // повёрнута боком или затылком
            camYaw = Mathf.Atan2(_faceFwd.x, _faceFwd.z) * Mathf.Rad2Deg;
            if (camYaw < 0f) camYaw += 360f;
            Debug.Log($"[IxmeroFace] перёд лица = {_faceFwd}, camYaw = {camYaw:0.#}° " +
                      (_hasEyes ? "(по глазам)" :
                       "(ГЛАЗА НЕ НАЙДЕНЫ — взято +Z, ракурс может быть боком)"));
        }

        /// <summary>
        /// Needs a main camera and returns quietly without one. HDR is enabled so bloom has values
        /// above 1 to work with.
        /// </summary>
        void BuildPostFx()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            try
            {
                cam.allowHDR = true;
                var cad = cam.GetUniversalAdditionalCameraData();
                if (cad != null)
                {
                    // Foreign avatars get no URP post-processing at all, whatever the bloom
                    // settings.
                    cad.renderPostProcessing = !Foreign;
                    cad.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                    cad.antialiasingQuality = AntialiasingQuality.High;
                }
                // Creates a global Volume at priority 100 as a child of this object, with its own
                // runtime profile, so no asset is shared or modified.
                var go = new GameObject("IxmeroPostFx");
                go.transform.SetParent(transform, false);
                var vol = go.AddComponent<Volume>();
                vol.isGlobal = true;
                vol.priority = 100f;
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "IxmeroPostFxProfile";
                vol.sharedProfile = profile;

                _bloom = profile.Add<Bloom>(true);
                _bloom.threshold.Override(bloomThreshold);
                _bloom.intensity.Override(bloomIntensity);
                _bloom.scatter.Override(0.25f);
                _bloom.tint.Override(RimCol);
                // Bloom is built in every case but stays inactive for the Original look, for
                // Foreign avatars, or when the bloom flag is off.
                _bloom.active = bloom && CurrentLook != Look.Original && !Foreign;
                Debug.Log("[IxmeroFace] свечение (bloom) включено");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[IxmeroFace] свечение (bloom) не включилось: {e.Message}. Лицо рисуется без постобработки.");
            }
        }

        /// <summary>
        /// Rebuilds from scratch on each call. The previous rig is found by name and deactivated
        /// first so its lights stop at once.
        /// </summary>
        void BuildStudio()
        {
            bool original = CurrentLook == Look.Original;
            var old = transform.Find("IxmeroStudio");
            if (old != null) { old.gameObject.SetActive(false); Kill(old.gameObject); }
            _studio = null;
            // Captured only once, before the first override, so later rebuilds restore the scene's
            // own values and not the studio's.
            if (!_envSaved)
            {
                _envMode = RenderSettings.ambientMode;
                _envColor = RenderSettings.ambientLight;
                _envReflect = RenderSettings.reflectionIntensity;
                _envReflectMode = RenderSettings.defaultReflectionMode;
                _envSaved = true;
            }
            // The Original look uses a flat ambient colour, darkest for neon and dimmer for
            // Foreign, plus a custom reflection mode with no texture. Other looks get the saved
            // values back.
            if (original)
            {
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = NeonLight
                    ? new Color(0.045f, 0.03f, 0.075f)
                    : (Foreign
                        ? new Color(0.1f, 0.1f, 0.1f)
                        : new Color(0.17f, 0.17f, 0.17f));
                RenderSettings.defaultReflectionMode =
                    DefaultReflectionMode.Custom;
                RenderSettings.customReflectionTexture = null;
            }
            else
            {
                RenderSettings.ambientMode = _envMode;
                RenderSettings.ambientLight = _envColor;
                RenderSettings.reflectionIntensity = _envReflect;
                RenderSettings.defaultReflectionMode = _envReflectMode;
            }
            // шаблонное небо/источник сцены подсвечивают кожу СВЕРХУ холодным
            // синим — вторая подсветка, разваливающая цвета. Своя студия её
            // заменяет.
            if (_sceneSun == null)
                foreach (var l in Object.FindObjectsByType<Light>())
                    if (l.type == UnityEngine.LightType.Directional &&
                        l.transform.parent == null) { _sceneSun = l; break; }
            // The scene sun is the first root-level directional light found, cached after the
            // first search. It is switched off only for the Original look.
            if (_sceneSun != null) _sceneSun.enabled = !original;
            // Only the Original look gets studio lights.
            if (!original) return;

            GameObject root = new GameObject("IxmeroStudio");
            // лампа НЕ крутится за взглядом: ключ и контровой на
            // одном месте всегда — иначе при крутке они остаются «сбоку-спереди»
            // и контровой перестаёт быть контровым
            void Beam(string name, float pitch, float yaw, float power, Color col, bool shadow)
            {
                var lo = new GameObject(name);
                lo.transform.SetParent(root.transform, false);
                // Yaw 0 turns the light to face -Z. Because the rig is a child of this object,
                // directions follow its orientation.
                lo.transform.localRotation =
                    Quaternion.Euler(pitch, 180f + yaw, 0f);
                var l = lo.AddComponent<Light>();
                l.type = UnityEngine.LightType.Directional;
                l.color = col;
                l.intensity = power;
                // Only the key light casts soft shadows. ForcePixel keeps every beam per-pixel.
                l.shadows = shadow ? LightShadows.Soft : LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
            }
            root.transform.SetParent(transform, false);
            _studio = root.transform;
            // Neon uses four coloured beams. The plain rig uses three, with lower intensities for
            // Foreign avatars (key 0.85 instead of 1.1).
            if (NeonLight)
            {
                Beam("Key", 22f, 52f, 1.35f, Hex(0xFF2F7F), true);
                Beam("Fill", 6f, -70f, 0.22f, Hex(0x3A2F7A), false);
                Beam("Rim", -10f, -150f, 1.6f, Hex(0x6A4DFF), false);
                // вторая контровая — голубая кромка сверху-сзади
                Beam("Edge", -34f, 120f, 0.9f, Hex(0x33D0FF), false);
            }
            else
            {
                bool fp = Foreign;
                Beam("Key", 28f, 35f, fp ? 0.85f : 1.1f, Hex(0xFFF6EE), true);
                Beam("Fill", 8f, -55f, fp ? 0.20f : 0.50f, Hex(0xFFFFFF), false);
                Beam("Rim", -12f, 155f, fp ? 0.3f : 0.85f, Hex(0xFFFFFF), false);
            }
            Debug.Log(NeonLight
                ? "[IxmeroFace] неоновый свет: малиновый сбоку, сине-фиолетовый контровой, голубая кромка сверху-сзади, заполняющий почти снят."
                : "[IxmeroFace] студийный свет: ключевой + заполняющий + контровой, едет за камерой. Шаблонный источник сцены выключен, подсветка окружения — ровный серый вместо стандартного синего неба, отражение неба снято." +
                  (Foreign
                    ? " Аниме-аватар: свет тише (0,85 / 0,20 / 0,30, окружение 0,10), чтобы почти белая кожа не выбивалась в чистый белый."
                    : ""));
        }
        /// <summary>
        /// One PlayerPrefs key per avatar index, so each avatar keeps its own choice.
        /// </summary>
        static string LightKey(int avatar) => "argus_neon_light_" + avatar;
        // Неоновый свет: на время танца — принудительный, иначе — выбор,
        // сохранённый для аватара.
        public bool NeonLight =>
            _danceLightForce ??
            (PlayerPrefs.GetInt(LightKey(AvatarIndex), 0) == 1);
        /// <summary>
        /// Saves and rebuilds at once. While a dance override is set, NeonLight still returns the
        /// forced value, so the saved choice shows only after DanceLightOff.
        /// </summary>
        public void SetNeonLight(bool on)
        {
            PlayerPrefs.SetInt(LightKey(AvatarIndex), on ? 1 : 0);
            PlayerPrefs.Save();
            BuildStudio();
        }
        void DanceLightOn()
        {
            // Applies only to the Original look, when not already forced and not in DancePlain
            // mode.
            if (CurrentLook != Look.Original || _danceLightForce == true ||
                DancePlain)
                return;
            _danceLightForce = true; // сохранённый выбор не трогаем
            BuildStudio();
        }
        void DanceLightOff()
        {
            // Nothing to undo if no override was set.
            if (_danceLightForce == null) return;
            _danceLightForce = null;
            BuildStudio(); // возвращается сохранённый выбор
        }

        // сборка сетки целиком, за один вызов
        void BuildWire()
        {
            // With slice false, WireSteps never yields, so one MoveNext runs the whole build.
            var steps = WireSteps(false);
            while (steps.MoveNext()) { }
        }

        // Посчитанная сетка — плоские массивы: каждый угол треугольника —
        // своя вершина с барицентрикой, семенами и радиусами точек.
        static WireData ComputeWire(int[] tris, Vector3[] srcV, Vector3[] srcN,
                                    BoneWeight[] srcW, float scale)
        {
            // Every triangle corner becomes its own vertex, so n is the index count (three per
            // triangle). Sharing would break the per-corner barycentrics.
            int n = tris.Length;
            var data = new WireData
            {
                v = new Vector3[n],
                nrm = new Vector3[n],
                w = new BoneWeight[n],
                bary = new Vector2[n],
                seeds = new Vector4[n],
                pick = new Vector3[n],
                near = new Vector3[n]
            };
            for (int i = 0; i < n; i++)
            {
                int s = tris[i];
                data.v[i] = srcV[s];
                data.nrm[i] = srcN[s];
                data.w[i] = srcW[s];
                // Corners get (1,0), (0,1) and (0,0); the third barycentric weight is implied as 1
                // − x − y.
                int corner = i % 3;
                data.bary[i] = corner == 0 ? new Vector2(1f, 0f)
                             : corner == 1 ? new Vector2(0f, 1f)
                             : new Vector2(0f, 0f);
            }
            // All three corners of a triangle carry the same vector of the three corner seeds, so
            // the shader can read every seed anywhere inside the triangle; w is unused and 0.
            for (int t = 0; t + 2 < n; t += 3)
            {
                var seed = new Vector4(DotSeed(srcV[tris[t]]),
                                       DotSeed(srcV[tris[t + 1]]),
                                       DotSeed(srcV[tris[t + 2]]), 0f);
                data.seeds[t] = data.seeds[t + 1] = data.seeds[t + 2] = seed;
            }
            // The pick and near values are per source vertex and are packed per triangle the same
            // way as the seeds.
            DotLayout(srcV, tris, scale, out float[] pickV, out float[] nearV);
            for (int t = 0; t + 2 < n; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                data.pick[t] = data.pick[t + 1] = data.pick[t + 2] =
                    new Vector3(pickV[a], pickV[b], pickV[c]);
                data.near[t] = data.near[t + 1] = data.near[t + 2] =
                    new Vector3(nearV[a], nearV[b], nearV[c]);
            }
            return data;
        }

        /// <summary>
        /// slice true runs the heavy compute on the thread pool and spreads the blend-shape copy
        /// over frames. Everything that touches Unity objects stays on the main thread.
        /// </summary>
        IEnumerator WireSteps(bool slice)
        {
            Mesh src = _faceSmr.sharedMesh;
            // Without Read/Write the arrays cannot be read. The build stops before _wirePending is
            // set.
            if (!src.isReadable)
            {
                Debug.LogError("[IxmeroFace] меш лица не Read/Write — включи 'Read/Write Enabled' на импорте face_source (Inspector → Model). Сетка отключена, осталась заливка.");
                yield break;
            }
            // снимок ссылки: если лицо сменится, пока сетка строится,
            // результат выбрасывается
            SkinnedMeshRenderer face = _faceSmr;
            _wirePending = true;
            int[] tris = src.triangles;
            Vector3[] srcV = src.vertices;
            Vector3[] srcN = src.normals;
            BoneWeight[] srcW = src.boneWeights;
            // Computed here because it reads bone transforms, which the worker task must not
            // touch.
            float scale = MeshToWorld(src);
            WireData w = null;
            if (slice)
            {
                // The task receives only plain arrays and a float.
                var job = Task.Run(() => ComputeWire(tris, srcV, srcN, srcW, scale));
                while (!job.IsCompleted) yield return null;
                // Clears _wirePending on failure too, so callers are not left waiting.
                if (job.IsFaulted)
                {
                    _wirePending = false;
                    Debug.LogError($"[IxmeroFace] не удалось построить сетку: {job.Exception?.GetBaseException().Message}. Осталась заливка.");
                    yield break;
                }
                w = job.Result;
            }
            else
            {
                string error = null;
                try { w = ComputeWire(tris, srcV, srcN, srcW, scale); }
                catch (Exception e) { error = e.Message; }
                if (error != null)
                {
                    _wirePending = false;
                    Debug.LogError($"[IxmeroFace] не удалось построить сетку: {error}. Осталась заливка.");
                    yield break;
                }
            }
            // A face swapped during the compute makes the result stale, so it is dropped.
            if (_faceSmr != face) { _wirePending = false; yield break; }
            int n = tris.Length;
            var wire = new Mesh { name = "IxmeroWireMesh" };
            // The corner count can pass the 65535 limit of 16-bit indices.
            wire.indexFormat = IndexFormat.UInt32;
            wire.vertices = w.v;
            wire.normals = w.nrm;
            wire.boneWeights = w.w;
            // The same bindposes and bone weights let the wire skin exactly like the face.
            wire.bindposes = src.bindposes;
            // Barycentrics go in UV channel 1, then seeds, pick radii and shortest edges in
            // channels 2, 3 and 4.
            wire.uv2 = w.bary;
            wire.SetUVs(2, w.seeds);
            wire.SetUVs(3, w.pick);
            wire.SetUVs(4, w.near);
            // Shape names are lowercased before the lookup, so only lowercase entries in _accKeys
            // can match.
            var want = new HashSet<string>(_accKeys);

            int srcCount = src.vertexCount;
            // dV holds one frame per source vertex. dVOut remaps it to corners through the
            // triangle list.
            Vector3[] dV = new Vector3[srcCount];
            Vector3[] dVOut = new Vector3[n];
            var lap = Stopwatch.StartNew();
            for (int si = 0; si < src.blendShapeCount; si++)
            {
                string bsName = src.GetBlendShapeName(si);
                if (!want.Contains(bsName.ToLowerInvariant())) continue;
                int frames = src.GetBlendShapeFrameCount(si);
                for (int f = 0; f < frames; f++)
                {
                    // Keeping the frame weights makes the wire morph respond to weights the same
                    // way as the face.
                    float weight = src.GetBlendShapeFrameWeight(si, f);
                    src.GetBlendShapeFrameVertices(si, f, dV, null, null);
                    for (int i = 0; i < n; i++) dVOut[i] = dV[tris[i]];
                    wire.AddBlendShapeFrame(bsName, weight, dVOut, null, null);
                }
                // по кадрам: не дольше 12 мс подряд, чтобы не гасить танец
                if (slice && lap.Elapsed.TotalMilliseconds > WireSliceMs)
                {
                    yield return null;
                    lap.Restart();
                    if (_faceSmr != face)
                    {
                        _wirePending = false;
                        Object.Destroy(wire);
                        yield break;
                    }
                }
            }
            // Corners are already in triangle order, so the index buffer is simply 0..n−1.
            var ids = new int[n];
            for (int i = 0; i < n; i++) ids[i] = i;
            wire.SetIndices(ids, MeshTopology.Triangles, 0);
            wire.RecalculateBounds();
            _wirePending = false; // сетка готова
            // When the wire is hidden, the mesh is still built but discarded, and no renderer is
            // created.
            if (!showWire) { Object.Destroy(wire); yield break; }

            var wgo = new GameObject("IxmeroWire");
            // A sibling of the face with the same local transform, bones and root bone, so both
            // skin identically. updateWhenOffscreen keeps it skinning when culled.
            wgo.transform.SetParent(_faceSmr.transform.parent, false);
            wgo.transform.localPosition = _faceSmr.transform.localPosition;
            wgo.transform.localRotation = _faceSmr.transform.localRotation;
            wgo.transform.localScale = _faceSmr.transform.localScale;
            _wireSmr = wgo.AddComponent<SkinnedMeshRenderer>();
            _wireSmr.sharedMesh = wire;
            _wireSmr.bones = _faceSmr.bones;
            _wireSmr.rootBone = _faceSmr.rootBone;
            _wireSmr.localBounds = _faceSmr.localBounds;
            _wireSmr.updateWhenOffscreen = true;
            Shader sh = WireShader();
            if (sh == null)
            {
                Debug.LogError("[IxmeroFace] шейдер сетки/точек не найден");
                yield break;
            }
            // The material is also added to _clipMats alongside the other registered materials.
            var wm = new Material(sh) { name = "IxmeroWireMat" };
            wm.SetColor("_Color", wireColor);
            wm.SetFloat("_Intensity", WireGlowHead);
            _wireSmr.sharedMaterial = wm;
            _wireMat = wm;
            _clipMats.Add(wm);
            // Maps each wire blend-shape index to the face shape with the same name.
            _wireToFace = new int[wire.blendShapeCount];
            for (int si = 0; si < wire.blendShapeCount; si++)
                _wireToFace[si] =
                    src.GetBlendShapeIndex(wire.GetBlendShapeName(si));
            Debug.Log($"[IxmeroFace] сетка построена (полная, треугольники+барицентрика): " +
                      $"вершин={n}, морфов={wire.blendShapeCount}" +
                      (slice ? ", по кадрам" : ""));
        }

        /// <summary>
        /// CodeLook selects the dot shader; otherwise the wire shader is used.
        /// </summary>
        Shader WireShader() =>
            Shader.Find(CodeLook ? "Ixmero/Dots" : "Ixmero/Wire");

        // Семя вершины — ХЭШ ПОЗИЦИИ, одинаков в любой позе и кадре: точно
        // та же вершина даёт то же семя. Хэш по (X,Y,Z), округлённым до
        // 0,05 мм: так семя зависит только от ТОЧКИ, не от порядка вершин.
        static float DotSeed(Vector3 p)
        {
            // Quantizes to a 1/20000 lattice. The three integers are mixed by multiply-xor, then
            // by three xor-shift and multiply rounds. The low 24 bits divided by 2^24 give a seed
            // in [0,1); the origin gives 0.
            int hx = Mathf.RoundToInt(p.x * 20000f);
            int hy = Mathf.RoundToInt(p.y * 20000f);
            int hz = Mathf.RoundToInt(p.z * 20000f);
            uint h = unchecked((uint)(hx * 73856093 ^ hy * 19349663 ^ hz * 83492791));
            h = unchecked((h ^ (h >> 15)) * 0x85EBCA77u);
            h = unchecked((h ^ (h >> 13)) * 0xC2B2AE3Du);
            h = unchecked(h ^ (h >> 16));
            return (h & 0xFFFFFF) / 16777216f;
        }

        // единица меша → мир: медиана масштаба костей лица (кость · bindpose).
        float MeshToWorld(Mesh src)
        {
            // For each bone, column 0 of bone-to-world times bindpose is the world length of one
            // mesh X unit. The median resists outlier bones, so a tally of [0.01, 0.01, 1] returns
            // 0.01.
            var bones = _faceSmr.bones;
            var bp = src.bindposes;
            var tally = new List<float>();
            for (int bi = 0; bi < Mathf.Min(bones.Length, bp.Length); bi++)
            {
                if (bones[bi] == null) continue;
                tally.Add(((Vector3)(bones[bi].localToWorldMatrix * bp[bi])
                          .GetColumn(0)).magnitude);
            }
            // With no usable bones, the renderer's world X scale is used.
            if (tally.Count == 0) return _faceSmr.transform.lossyScale.x;
            tally.Sort();
            return tally[tally.Count / 2];
        }

        /// <summary>
        /// Produces a dot pick radius and a shortest edge length for each source vertex, computed
        /// on welded positions in world units.
        /// </summary>
        static void DotLayout(Vector3[] v, int[] tris, float scale,
                              out float[] pickV, out float[] nearV)
        {
            int n = v.Length;

            // 1) склеить вершины, совпадающие по позиции
            var index = new Dictionary<Vector3Int, int>(n);
            int[] map = new int[n];
            var pos = new List<Vector3>(n);
            for (int i = 0; i < n; i++)
            {
                // Uses the same quantization as DotSeed, so seam duplicates weld into one point
                // and share one layout.
                var key = Vector3Int.RoundToInt(v[i] * 20000f);
                if (!index.TryGetValue(key, out int id))
                {
                    id = pos.Count;
                    index.Add(key, id);
                    // Scaled to world units so the cell sizes from DotTopCell down to DotMinCell
                    // are world distances.
                    pos.Add(v[i] * scale);
                }
                map[i] = id;
            }
            int c = pos.Count;

            // 2) кратчайшее ребро у каждой вершины
            var shortest = new float[c];
            for (int i = 0; i < c; i++) shortest[i] = float.MaxValue;
            for (int t = 0; t + 2 < tris.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int p = map[tris[t + e]], q = map[tris[t + (e + 1) % 3]];
                    // Edges whose ends weld to the same point are skipped, so a zero length never
                    // counts as shortest.
                    if (p == q) continue;
                    float len = Vector3.Distance(pos[p], pos[q]);
                    if (len < shortest[p]) shortest[p] = len;
                    if (len < shortest[q]) shortest[q] = len;
                }

            // 3) порядок обхода — перемешан с постоянным семенем
            var rng = new System.Random(7);
            var order = new int[c];
            for (int i = 0; i < c; i++) order[i] = i;
            // Fisher–Yates shuffle: each vertex is equally likely at each visit position.
            for (int i = c - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            var radius = new float[c];

            // 4) клетки по миру от самой грубой к глубине
            var occupied = new HashSet<long>();
            // Halves the cell size while it stays at or above DotMinCell. With a top of 0.04 and a
            // minimum of 0.005, the levels are 0.04, 0.02, 0.01 and 0.005, and the loop exits with
            // cell at 0.0025.
            float cell = DotTopCell;
            for (; cell >= DotMinCell; cell *= 0.5f)
            {
                // A new random offset per level, so grid borders differ between levels.
                var jitter = new Vector3((float)rng.NextDouble(),
                                         (float)rng.NextDouble(),
                                         (float)rng.NextDouble()) * cell;
                occupied.Clear();
                // Cells holding vertices placed at coarser levels count as taken at this level.
                for (int i = 0; i < c; i++)
                    if (radius[i] > 0f)
                        occupied.Add(Cell(pos[i] + jitter, cell));
                for (int k = 0; k < c; k++)
                {
                    int i = order[k];
                    if (radius[i] > 0f) continue;
                    // The first unplaced vertex in shuffled order to reach an empty cell takes it
                    // with radius equal to the cell size; the rest wait for finer levels. Dots
                    // therefore go from sparse and large to dense and small.
                    if (!occupied.Add(Cell(pos[i] + jitter, cell))) continue;
                    radius[i] = cell;
                }
            }

            // 5) радиус выбора точки; вершина без рёбер получает ноль
            var pickR = new float[c];
            for (int i = 0; i < c; i++)
            {
                // Pick radius is the placed radius, or the final sub-minimum cell for never-placed
                // vertices, times a random factor in [1,2).
                pickR[i] = (radius[i] > 0f ? radius[i] : cell)
                          * (1f + (float)rng.NextDouble());
                if (shortest[i] == float.MaxValue) shortest[i] = 0f;
            }

            pickV = new float[v.Length];
            nearV = new float[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Expands welded results back to every source index through map.
                pickV[i] = pickR[map[i]];
                nearV[i] = shortest[map[i]];
            }
        }

        /// <summary>
        /// Floors each coordinate and masks it to 21 bits, which wraps negatives into range, then
        /// packs the three into one 63-bit key. For p=(0.03,−0.01,0) and h=0.02, x=1, y=−1 becomes
        /// 0x1FFFFF, and z=0.
        /// </summary>
        static long Cell(Vector3 p, float h)
        {
            long x = Mathf.FloorToInt(p.x / h) & 0x1FFFFF;
            long y = Mathf.FloorToInt(p.y / h) & 0x1FFFFF;
            long z = Mathf.FloorToInt(p.z / h) & 0x1FFFFF;
            return x | (y << 21) | (z << 42);
        }
    }
}
