/*
 * Draws the worn orb preset every frame into a render texture through a command buffer and shows
 * that texture on a quad parented to the main camera. The quad fades in and out as a preset is
 * worn or taken off. Update turns the face's voice level into the global shader values
 * _IxmeroVoice, _IxmeroTalk, _OrbClock and _OrbFast. It builds the quad and materials the first
 * time something must be drawn, then sizes and places the quad by stage and docking. A
 * beginCameraRendering hook enables the quad's renderer only for the camera it was built under.
 * With the -orbtour argument it steps through every built-in preset instead, fakes speech and
 * saves two screenshots per preset before quitting.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Ixmero
{
    /// <summary>Сфера-аватар в руках Мииры: частицы на шейдере, которые переливаются
    /// и откликаются на голос.
    ///
    /// Сфера рисуется командным буфером в промежуточную текстуру. Её показывает квад
    /// перед главной камерой, который включается только для этой камеры и пока сфера видна.</summary>
    public sealed class OrbAvatar : MonoBehaviour
    {
        const float Dist = 1.4f;       // расстояние квада от камеры
        /// <summary>
        /// Share of the view height and of the camera's pixel size the orb takes outside desktop
        /// mode and the Show stage; otherwise the share is 1.
        /// </summary>
        const float ProgramShare = 0.6f;
        const float ChatShare = 0.4f;
        float _top;

        IxmeroFace _face;
        Camera _cam;
        MeshRenderer _rend;
        Material _mat;
        Material _show;
        RenderTexture _rt;
        CommandBuffer _cmd;
        /// <summary>
        /// Fade weight 0..1 of the whole orb: Before hides the quad near 0, and Update passes it as
        /// _Intensity to the show material.
        /// </summary>
        float _level;
        float _want;
        float _voice;
        float _talk;
        /// <summary>
        /// Shader time values that run faster while speaking and wrap every 100000 units of their
        /// own time.
        /// </summary>
        float _clock;
        float _fast;
        bool _tour;
        /// <summary>
        /// Unscaled time the current tour preset started; both the synthetic voice and the
        /// screenshot timing measure from it.
        /// </summary>
        float _tourAt;

        void Awake()                   // -orbtour: автообход пресетов с кадрами, только для сверки
        {
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (a == "-orbtour")
                {
                    _tour = true;
                }
            if (_tour)
            {
                NextTour();
            }
        }

        /// <summary>
        /// Starts at -1 so the first NextTour lands on preset 0.
        /// </summary>
        int _tourIdx = -1;

        void NextTour()
        {
            _tourIdx++;
            if (_tourIdx >= Orbs.Builtin.Length)
            {
                Application.Quit();
                return;
            }
            Orbs.Tour = Orbs.Builtin[_tourIdx];
            _tourAt = Time.unscaledTime;
            string p = System.IO.Path.Combine(Application.persistentDataPath, "orbtour.txt");
            // A failed write of the id file is ignored and the tour goes on.
            try { System.IO.File.WriteAllText(p, Orbs.Tour.id); } catch { }
            Debug.Log("[Orbs] обход: " + Orbs.Tour.id + " «" + Orbs.Tour.name + "»");
            StartCoroutine(TourShots(Orbs.Tour.id));
        }

        const float TourStep = 6f;

        System.Collections.IEnumerator TourShots(string id)
        {
            string dir = System.IO.Path.Combine(Application.persistentDataPath, "orbtour");
            System.IO.Directory.CreateDirectory(dir);
            // Update fakes silence for the first 1.5 s of each 3 s cycle and speech for the rest,
            // so the shot at 1.1 s is quiet and the one at 2.5 s is mid-speech.
            foreach (var (at, tag) in new[] { (1.1f, "quiet"), (2.5f, "voice") })
            {
                while (Time.unscaledTime - _tourAt < at)
                {
                    yield return null;
                }
                // Capturing after the frame has finished rendering puts the orb quad in the
                // screenshot.
                yield return new WaitForEndOfFrame();
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, id + "-" + tag + ".png"), shot.EncodeToPNG());
                Destroy(shot);
            }
        }

        void OnEnable() => RenderPipelineManager.beginCameraRendering += Before;
        void OnDisable() => RenderPipelineManager.beginCameraRendering -= Before;

        void OnDestroy()
        {
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }
            _cmd?.Release();
            // The quad under the camera outlives this component unless it goes with it.
            if (_rend != null) { Destroy(_rend.GetComponent<MeshFilter>().sharedMesh); Destroy(_rend.gameObject); }
            if (_mat != null) Destroy(_mat);
            if (_show != null) Destroy(_show);
        }

        void Before(ScriptableRenderContext ctx, Camera cam)
        {
            if (_rend != null)
            {
                // Runs before each camera renders, so within one frame the quad is on for the
                // build camera and off for every other one.
                _rend.enabled = cam == _cam && _level > 0.002f && (_face == null || !_face.Dark);
            }
        }

        void Update()
        {
            if (_face == null)
            {
                _face = GetComponent<IxmeroFace>();
                if (_face == null)
                {
                    return;
                }
            }
            float voice = Mathf.Clamp01(_face.VoiceLevel01);
            if (_tour)                           // обход: полторы секунды тишины, полторы речи
            {
                float p = Time.unscaledTime - _tourAt;
                // Example: at p = 2.0, p % 3 = 2.0 > 1.5, so voice = 0.55 + 0.4·sin(18), somewhere
                // in 0.15..0.95; at p = 1.0 voice is 0.
                voice = (p % 3f) > 1.5f ? 0.55f + 0.4f * Mathf.Sin(p * 9f) : 0f;
                // TourStep of 6 s gives each preset two quiet-then-speech cycles.
                if (p > TourStep)
                {
                    NextTour();
                }
            }
            // _voice rises by up to 9 per second and falls by up to 3.5, so a jump from 0 to 1
            // takes about 0.11 s and the drop back about 0.29 s.
            _voice = voice > _voice ? Mathf.MoveTowards(_voice, voice, 9f * Time.deltaTime)
                                    : Mathf.MoveTowards(_voice, voice, 3.5f * Time.deltaTime);
            Shader.SetGlobalFloat("_IxmeroVoice", _voice);
            // 1 только в речи: нарастает быстрее, чем сходит
            _talk = Mathf.MoveTowards(_talk, voice > 0.08f ? 1f : 0f, (voice > 0.08f ? 2f : 1.2f) * Time.deltaTime);
            Shader.SetGlobalFloat("_IxmeroTalk", _talk);
            _clock += Time.deltaTime * (1f + 1.2f * _voice);   // в речи часы идут чуть быстрее
            if (_clock > 100000f)                              // не дать float проваливаться в половинной точности
            {
                _clock -= 100000f;
            }
            Shader.SetGlobalFloat("_OrbClock", _clock);
            _fast += Time.deltaTime * (1f + 6f * _voice);      // быстрое время: голос ускоряет точки
            if (_fast > 100000f)
            {
                _fast -= 100000f;
            }
            Shader.SetGlobalFloat("_OrbFast", _fast);

            Orbs.SetDate(System.DateTime.Now);
            var worn = Orbs.Worn;
            _want = worn != null ? 1f : 0f;
            _level = Mathf.MoveTowards(_level, _want, 2.5f * Time.deltaTime); // 0.4с на появление и на уход

            if (worn == null && _level <= 0.002f)
            {
                return;
            }
            // Build leaves _rend null when there is no main camera or a material fails, so it is
            // tried again on the next frame.
            if (_rend == null)
            {
                Build();
                if (_rend == null)
                {
                    return;
                }
            }
            // While the orb fades out after removal, the last applied preset keeps drawing.
            if (worn != null && worn.id != _shown)
            {
                Orbs.Apply(_mat, worn);
                _shown = worn.id;
            }
            // Example: a 60° field of view gives height = 2·1.4·tan 30° ≈ 1.62, the full frustum
            // height at Dist; with share 0.6 the quad is about 0.97 high before the docking scale.
            float share = !DesktopWindow.OnDesktop && _face.stage != IxmeroFace.Stage.Show ? ProgramShare : 1f;
            float height = 2f * Dist * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float size = height * share;
            float top = _face.DockTop && !DesktopWindow.OnDesktop ? 1f : 0f;
            // Frame-rate independent easing: each frame closes 1 − e^(−5·dt) of the gap, about 8%
            // at 60 fps.
            _top = Mathf.Lerp(_top, top, 1f - Mathf.Exp(-Time.deltaTime * 5f));
            float scale = Mathf.Lerp(1f, ChatShare, _top);
            Transform tr = _rend.transform;
            // Docked, the quad rises by a third of the frustum height and shrinks to ChatShare;
            // the 1.02 factor makes it 2% larger than the area it covers.
            tr.localPosition = new Vector3(0f, height * 0.5f * 0.66f * _top, Dist);
            tr.localRotation = Quaternion.identity;
            tr.localScale = new Vector3(size * _cam.aspect * 1.02f * scale, size * 1.02f * scale, 1);

            // For example, 1920×1080 at share 0.6 gives 1152×648; any size change recreates the
            // texture and rebinds it on the show material.
            int w = Mathf.Max(Mathf.RoundToInt(_cam.pixelWidth * share), 8);
            int h = Mathf.Max(Mathf.RoundToInt(_cam.pixelHeight * share), 8);
            if (_rt == null || _rt.width != w || _rt.height != h)
            {
                if (_rt != null)
                {
                    _rt.Release();
                    Destroy(_rt);
                }
                _rt = Orbs.MakeTarget(w, h);
                _show.mainTexture = _rt;
            }
            _cmd.Clear();
            Orbs.Draw(_cmd, _rt, _mat);
            Graphics.ExecuteCommandBuffer(_cmd);
            _show.SetFloat("_Intensity", _level);
        }

        /// <summary>
        /// Id last applied to _mat; it starts as a single space, so the first worn preset with a
        /// different id gets applied.
        /// </summary>
        string _shown = " ";

        void Build()
        {
            _cam = Camera.main;
            if (_cam == null)
            {
                return;
            }
            _mat = Orbs.Make(Orbs.Builtin[0]);
            _show = Orbs.MakeShow(null);
            if (_mat == null || _show == null)
            {
                return;
            }
            _cmd = new CommandBuffer { name = "IxmeroOrb" };
            var go = new GameObject("IxmeroOrb");
            // Keeping local coordinates camera-relative lets Update place the quad at z = Dist
            // straight in front of the camera.
            go.transform.SetParent(_cam.transform, false);
            var m = new Mesh { name = "IxmeroOrbQuad" };
            m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Both triangles wind clockwise as seen from the camera looking along +z, which Unity
            // treats as the front face.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            go.AddComponent<MeshFilter>().sharedMesh = m;
            _rend = go.AddComponent<MeshRenderer>();
            _rend.shadowCastingMode = ShadowCastingMode.Off;
            _rend.receiveShadows = false;
            _rend.sharedMaterial = _show;
            _rend.enabled = false;
        }
    }
}
