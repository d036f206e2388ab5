/*
 * Sets up the face component and builds its avatar. Start gathers the sibling components, adds a
 * 2D voice source, reads the stored flags and avatar index, then calls Rebuild. Rebuild tears down
 * everything tied to the previous model and, when a prefab applies, loads it. It then calls Dress,
 * which fills the bone, morph, material and bounds state that the later build steps read. The
 * morph table _byName and the material lists are cleared and refilled on every Rebuild, so nothing
 * from an earlier avatar survives into the next one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ixmero
{
    public partial class IxmeroFace : MonoBehaviour
    {
        // In Start, because the components beside her are added after her own Awake.
        void Start()
        {
            _net = GetComponent<AgentClient>();
            _showMusic = GetComponent<ShowMusic>();
            // Свой источник голоса: ShowMusic держит на этом же объекте свои два.
            _voice = gameObject.AddComponent<AudioSource>();
            _voice.playOnAwake = false;
            _voice.loop = false;
            // A spatialBlend of 0 makes the voice fully 2D, so its volume does not depend on where
            // the listener is.
            _voice.spatialBlend = 0f;

            // Каталог переезжает до чтения номера аватара.
            MigrateCatalog();
            // Only a stored 1 turns a flag on; a missing key or any other value leaves it off.
            MedicalCrossOn = PlayerPrefs.GetInt(CrossKey, 0) == 1;
            ThirdEyeOn = PlayerPrefs.GetInt(EyeKey, 0) == 1;
            int saved = PlayerPrefs.GetInt(AvatarKey, 0);
            // The double modulo maps any stored index, negative ones included, into range. With 5
            // avatars a stored -1 gives -1 % 5 = -1, then (-1 + 5) % 5 = 4. Avatars must not be
            // empty here.
            AvatarIndex = (saved % Avatars.Length + Avatars.Length) % Avatars.Length;
            modelResource = Cur.resource;
            CurrentLook = StoredLook(AvatarIndex);
            // Every look other than Original and White counts as futuristic.
            futuristic = CurrentLook != Look.Original && CurrentLook != Look.White;
            showWire = HasWire(CurrentLook);
            BuildPostFx();
            Rebuild();
        }

        /// <summary>
        /// Builds the current avatar from Resources: the old model and everything hung on it go,
        /// the new one is found through (face mesh, bones, morphs, materials of the look), then
        /// lights, dust, emblems, stored garments, body clips and the wire. A VRM avatar (VrmHost
        /// draws it) and a worn orb (OrbAvatar draws it) get no model of her own.
        /// </summary>
        void Rebuild()
        {
            // A wire coroutine still stepping on the old model is stopped here, and its pending
            // flag is dropped.
            if (_wireCo != null) { StopCoroutine(_wireCo); _wireCo = null; }
            _wirePending = false;
            // Garments come off while the old model still exists, before it is killed.
            _wardrobe.Undress();
            Kill(_model);
            if (_dust != null) Kill(_dust.gameObject);
            _globe?.Dispose();
            _body?.Dispose();
            // Every reference into the old model is nulled and every flag and cache is reset. A
            // missing bone or mesh in the new model then stays null rather than pointing at
            // destroyed objects.
            _model = null; _faceSmr = null; _boundsRef = null; _dust = null; _globe = null; _body = null;
            _head = _jawBone = _lUpperArm = _rUpperArm = _lForearm = _rForearm = _lHand = _rHand = null;
            _lMid = _lIndex = _lPinky = _rMid = _rIndex = _rPinky = _lFoot = _rFoot = _hipBone = null;
            _wireSmr = null; _wireMat = null; _wireToFace = null; _medicalCross = _thirdEye = null;
            _rigSet = _standSet = _hasEyes = false;
            _flickerOff = false;
            _byName.Clear(); _acc.Clear();
            _skinMats.Clear(); _eyeMats.Clear(); _teethMats.Clear(); _clipMats.Clear();

            // A worn orb or a Foreign avatar skips the load entirely, so no prefab and no warning
            // follow for those two cases.
            var prefab = Orbs.Worn != null || Foreign ? null : Resources.Load<GameObject>(Cur.resource);
            if (prefab != null)
            {
                _model = Instantiate(prefab, transform, false);
                Dress();
            }
            else if (Orbs.Worn == null && !Foreign)
                Debug.LogWarning($"[IxmeroFace] аватара «{Cur.label}» нет на диске: положи {Cur.resource}.fbx в Assets/Models/Resources/");

            // Ключи лица: всё, что толкает Update, — выражения, жизнь, рот.
            var keys = new List<string>();
            // Want keeps keys in first-seen order and skips duplicates, so a key named both by
            // blinking and by an expression is added once.
            void Want(IEnumerable<string> list) { foreach (var k in list) if (!keys.Contains(k)) keys.Add(k); }
            if (_faceSmr != null)
            {
                Want(BlinkKeys); Want(BrowRaiseKeys); Want(LookLeft); Want(LookRight); Want(LookUp); Want(LookDown);
                Want(BreathKeys); Want(ThroatIn); Want(ThroatOut); Want(SwallowKeys); Want(SwallowLift);
                // Each expression part contributes only its morph id here; its second value is
                // ignored.
                foreach (var e in Exprs) foreach (var (id, _) in e.parts) Want(new[] { id });
                BuildPoses();
                Want(_mouthKeys);
            }
            else
            {
                // Without a face mesh the mouth tables become empty arrays rather than null, and
                // _accKeys ends up empty.
                _poseIdx = null;
                _mouthKeys = new string[0];
                _mouthW = _mouthT = _mouthRelease = new float[0];
            }
            _accKeys = keys.ToArray();
            // Every pushed key starts at zero in _acc, and there is one zeroed weight per
            // expression.
            foreach (var k in _accKeys) _acc[k] = 0f;
            _exprW = new float[Exprs.Length];

            // BuildStudio runs for every avatar, even one with no model of her own, before the
            // early return.
            BuildStudio();
            if (_model == null)
            {
                Debug.Log($"[IxmeroFace] аватар «{Cur.label}»: " + (Orbs.Worn != null ? "сфера «" + Orbs.Worn.name + "»" : "VRM " + Cur.vrm) + " — своей модели не рисую");
                return;
            }
            if (_head != null || _faceSmr != null) ComputeFaceForward();
            if (_boundsRef != null) BuildDust();
            BuildMedicalCrossPreview();
            WearStored();
            _body = new BodyAnim();
            _body.Bind(_model, Cur.animationSet);
            FullBody = Cur.fullBody;
            if (SearchGlobeOn)
            {
                _globe = new SearchGlobe();
                // The globe radius scales with the clipped bounds height: a model 1.7 units from
                // feet to top gets 1.7 × RadiusOfHeight.
                _globeRadius = (_clipTopY - _clipFeetY) * SearchGlobe.RadiusOfHeight;
                _globe.Build(transform, _globeRadius);
            }
            if (showWire && _faceSmr != null)
            {
                // With _sliceNext set, the wire is built over several frames by a coroutine kept
                // in _wireCo, which the next Rebuild stops. Otherwise it is built at once.
                if (_sliceNext) _wireCo = StartCoroutine(WireSteps(true));
                else BuildWire();
            }
            Debug.Log($"[IxmeroFace] аватар «{Cur.label}» собран: {_model.name}, лицо {(_faceSmr != null ? _faceSmr.name : "—")}, " +
                      $"морфов {_byName.Count}, вид {CurrentLook}");
        }

        /// <summary>Face mesh, bones, morph table, bounds and the materials of the look, from the new model.</summary>
        void Dress()
        {
            _faceSmr = FindFaceSmr();
            // Bone stores the found bone's local rotation as its rest pose. A missing bone returns
            // null and leaves the ref field holding its previous value.
            Transform Bone(string key, ref Quaternion rest) { var b = FindBone(key); if (b != null) rest = b.localRotation; return b; }
            _head = Bone("cc_base_head", ref _headBaseRot);
            _jawBone = Bone("cc_base_jawroot", ref _jawBaseRot);
            _lUpperArm = Bone("cc_base_l_upperarm", ref _lArmBase);
            _rUpperArm = Bone("cc_base_r_upperarm", ref _rArmBase);
            _lForearm = Bone("cc_base_l_forearm", ref _lForeBase);
            _rForearm = Bone("cc_base_r_forearm", ref _rForeBase);
            _lHand = FindBone("cc_base_l_hand"); _rHand = FindBone("cc_base_r_hand");
            _lMid = FindBone("cc_base_l_mid1"); _rMid = FindBone("cc_base_r_mid1");
            _lIndex = FindBone("cc_base_l_index1"); _rIndex = FindBone("cc_base_r_index1");
            _lPinky = FindBone("cc_base_l_pinky1"); _rPinky = FindBone("cc_base_r_pinky1");
            _lFoot = FindBone("cc_base_l_foot"); _rFoot = FindBone("cc_base_r_foot");

            // Морфы по имени в нижнем регистре; старые имена CC3 — ещё и под новыми.
            foreach (var smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = smr.sharedMesh;
                if (mesh == null) continue;
                for (int i = 0; i < mesh.blendShapeCount; i++)
                {
                    // Names are lowercased, so "Eye_Blink_L" and "eye_blink_l" share one entry,
                    // and lookups must use lowercase keys.
                    string n = mesh.GetBlendShapeName(i).ToLowerInvariant();
                    var shape = new Shape { smr = smr, idx = i };
                    AddShape(n, shape);
                    // The same Shape is filed under its own name and under each name Cc3ToCc4 maps
                    // it to. A name found on several meshes lists a Shape for each one.
                    if (Cc3ToCc4.TryGetValue(n, out var cc4)) foreach (var t in cc4) AddShape(t, shape);
                }
            }

            // Облик: в голограмме брови/ресницы/окклюзия прячутся, кожа, глаза и зубы — на своём шейдере.
            bool holo = CurrentLook != Look.Original;
            // If the holo shader is not found, the loop below only tracks the biggest renderer and
            // leaves every material as it was.
            var holoShader = holo ? Shader.Find("Ixmero/Holo") : null;
            Renderer biggest = null;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                // The biggest renderer is chosen by the squared diagonal of its world bounds. It
                // is picked before the hide check, so hidden renderers can win too.
                if (biggest == null || r.bounds.size.sqrMagnitude > biggest.bounds.size.sqrMagnitude) biggest = r;
                if (holoShader == null) continue;
                string n = r.name.ToLowerInvariant();
                if (Match(n, HideKeys)) { r.enabled = false; continue; }
                // DarkKeys is tested first, so a name matching both DarkKeys and KeepKeys lands in
                // the teeth list.
                var list = Match(n, DarkKeys) ? _teethMats : Match(n, KeepKeys) ? _eyeMats : _skinMats;
                var own = r.sharedMaterials;
                var mats = new Material[own.Length];
                for (int i = 0; i < own.Length; i++)
                {
                    // Each slot gets a fresh holo material that keeps the old main texture when
                    // there is one. It is recorded both in its category list and in _clipMats.
                    mats[i] = new Material(holoShader) { name = "IxmeroHolo_" + r.name };
                    if (own[i] != null && own[i].mainTexture != null) mats[i].mainTexture = own[i].mainTexture;
                    list.Add(mats[i]);
                    _clipMats.Add(mats[i]);
                }
                // The sharedMaterials getter returns a copy, so the new array must be assigned
                // back as a whole.
                r.sharedMaterials = mats;
            }

            _boundsRef = _faceSmr != null ? _faceSmr : biggest;
            // With no renderer at all, the bounds have zero size at the model's position, so feet
            // and top Y are equal and a search globe built from them gets radius 0.
            Bounds b = _boundsRef != null ? _boundsRef.bounds : new Bounds(_model.transform.position, Vector3.zero);
            _clipFeetY = b.min.y;
            _clipTopY = b.max.y;
            // Without a head bone, the head reference height falls back to the top of the bounds.
            _headRefY = _head != null ? _head.position.y : _clipTopY;
            var lEye = FindBone("cc_base_l_eye");
            var rEye = FindBone("cc_base_r_eye");
            _hasEyes = lEye != null && rEye != null;
            // The eye bounds span both eye bone positions; they are only valid when _hasEyes is
            // true.
            if (_hasEyes) { _eyesB = new Bounds(lEye.position, Vector3.zero); _eyesB.Encapsulate(rEye.position); }
        }

        void AddShape(string name, Shape shape)
        {
            // The first shape under a name creates its list; later ones append to it.
            if (!_byName.TryGetValue(name, out var list)) _byName[name] = list = new List<Shape>();
            list.Add(shape);
        }
    }
}
