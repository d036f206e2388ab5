using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Одевание персонажа и гардероб.
    ///
    /// Модель задаётся как `<персонаж>[/<вариант>]`; комната (фигура) берётся по первому
    /// сегменту и определяет папку гардероба `Resources/Wardrobe/<комната>`. Персонажи,
    /// которых нет в словаре, не одеваются.
    ///
    /// Вещь = префаб со скиннед-кусками, которые одеваются на кости тела модели.
    /// Одна вещь в слоте: надели новую — прошлая снята.
    /// </summary>
    public class Wardrobe
    {
        // Комната фигуры по персонажу.
        static readonly Dictionary<string, string> Rooms = new Dictionary<string, string>
        {
            { "katya", "female" },
            { "camila", "female" },
            { "black_mamba", "female" },
            { "profesor", "male" },
            { "brutall", "male" },
        };

        // Общие вещи: ищутся после комнатных, так комнатная вещь с тем же именем перекрывает общую.
        public const string Shared = "all";

        // Слоты: «cloth» — накидка-всё-разом, «top»/«bottom» — верх и низ раздельно,
        // «hair», «shoes», «glasses». «cloth» и «top»/«bottom» гасят друг друга.
        public const string Cloth = "cloth";
        public const string Hair = "hair";
        public const string Shoes = "shoes";
        public const string Top = "top";
        public const string Bottom = "bottom";
        public const string Glasses = "glasses";
        public static readonly string[] Kinds = { Cloth, Top, Bottom, Hair, Shoes, Glasses };

        class Slot
        {
            public string item;
            public GarmentPose pose;
            // Прицельный родитель по глазам модели; снимается вместе с вещью.
            public Transform aim;
            // Маска тела вещи — индексы треугольников тела в порядке подмешей;
            // null — маски нет, или в модели другое число вершин
            public int[] mask;
            public readonly List<GameObject> worn = new List<GameObject>();
            public readonly List<Renderer> hidden = new List<Renderer>();
            // Copies .materials made for the tint; they go with the garment.
            public readonly List<Material> tinted = new List<Material>();
        }
        readonly Dictionary<string, Slot> _on = new Dictionary<string, Slot>();

        // Маска тела под одеждой: тело заменяют копией с вычищенными треугольниками.
        // Треугольники родного меша читаем один раз.
        Transform _maskModel;
        SkinnedMeshRenderer _body;
        Mesh _bodyOwn;   // родной меш тела
        Mesh _bodyCut;   // его копия — с неё и режем
        int[][] _bodyTris;

        /// <summary>
        /// Кого одевает модель: первая часть имени ресурса.
        /// </summary>
        public static string ModelOf(string modelResource)
        {
            if (string.IsNullOrEmpty(modelResource)) return null;
            int slash = modelResource.IndexOf('/');
            // "katya/red" gives "katya". A leading slash yields the whole string.
            return slash > 0 ? modelResource.Substring(0, slash) : modelResource;
        }

        public static string RoomOf(string modelResource)
        {
            string model = ModelOf(modelResource);
            // A model not in Rooms has no room, so it has no folder and no items.
            return model != null && Rooms.TryGetValue(model, out string room) ? room : null;
        }

        public static string FolderOf(string modelResource)
        {
            string room = RoomOf(modelResource);
            return room != null ? "Wardrobe/" + room : null;
        }

        public static Garment[] Items(string modelResource)
        {
            string roomFolder = FolderOf(modelResource);
            if (string.IsNullOrEmpty(roomFolder)) return Array.Empty<Garment>();
            string model = ModelOf(modelResource);
            var list = new List<Garment>();
            // Комнатная папка первой: вещь комнаты перекрывает общую с тем же именем.
            var folders = new[] { roomFolder, "Wardrobe/" + Shared };
            foreach (string folder in folders)
            foreach (var prefab in Resources.LoadAll<GameObject>(folder))
            {
                var garment = prefab.GetComponent<Garment>();
                // Prefabs without a Garment, or without any GarmentPart (inactive ones included),
                // are not offered, nor a shared one under the name of a room one already listed.
                if (garment != null && garment.GetComponentInChildren<GarmentPart>(true) != null
                    && Fits(garment, model) && !list.Exists(g => g.name == garment.name))
                    list.Add(garment);
            }
            // Ordinal order does not depend on the current culture.
            list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            return list.ToArray();
        }

        // Вещь может быть зашита под отдельных персонажей. Пустой список = везде.
        static bool Fits(Garment g, string model)
        {
            if (g.fits == null || g.fits.Length == 0) return true;
            foreach (string f in g.fits)
                if (f == model) return true;
            return false;
        }

        /// <summary>Карточка вещи в каталоге по комнате модели.</summary>
        public static string CardOf(string modelResource, string item)
        {
            string room = RoomOf(modelResource);
            // "outfit_female_<item>"; an empty string when the model has no room.
            return !string.IsNullOrEmpty(room) ? "outfit_" + room + "_" + item : "";
        }

        /// <summary>
        /// Карточка вещи: у комнатной вещи — по имени её комнаты, у общей — с именем модели.
        /// </summary>
        public static string CardOf(Garment g, string modelResource)
        {
            if (g == null || string.IsNullOrEmpty(g.room)) return CardOf(modelResource, g == null ? "" : g.name);
            if (g.room != Shared) return "outfit_" + g.room + "_" + g.name;
            string model = (modelResource ?? "").Split('/')[0];
            // "katya/red" with a shared "hat" gives "outfit_all_hat_katya".
            return "outfit_all_" + g.name + "_" + model;
        }

        /// <summary>Вещь по имени — из гардероба этой модели.</summary>
        public static Garment Find(string modelResource, string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            foreach (var g in Items(modelResource)) if (g.name == item) return g;
            return null;
        }

        /// <summary>
        /// A garment with an empty kind counts as cloth.
        /// </summary>
        public static string KindOf(Garment g) => g != null && !string.IsNullOrEmpty(g.kind) ? g.kind : Cloth;

        /// <summary>Прячет родные очки модели — то, что прячут очки из её гардероба.</summary>
        public static void HideNativeGlasses(Transform model, string modelResource)
        {
            if (model == null) return;
            foreach (var g in Items(modelResource))
            {
                // The glasses' hides lists are applied without wearing them.
                if (KindOf(g) != Glasses || g.hides == null) continue;
                foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                    foreach (string what in g.hides)
                        if (r.name == what || Named(r, what)) r.enabled = false;
            }
        }

        /// <summary>Вещи не носятся вместе: одна из них называет другую в clash или swaps.</summary>
        public static bool Apart(Garment a, Garment b)
        {
            if (a == null || b == null) return false;
            return Has(a.clash, b.name) || Has(b.clash, a.name)
                || Has(a.swaps, b.name) || Has(b.swaps, a.name);
        }

        static bool Has(string[] list, string name) => list != null && Array.IndexOf(list, name) >= 0;

        /// <summary>Слот можно оставить пустым: очки всегда, прочие — если есть снимаемая вещь этого слота.</summary>
        public static bool AddOn(string kind, Garment[] items)
        {
            // Glasses can always be left off; other slots only when a removable item exists.
            if (kind == Glasses) return true;
            if (items == null) return false;
            foreach (var g in items)
                if (KindOf(g) == kind && g.removable) return true;
            return false;
        }

        public string Worn(string kind) => kind != null && _on.TryGetValue(kind, out var slot) ? slot.item : "";

        // Надета ли сейчас хоть одна вещь.
        public static bool AnythingWorn { get; private set; }

        /// <summary>
        /// Надеть вещь. Вещь ищется по имени в гардеробе этой модели; не нашли — не надеваем.
        /// </summary>
        public bool Wear(Transform model, string modelResource, string item, Color tint)
        {
            if (model == null) return false;
            // An empty item counts as success with nothing worn.
            if (string.IsNullOrEmpty(item)) return true;

            Garment proto = Find(modelResource, item);
            if (proto == null)
            {
                Debug.LogWarning("[Гардероб] вещи «" + item + "» нет в " + FolderOf(modelResource)
                    + " — прогони Ixmero → Собрать гардероб");
                return false;
            }
            return Wear(model, proto, item, tint);
        }

        public bool Wear(Transform model, Garment proto, string item, Color tint)
        {
            if (model == null || proto == null) return false;

            // Кости тела модели, по имени.
            var bones = new Dictionary<string, Transform>();
            // Only the first transform with a given name is kept; later duplicates in the
            // hierarchy are ignored.
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;

            // Прицельный родитель по глазам ЭТОЙ модели: сюда цепляются вещи глазной посадки
            // вместо кости донора.
            Transform parent = null;
            if (!string.IsNullOrEmpty(proto.fitBone) && bones.TryGetValue(proto.fitBone, out var donor)
                && Aim(model, donor, proto, out var pos, out var scale))
            {
                parent = new GameObject("GarmentAim").transform;
                parent.SetParent(donor, false);
                parent.localPosition = pos;
                parent.localRotation = Quaternion.identity;
                parent.localScale = Vector3.one * scale;
                // Parts that name the fit bone are skinned to the aim parent instead of the donor
                // bone. Props become bones that parts can name.
                bones[proto.fitBone] = parent;
                // Подвесные кости — детьми того же родителя.
                if (proto.props != null)
                    foreach (var p in proto.props)
                    {
                        if (string.IsNullOrEmpty(p.name)) continue;
                        var prop = new GameObject(p.name).transform;
                        prop.SetParent(parent, false);
                        prop.localPosition = p.pos;
                        prop.localRotation = p.rot;
                        prop.localScale = p.scale;
                        bones[p.name] = prop;
                    }
                Debug.Log("[Гардероб] «" + proto.label + "» прицелена по глазам: "
                    + $"сдвиг {pos.ToString("F4")} м, размер ×{scale:F2}, "
                    + $"подвесных костей {(proto.props == null ? 0 : proto.props.Length)}");
            }

            GameObject instance = UnityEngine.Object.Instantiate(proto.gameObject);
            var parts = instance.GetComponentsInChildren<GarmentPart>(true);
            // Every bone is resolved before anything is taken off, so a garment rigged for another
            // skeleton fails and leaves the current slot as it was.
            var partBones = new Transform[parts.Length][];
            for (int i = 0; i < parts.Length; i++)
            {
                var names = parts[i].bones ?? Array.Empty<string>();
                partBones[i] = new Transform[names.Length];
                int missing = 0;
                string first = null;
                for (int b = 0; b < names.Length; b++)
                {
                    if (!bones.TryGetValue(names[b], out var bone))
                    {
                        missing++;
                        if (first == null) first = names[b];
                        continue;
                    }
                    partBones[i][b] = bone;
                }
                if (missing > 0)
                {
                    Debug.LogWarning($"[Гардероб] «{proto.label}» не надета: у модели нет {missing} "
                        + $"костей из {names.Length} (кусок «{parts[i].name}», первая — «{first}»). "
                        + "Вещь сшита на другой скелет.");
                    UnityEngine.Object.Destroy(instance);
                    // Props are children of the aim parent, so they go with it.
                    if (parent != null) UnityEngine.Object.Destroy(parent.gameObject);
                    return false;
                }
            }

            // Вещь забирает свой слот целиком; «накидка» ещё и гасит верх и низ раздельно,
            // а верх или низ снимают накидку.
            string kind = KindOf(proto);
            // The garment takes its whole slot. Cloth and top/bottom also clear each other.
            TakeOff(kind);
            if (kind == Top || kind == Bottom) TakeOff(Cloth);
            else if (kind == Cloth) { TakeOff(Top); TakeOff(Bottom); }

            var slot = new Slot { item = item, aim = parent };
            // Куски переносятся на модель и получают её кости.
            for (int i = 0; i < parts.Length; i++)
            {
                var smr = parts[i].GetComponent<SkinnedMeshRenderer>();
                if (smr == null) continue;
                // Parts move onto the model before the instance is destroyed, so they survive it.
                // Parts without a skinned renderer are destroyed along with the instance.
                smr.transform.SetParent(model, false);
                smr.bones = partBones[i];
                if (bones.TryGetValue(parts[i].root, out var root)) smr.rootBone = root;
                // Bounds are recomputed from the model's bones; CutBelow reads them.
                smr.updateWhenOffscreen = true;

                if (proto.tintable)
                    foreach (var mat in smr.materials) { slot.tinted.Add(mat); if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint); }
                slot.worn.Add(smr.gameObject);
            }
            UnityEngine.Object.Destroy(instance);

            if (proto.pose != null && proto.pose.Length > 0)
            {
                slot.pose = model.gameObject.AddComponent<GarmentPose>();
                slot.pose.Bind(model, proto.pose);
            }

            // Спрятать родные куски модели, которые вещь закрывает.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already off are skipped. TakeOff then re-enables only what
                // this garment turned off, never pieces hidden by another garment or disabled for
                // other reasons.
                if (!r.enabled || slot.worn.Contains(r.gameObject)) continue;
                foreach (string what in proto.hides)
                    if (r.name == what || Named(r, what))
                    {
                        r.enabled = false;
                        slot.hidden.Add(r);
                        break;
                    }
            }

            // The slot must be in _on and carry its mask before ApplyMask, which joins the masks
            // of all slots.
            _on[kind] = slot;
            // The flag is static, so it reflects whichever Wardrobe instance changed last.
            AnythingWorn = _on.Count > 0;

            // Маска тела под вещью.
            slot.mask = MaskFor(model, proto);
            ApplyMask(model);
            Debug.Log($"[Гардероб] надето «{proto.label}» ({kind}): кусков {slot.worn.Count}, "
                + $"спрятано родных {slot.hidden.Count}, "
                + $"кожи под ней {(slot.mask == null ? 0 : slot.mask.Length)} треугольников");
            return true;
        }

        // Тело модели (CC_Base_Body) для маски — кешируется по модели
        SkinnedMeshRenderer Body(Transform model)
        {
            // The cache belongs to one model. A different model drops it and destroys the earlier
            // cut copy.
            if (_maskModel != model)
            {
                if (_bodyCut != null) UnityEngine.Object.Destroy(_bodyCut);
                _body = null;
                _bodyOwn = null;
                _bodyCut = null;
                _bodyTris = null;
                _maskModel = model;
            }
            if (_body != null || model == null) return _body;
            foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "CC_Base_Body" && r.sharedMesh != null) { _body = r; break; }
            return _body;
        }

        int[] MaskFor(Transform model, Garment proto)
        {
            if (proto.bodyMask == null || proto.bodyMask.Length == 0) return null;
            var body = Body(model);
            if (body == null) return null;
            var own = _bodyOwn != null ? _bodyOwn : body.sharedMesh;
            // The mask is built for a body with maskVerts vertices. With any other count the
            // indices would point at unrelated triangles, so the mask is dropped. The count is
            // read from the native mesh even after the body has been switched to the copy.
            return own.vertexCount == proto.maskVerts ? proto.bodyMask : null;
        }

        void ApplyMask(Transform model)
        {
            var body = Body(model);
            if (body == null) return;
            var mask = new HashSet<int>();
            foreach (var s in _on.Values)
                if (s.mask != null) mask.UnionWith(s.mask);

            // The copy is made once per model. Its triangles are always rebuilt from _bodyTris,
            // read from the native mesh, so a garment that is taken off gets its skin back. If no
            // copy exists and the mask is empty, the native mesh is never touched.
            if (_bodyCut == null)
            {
                if (mask.Count == 0) return;           // кожи под вещью нет — трогать нечего
                _bodyOwn = body.sharedMesh;
                // GetTriangles needs a readable mesh. In that case the body stays whole, and since
                // no copy exists, the next call tries again.
                if (!_bodyOwn.isReadable)
                {
                    Debug.LogWarning("[Гардероб] тело не читается — кожу под одеждой не спрятать");
                    _bodyOwn = null;
                    return;
                }
                _bodyCut = UnityEngine.Object.Instantiate(_bodyOwn);
                // Keeps the native name instead of the clone name Unity gives.
                _bodyCut.name = _bodyOwn.name;
                _bodyTris = new int[_bodyOwn.subMeshCount][];
                for (int s = 0; s < _bodyTris.Length; s++)
                    _bodyTris[s] = _bodyOwn.GetTriangles(s);
                body.sharedMesh = _bodyCut;
            }

            int t = 0;
            for (int s = 0; s < _bodyTris.Length; s++)
            {
                var src = _bodyTris[s];
                var dst = new List<int>(src.Length);
                // The mask holds triangle indices counted across all submeshes in order, so t
                // keeps running from one submesh into the next. For example, if submesh 0 has 300
                // indices, it holds triangles 0 to 99, and the first triangle of submesh 1 is t =
                // 100.
                for (int i = 0; i < src.Length; i += 3, t++)
                    if (!mask.Contains(t)) { dst.Add(src[i]); dst.Add(src[i + 1]); dst.Add(src[i + 2]); }
                // Bounds are not recalculated; the copy keeps the bounds of the native mesh.
                _bodyCut.SetTriangles(dst, s, false);
            }
        }

        /// <summary>
        /// Размер и сдвиг родителя вещи по глазам этой модели: сдвиг — к середине между глазами,
        /// размер — по расстоянию между глазами. Костей глаз у модели нет — прицела не будет,
        /// вещь встанет по кости донора.
        /// </summary>
        static bool Aim(Transform model, Transform bone, Garment g, out Vector3 pos, out float scale)
        {
            pos = Vector3.zero;
            scale = 1f;
            Transform leftEye = null, rightEye = null;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                if (leftEye == null && t.name == "CC_Base_L_Eye") leftEye = t;
                else if (rightEye == null && t.name == "CC_Base_R_Eye") rightEye = t;
                if (leftEye != null && rightEye != null) break;
            }
            // Returning false leaves the parent null, so parts bind to the donor bone itself.
            if (leftEye == null || rightEye == null)
            {
                Debug.LogWarning("[Гардероб] «" + g.label + "»: у фигуры нет костей глаз — вещь встанет по кости донора");
                return false;
            }
            Vector3 eyes = bone.InverseTransformPoint((leftEye.position + rightEye.position) * 0.5f);
            float span = Vector3.Distance(leftEye.position, rightEye.position);
            // Scale follows the eye span, clamped to ±15%. A span of 0.066 against a fitSpan of
            // 0.06 gives 1.1; a span of 0.08 would give 1.33 and is clamped to 1.15. If either
            // span is near zero, the scale stays 1.
            if (g.fitSpan > 0.001f && span > 0.001f)
                scale = Mathf.Clamp(span / g.fitSpan, 0.85f, 1.15f);
            // fitAnchor is scaled with the parent, so a point at fitAnchor inside the aim parent
            // lands on this model's eye midpoint, given in donor-bone space.
            pos = eyes - scale * g.fitAnchor;
            return true;
        }

        // Кусок подходит по имени материала или меша, начинающемуся с заданного.
        static bool Named(Renderer r, string what)
        {
            foreach (var m in r.sharedMaterials)
                if (m != null && m.name.StartsWith(what)) return true;
            if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null && smr.sharedMesh.name.StartsWith(what)) return true;
            return false;
        }

        /// <summary>Показывает только те куски надетых вещей, чей верх выше заданной высоты.</summary>
        public void CutBelow(float y)
        {
            foreach (var slot in _on.Values)
                foreach (var go in slot.worn)
                {
                    var r = go != null ? go.GetComponent<Renderer>() : null;
                    if (r == null) continue;
                    // A piece whose top is exactly at y is hidden. The renderer is written only
                    // when its state changes.
                    bool visible = r.bounds.max.y > y;
                    if (r.enabled != visible) r.enabled = visible;
                }
        }

        /// <summary>Снять вещь слота и вернуть спрятанные ею родные куски.</summary>
        public void TakeOff(string kind)
        {
            if (kind == null || !_on.TryGetValue(kind, out var slot)) return;
            foreach (var go in slot.worn)
                if (go != null) UnityEngine.Object.Destroy(go);
            foreach (var m in slot.tinted) UnityEngine.Object.Destroy(m);
            if (slot.pose != null)
            {
                // The pose is reverted first. It is also disabled because Destroy only takes
                // effect at the end of the frame.
                slot.pose.Undo();
                slot.pose.enabled = false;
                UnityEngine.Object.Destroy(slot.pose);
            }
            if (slot.aim != null) UnityEngine.Object.Destroy(slot.aim.gameObject);
            foreach (var r in slot.hidden)
                if (r != null) r.enabled = true;
            _on.Remove(kind);
            AnythingWorn = _on.Count > 0;
            // The slot is removed before the mask is reapplied so its triangles come back. The
            // cached model is used because the caller passes none.
            if (slot.mask != null) ApplyMask(_maskModel);
        }

        /// <summary>Снять всё и вернуть телу родной меш.</summary>
        public void Undress()
        {
            // The keys are copied because TakeOff removes entries from _on.
            foreach (string kind in new List<string>(_on.Keys))
                TakeOff(kind);
            _on.Clear();
            AnythingWorn = false;
            // The native mesh goes back on the body before the copy it replaces is destroyed.
            if (_body != null && _bodyOwn != null) _body.sharedMesh = _bodyOwn;
            if (_bodyCut != null) UnityEngine.Object.Destroy(_bodyCut);
            _body = null;
            _bodyOwn = null;
            _bodyCut = null;
            _bodyTris = null;
            _maskModel = null;
        }
    }
}
