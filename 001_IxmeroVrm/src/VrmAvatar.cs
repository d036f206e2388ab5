using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GLTFast;

namespace Ixmero.Vrm
{
    /// <summary>
    /// Читает .vrm (это gltf/glb, у которого в "extensions" есть раздел VRM/VRMC_vrm).
    /// Берёт из него:
    ///   - человеческие кости  → UniHumanoid собирает настоящий Avatar;
    ///   - ручки лица (blendShapeGroups / expressions) → ставим их на те же SkinnedMeshRenderer,
    ///     куда glTFast разложил blendShapes, по индексам из файла, без догадок.
    /// </summary>
    public class VrmAvatar : MonoBehaviour
    {
        /// <summary>Где скелет модели в покое (локальные преобразования костей).
        /// Снимается сразу после загрузки модели.</summary>
        private readonly List<(Transform t, Vector3 p, Quaternion r, Vector3 s)> _rest = new();
        private void Rest()
        {
            _rest.Clear();
            _rest.AddRange(Snapshot());
        }

        /// <summary>Имя кости → узел. Ключи — как в файле ("leftUpperArm").</summary>
        private readonly Dictionary<string, Transform> _bone = new();

        public bool Ready { get; private set; }
        public string Title { get; private set; }
        public Transform Head { get; private set; }

        /// <summary>Узел сочленения по имени кости из файла (head, leftHand…). null — нет.</summary>
        public Transform Bone(string name)
            => _bone.TryGetValue(name, out var t) ? t : null;

        // ────── ручки лица: имя ручки → [(индекс_формы, доля), …] ──────

        /// <summary>Цели морфов по порядку объявления в файле: (renderer, индекс blendShape, полная сила формы).</summary>
        private readonly List<(SkinnedMeshRenderer r, int idx, float full)> _target = new();
        private float[] _acc = Array.Empty<float>();
        private readonly Dictionary<string, (int, float)[]> _bind = new();
        private readonly Dictionary<string, float> _now = new();
        private SkinnedMeshRenderer[] _skins = Array.Empty<SkinnedMeshRenderer>();
        private string[] _meshNode = Array.Empty<string>();   // имя узла для каждого меша (для надёжного сопоставления)

        /// <summary>Канонические имена ручек, на которые смотрит обёртка (гласные + эмоции).</summary>
        public static readonly string[] Vowels = { "a", "i", "u", "e", "o" };
        public static readonly string[] Emotions = { "joy", "fun", "angry", "sorrow" };

        /// <summary>Какие ручки объявила эта модель (для отладки и графика).</summary>
        public IEnumerable<string> Presets => _bind.Keys;

        /// <summary>Поза рта → гласная ручка и её сила.</summary>
        public static (string shape, float w01) Vowel(int pose)    // 0..1 — сила своей ручки
        {
            float jaw = IxmeroFace.PoseJaw(pose);
            float r = 0, wide = 0, front = 0, open = 0;
            foreach (var (kind, weight) in IxmeroFace.PoseParts(pose))
            {
                if (kind.Contains("tight_o") || kind.Contains("affricate")) r += weight;          // замкнутый круг, губы вперёд
                else if (kind.Contains("wide")) wide += weight;                // широкая улыбка
                else if (kind.Contains("explosive") || kind.Contains("dental") || kind.Contains("tight"))
                    front += weight;   // выдох через зубы: м б п, ф в, с з — челюсть почти закрыта, губы разомкнуты
                else if (kind.Contains("open")) open += weight;
            }
            // When front sounds dominate and the jaw is almost shut, this returns "a" at 0, which
            // leaves the mouth closed.
            if (front > 0 && front >= r && front >= wide && jaw < 0.12f)
                return ("a", 0f);
            // Rounded lips always get at least half strength. A low jaw (under 0.25) reads as "u",
            // a more open one as "o".
            if (r > 0) return (jaw < 0.25f ? "u" : "o", Mathf.Max(r, 0.5f));
            if (wide > 0) return (wide >= 0.9f ? "i" : "e", wide);
            // For example, jaw 0.375 with no open parts gives 0.5 × 0.6 = 0.3. The jaw term
            // reaches 1 at a jaw of 0.75.
            return ("a", Mathf.Clamp01(jaw / 0.75f) * Mathf.Max(open, 0.6f));
        }

        // ────── запуск ──────

        [Tooltip("Полный путь к файлу .vrm на диске")]
        public string path;
        public bool demo;
        [Tooltip("Смотр: все ручки лица по очереди, с названием в Console")]
        public bool showcase;

        // ────── скелет ──────

        /// <summary>Собрать Avatar из human-костей файла. Строится по позе покоя, снятой при загрузке.
        /// null — собрать не вышло.</summary>
        public Avatar BuildHumanoid()
        {
            if (_bone.Count == 0) { Debug.LogError("[VRM] карты костей в файле нет — скелет собрать не из чего"); return null; }

            // карта «как в файле» → «как требует Unity», без учёта регистра
            var names = new Dictionary<string, string>();
            // HumanTrait names such as "Left Upper Arm" flatten to "leftupperarm". This matches
            // the file's "leftUpperArm" regardless of case or spaces.
            foreach (var hb in HumanTrait.BoneName) names[Flat(hb)] = hb;

            var human = new List<HumanBone>();
            var mapping = new List<(Transform, HumanBodyBones)>();
            foreach (var kv in _bone)
            {
                if (kv.Value == null) continue;
                if (!names.TryGetValue(Flat(kv.Key), out var unity)) continue;
                human.Add(new HumanBone { humanName = unity, boneName = kv.Value.name, limit = new HumanLimit { useDefaultValues = true } });
                // Removing the spaces turns "Left Upper Arm" into the enum member LeftUpperArm,
                // and the parse ignores case.
                mapping.Add((kv.Value, (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), unity.Replace(" ", ""), true)));
            }

            // скелет ДОЛЖЕН быть в покое: сборщик снимает с него localRotation за T-позу
            var pose = Snapshot();
            Apply(_rest);
            var offered = UniHumanoid.HumanoidLoader.BuildHumanAvatarFromMap(transform, mapping);   // через UniHumanoid
            Apply(pose);
            if (offered != null && offered.isValid && offered.isHuman)
            {
                offered.name = (Title ?? "аватар") + " (скелет)";
                Debug.Log($"[VRM] скелет собран UniVRM: человеческих костей {mapping.Count}, " +
                          $"руки в позе покоя {Lift():+0.0;-0.0}° от горизонтали (0° — честная T-поза). " +
                          $"Теперь на него ложится любая человеческая анимация.");
                return offered;
            }
            Debug.LogWarning("[VRM] UniVRM скелет не собрала — пробую своей сборкой");

            var everything = Snapshot();
            Apply(_rest);

            var skeleton = new List<SkeletonBone>();
            var seenNames = new HashSet<string>();   // узлы с повторным именем пропускаем
            // The skeleton refers to bones by name, so only the first node with each name is kept.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (seenNames.Add(t.name))
                    skeleton.Add(new SkeletonBone { name = t.name, position = t.localPosition,
                                                    rotation = t.localRotation, scale = t.localScale });

            var desc = new HumanDescription
            {
                human = human.ToArray(), skeleton = skeleton.ToArray(),
                upperArmTwist = 0.5f, lowerArmTwist = 0.5f, upperLegTwist = 0.5f, lowerLegTwist = 0.5f,
                armStretch = 0.05f, legStretch = 0.05f, feetSpacing = 0f
            };
            var avatar = AvatarBuilder.BuildHumanAvatar(gameObject, desc);
            Apply(everything);
            if (avatar == null || !avatar.isValid || !avatar.isHuman)
            {
                Debug.LogError($"[VRM] скелет не собрался: костей отдано {human.Count} " +
                               $"из 49. Чаще всего это значит, что модель не в Т-позе или в карте нет обязательной кости (таз, спина, голова).");
                return null;
            }
            avatar.name = (Title ?? "аватар") + " (скелет)";
            Debug.Log($"[VRM] скелет собран: человеческих костей {human.Count}, " +
                      $"узлов всего {skeleton.Count}, руки в позе покоя {Lift():+0.0;-0.0}° " +
                      $"от горизонтали (0° — честная T-поза, по ней Unity и считает все клипы). " +
                      $"Теперь на него ложится любая человеческая анимация.");
            return avatar;
        }

        /// <summary>Подъём руки от горизонтали у выложенного в покой скелета: угол между UpperArm→Hand
        /// и плоскостью, перпендикулярной позвоночнику (таз→голова).</summary>
        float Lift()
        {
            if (!_bone.TryGetValue("leftUpperArm", out var ua) || !_bone.TryGetValue("leftHand", out var hand) ||
                !_bone.TryGetValue("hips", out var hips) || !_bone.TryGetValue("head", out var head) ||
                ua == null || hand == null || hips == null || head == null) return 0f;
            var pose = Snapshot();
            Apply(_rest);
            Vector3 spine = (head.position - hips.position).normalized;
            Vector3 arm = (hand.position - ua.position).normalized;
            Apply(pose);
            // The arm's component along the spine gives its lift. An arm perpendicular to the
            // spine gives 0°, and a dot of -0.5 gives -30°, so the hands hang below horizontal.
            return Mathf.Asin(Mathf.Clamp(Vector3.Dot(arm, spine), -1f, 1f)) * Mathf.Rad2Deg;
        }

        List<(Transform, Vector3, Quaternion, Vector3)> Snapshot()
        {
            var s = new List<(Transform, Vector3, Quaternion, Vector3)>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
                s.Add((t, t.localPosition, t.localRotation, t.localScale));
            return s;
        }

        static void Apply(List<(Transform t, Vector3 p, Quaternion r, Vector3 s)> pose)
        {
            // Entries whose Transform has been destroyed since the snapshot are skipped.
            foreach (var (t, p, r, s) in pose) { if (t == null) continue; t.localPosition = p; t.localRotation = r; t.localScale = s; }
        }

        static string Flat(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace(" ", "").ToLowerInvariant();

        async void Start() { if (!string.IsNullOrEmpty(path)) await Load(path); }

        /// <summary>Прочитать .vrm (это glb) с диска. Геометрия и шейп-ключи — через glTFast, разметка VRM — своим JSON-чтением.</summary>
        public async Task<bool> Load(string file)
        {
            if (!File.Exists(file)) { Debug.LogError("[VRM] нет файла: " + file); return false; }
            var bytes = File.ReadAllBytes(file);
            // Outside play mode the import is not spread over frames.
            var gltf = new GltfImport(deferAgent: Application.isPlaying ? null : new UninterruptedDeferAgent());
            try
            {
                if (!await gltf.LoadGltfBinary(bytes, new Uri(file))) { Debug.LogError("[VRM] glTFast не смог прочитать файл"); return false; }
                if (!await gltf.InstantiateMainSceneAsync(transform)) { Debug.LogError("[VRM] модель прочиталась, но не собралась на сцене"); return false; }
            }
            catch (Exception e) { Debug.LogError("[VRM] разбор файла сорвался: " + e); return false; }   // бывают сбои, которые глотаются внутри импортёра — так мы их видим

            // правило VRM: модель смотрит в сторону +Z. VRM 0.0 лежит в файле лицом к -Z — её корни разворачиваем
            // на 180° вокруг Y; VRM 1.0 уже смотрит в +Z.
            var json = GlbJson(bytes);
            var root = json != null ? JObject.Parse(json) : null;
            var ext = root?["extensions"];
            if (ext?["VRM"] != null || ext?["VRMC_vrm"] == null)
                foreach (Transform c in transform)
                {
                    var p = c.localPosition;
                    // Negating x and z is the same 180° turn about Y applied to the position, so the
                    // root keeps its place relative to the turned model.
                    c.localPosition = new Vector3(-p.x, p.y, -p.z);
                    c.localRotation = Quaternion.Euler(0, 180, 0) * c.localRotation;
                }
            // The rest pose is captured after the 180° turn, so BuildHumanoid and Lift both work
            // from the turned roots.
            Rest();

            var skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (root != null) ReadVrm(root, skins);
            // This must come after ReadVrm, because Target grows _target while the bindings are
            // read and LateUpdate indexes _acc by target slot.
            _acc = new float[_target.Count];
            // Without any handle the face is treated as absent and LateUpdate does nothing.
            Ready = _bind.Count > 0;
            Debug.Log($"[VRM] «{Title}»: мешей со скином {skins.Length}, " +
                      $"ручек найдено {_bind.Count} — {string.Join(" ", _bind.Keys)}" +
                      (_target.Count > 0 ? $" | полная сила формы {_target[0].full:0.##}" : ""));
            if (!Ready)
                Debug.LogWarning("[VRM] лица нет: в файле не объявлено ни одной ручки. Это модель-статуя, говорить ей нечем.");
            return Ready;
        }

        /// <summary>Один кадр: сумма долей по ручкам. Лицо — от мысли, движения — от тела.</summary>
        public void Set(string preset, float w01)
        {
            // Unknown presets are ignored rather than added, and values outside 0..1 are clamped.
            if (_bind.ContainsKey(preset)) _now[preset] = Mathf.Clamp01(w01);    // 0..1; умножение на силу каждой формы будет в LateUpdate
        }

        private void LateUpdate()
        {
            if (!Ready) return;
            Array.Clear(_acc, 0, _acc.Length);
            foreach (var kv in _now)
            {
                // Zero shares are skipped, but every target is still rewritten below, so a
                // released handle falls back to 0.
                if (kv.Value <= 0) continue;
                // Presets share target slots, so their shares add up before clamping. For example,
                // "a" at 0.8 with share 1 plus "joy" at 0.5 with share 0.6 on the same shape gives
                // 1.1, which is clamped to 1 and then multiplied by full.
                foreach (var (t, k) in _bind[kv.Key]) _acc[t] += kv.Value * k;
            }
            for (int t = 0; t < _target.Count; t++)
                _target[t].r.SetBlendShapeWeight(_target[t].idx, Mathf.Clamp01(_acc[t]) * _target[t].full);
        }

        // ────── чтение JSON-части glb ──────

        static string GlbJson(byte[] d)
        {
            // GLB layout: a 12-byte header starting with "glTF", then the first chunk's length at
            // offset 12, its type at 16 and its data from 20. Anything shorter or not starting
            // with a JSON chunk yields null, and no VRM data is read.
            if (d.Length < 20 || d[0] != 'g' || d[1] != 'l' || d[2] != 'T' || d[3] != 'F') return null;
            int jsonLen = BitConverter.ToInt32(d, 12);
            if (BitConverter.ToInt32(d, 16) != 0x4E4F534A) return null;     // 'JSON'
            // The length is checked as a long so that a huge value cannot wrap past the array
            // bounds.
            if (jsonLen < 0 || 20L + jsonLen > d.Length) return null;
            return Encoding.UTF8.GetString(d, 20, jsonLen);
        }

        void ReadVrm(JObject root, SkinnedMeshRenderer[] skins)
        {
            _skins = skins;
            // имена целей морфов каждого меша — в том порядке, в котором они объявлены в файле
            var names = new List<string[]>();           // имена целей морфов каждого меша, по индексам файла
            foreach (var mesh in root["meshes"] ?? new JArray())
            {
                var tn = mesh["extras"]?["targetNames"]?.ToObject<string[]>();
                if (tn == null)
                    foreach (var prim in mesh["primitives"] ?? new JArray())
                    { tn = prim["extras"]?["targetNames"]?.ToObject<string[]>(); if (tn != null) break; }
                names.Add(tn ?? Array.Empty<string>());
            }

            // имя узла каждого меша: по нему цель морфа привязывается к своему рендереру,
            // а не к соседнему мешу с тем же числом ручек
            _meshNode = new string[names.Count];
            if (root["nodes"] is JArray nodes)
                foreach (var node in nodes)
                {
                    int m = node["mesh"]?.ToObject<int>() ?? -1;
                    // When several nodes use the same mesh, the first node's name is kept.
                    if (m >= 0 && m < _meshNode.Length && _meshNode[m] == null)
                        _meshNode[m] = node["name"]?.ToString();
                }

            var vrm = root["extensions"]?["VRM"];             // VRM 0.0
            var v1  = root["extensions"]?["VRMC_vrm"];        // VRM 1.0
            // If a file declares both sections, only the VRM 0.0 one is read.
            if (vrm != null) { ReadVrm0(vrm, root, names); return; }
            if (v1  != null) { ReadVrm1(v1,  root, names); return; }
            Debug.LogWarning("[VRM] это обычный glb без раздела VRM — ручек в нём не объявлено");
        }

        // ────── VRM 0.0 ──────

        void ReadVrm0(JToken vrm, JObject root, List<string[]> names)
        {
            Title = vrm["meta"]?["title"]?.ToString();
            foreach (var b in vrm["humanoid"]?["humanBones"] ?? new JArray())
            {
                string bone = b["bone"]?.ToString();
                int node = b["node"]?.ToObject<int>() ?? -1;
                var t = Node(root, node);
                if (!string.IsNullOrEmpty(bone) && t != null) _bone[bone] = t;
            }
            Head = Bone("head");

            foreach (var g in vrm["blendShapeMaster"]?["blendShapeGroups"] ?? new JArray())
            {
                string label = g["presetName"]?.ToString();
                // When presetName is missing the group name is used, and NormPreset lowercases it.
                if (label == null) label = g["name"]?.ToString();    // presetName есть не у всех
                string gpreset = NormPreset(label);
                var list = new List<(int, float)>();
                foreach (var bind in g["binds"] ?? new JArray())
                {
                    int mesh   = bind["mesh"]?.ToObject<int>() ?? -1;          // индекс меша в файле
                    int idx    = bind["index"]?.ToObject<int>() ?? -1;         // индекс blendShape в этом меше
                    // weight у VRM 0.0 — в 0..100; переводим в долю 0..1, на силу формы она множится в LateUpdate.
                    float frac = (bind["weight"]?.ToObject<float>() ?? 100f) / 100f;
                    if (mesh >= 0 && idx >= 0)
                    {
                        int t = Target(mesh, idx, Name(names, mesh, idx));
                        if (t >= 0) list.Add((t, frac));
                    }
                }
                Keep(gpreset, list);
            }
        }

        // ────── VRM 1.0 ──────

        void ReadVrm1(JToken vrm, JObject root, List<string[]> names)
        {
            Title = vrm["meta"]?["name"]?.ToString();
            var hb = vrm["humanoid"]?["humanBones"] as JObject;
            if (hb != null)
                foreach (var kv in hb)    // 1.0: словарь имена→описания (не массив)
                {
                    var t = Node(root, kv.Value?["node"]?.ToObject<int>() ?? -1);
                    // 1.0 names the thumb metacarpal/proximal/distal; Unity (and 0.0) proximal/intermediate/distal.
                    if (t != null) _bone[kv.Key.Replace("ThumbProximal", "ThumbIntermediate").Replace("ThumbMetacarpal", "ThumbProximal")] = t;
                }
            Head = Bone("head");

            // 1.0: экспрессии и привязки по узлам, не по мешам
            var nodes = root["nodes"] as JArray;
            var ex = vrm["expressions"]?["preset"] as JObject;
            if (ex == null) return;
            foreach (var kv in ex)
            {
                string preset = NormPreset(kv.Key);
                var list = new List<(int, float)>();
                foreach (var b in kv.Value?["morphTargetBinds"] ?? new JArray())
                {
                    int node = b["node"]?.ToObject<int>() ?? -1;
                    int idx  = b["index"]?.ToObject<int>() ?? -1;
                    // VRM 1.0 weights are already 0..1, and a missing weight counts as 1.
                    float w  = b["weight"]?.ToObject<float>() ?? 1f;
                    // VRM 1.0 binds point at a node, so the mesh index comes from that node's
                    // "mesh" field. A node without a mesh gives -1, and the bind is dropped.
                    int mesh = node >= 0 && nodes != null && node < nodes.Count
                        ? nodes[node]["mesh"]?.ToObject<int>() ?? -1 : -1;
                    if (mesh >= 0 && idx >= 0)
                    {
                        int t = Target(mesh, idx, Name(names, mesh, idx));
                        if (t >= 0) list.Add((t, w));
                    }
                }
                Keep(preset, list);
            }
        }

        static string Name(List<string[]> names, int mesh, int idx)
            => mesh < names.Count && idx < names[mesh].Length ? names[mesh][idx] : null;

        void Keep(string preset, List<(int t, float k)> list)
        {
            // Presets with no resolvable target are never stored, so Presets lists only handles
            // that move something.
            if (string.IsNullOrEmpty(preset) || list.Count == 0) return;
            _bind[preset] = list.ToArray();
            // Every stored preset gets a _now entry at 0, and Set only writes keys that are in
            // _bind. This keeps _bind[kv.Key] in LateUpdate from missing.
            _now[preset] = 0;
        }

        /// <summary>Привести канонические имена VRM к тем, что понятны обёртке.</summary>
        static string NormPreset(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // VRM 1.0 names are folded onto the VRM 0.0 style names ("happy" becomes "joy", "aa"
            // becomes "a"), so Set works the same for both versions.
            switch (s.Trim().ToLowerInvariant())
            {
                case "aa": return "a";  case "ih": return "i";  case "ou": return "u";
                case "ee": return "e";  case "oh": return "o";
                case "happy": return "joy"; case "sad": return "sorrow"; case "relaxed": return "fun";
                case "blinkleft": return "blink_l"; case "blinkright": return "blink_r";
                default: return s.Trim().ToLowerInvariant();    // angry, surprised, neutral — уже по-своему
            }
        }

        /// <summary>Найти (renderer, индекс шейпа, полная сила формы) по номеру меша и индексу в файле.</summary>
        int Target(int mesh, int idx, string morph)
        {
            SkinnedMeshRenderer r = null; int ri = -1;
            string wantNode = mesh >= 0 && mesh < _meshNode.Length ? _meshNode[mesh] : null;
            // 1) по ИМЕНИ цели морфа: оно указывает на тот меш, где лежит
            //    форма ЗАДУМАННО. По номеру ставим только когда по имени не вышло.
            if (!string.IsNullOrEmpty(morph))
                foreach (var rr in _skins)
                {
                    // A match by morph name wins over the file's mesh number. The renderer of the bind's
                    // own mesh node is preferred; else the first renderer that has a shape of that name.
                    int i = rr.sharedMesh != null ? rr.sharedMesh.GetBlendShapeIndex(morph) : -1;
                    if (i < 0) continue;
                    bool own = wantNode != null && (rr.name == wantNode || rr.name.StartsWith(wantNode));
                    if (r == null || own) { r = rr; ri = i; }
                    if (own) break;
                }
            // 2) не нашли — по номеру меша, но ТОЛЬКО если его рендерер тот же (по имени узла меша),
            //    а не просто такого же числа ручек.
            if (r == null)
            {
                foreach (var rr in _skins)
                {
                    // The file's index is used directly only when the mesh actually has that many
                    // shapes.
                    if (rr.sharedMesh == null || idx >= rr.sharedMesh.blendShapeCount) continue;
                    // With no node name known, the first renderer that has enough shapes is
                    // accepted.
                    if (wantNode == null || rr.name == wantNode || rr.name.StartsWith(wantNode)) { r = rr; ri = idx; break; }
                }
            }
            if (r == null) return -1;
            // The same renderer and shape index always reuse one slot. That lets several presets
            // sum into a single _acc entry instead of overwriting each other's
            // SetBlendShapeWeight.
            for (int t = 0; t < _target.Count; t++)
                if (_target[t].r == r && _target[t].idx == ri) return t;
            int fc = r.sharedMesh.GetBlendShapeFrameCount(ri);
            // Full strength is the weight of the shape's last frame, so a 0..1 share maps onto the
            // mesh's own scale. With a last frame at 100, a share of 0.5 sets 50.
            float full = fc > 0 ? r.sharedMesh.GetBlendShapeFrameWeight(ri, fc - 1) : 1f;
            // A zero or negative last frame would silence the shape, so 1 is used instead.
            if (full <= 0) full = 1f;     // вырожденная цель — полной силой считаем 1
            _target.Add((r, ri, full));
            return _target.Count - 1;
        }

        Transform Node(JObject root, int node)
        {
            var nodes = root["nodes"] as JArray;
            if (node < 0 || nodes == null || node >= nodes.Count) return null;
            string name = nodes[node]["name"]?.ToString();
            if (string.IsNullOrEmpty(name)) return null;
            // The file's node name is matched against Transform names in the hierarchy. The first
            // match wins, and an unnamed node gives null.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
