/*
 * Drives the scene around the face model: a full-screen code-rain quad tied to the camera, a dust
 * particle system for the head-to-body morph and for footsteps, camera framing that blends between
 * a head shot and a body shot, and helpers that find the face mesh and bones and write morph
 * weights. AimCamera reads its framing box from CamRig, and DriveSteps reads the floor height from
 * the same box. BuildDust has to run before DriveDust or DriveSteps can do anything, because both
 * return while _dust is null. Morph weights go in two steps: Push calls add into _acc, then Flush
 * writes every accumulated key to the SkinnedMeshRenderers listed in _byName.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;
namespace Ixmero
{
    public partial class IxmeroFace:MonoBehaviour 
    {
        [Header("Источник (Assets/Models/Resources)")]public string modelResource="face_source";
        [Header("Вид")][Tooltip("ВЫКЛ = настоящий аватар CC (родная кожа/глаза, чтобы узнать его). ВКЛ = циан-голограмма: тёмно-синяя светящаяся оболочка.")]
        public bool futuristic = true;
        [Tooltip("Неон-сетка ПОВЕРХ кожи (те же треугольники модели). Щёлкается прямо в Play — снял/поставил, видно разницу. Независима от Futuristic: можно голограмму без сетки и наоборот.")]
        public bool showWire = true;
        /// <summary>
        /// Starts as NeonGrid; DriveSteps does nothing while this is Look.Original.
        /// </summary>
        public Look CurrentLook { get; private set; } = Look.NeonGrid;
        readonly Wardrobe _wardrobe=new Wardrobe();
        /// <summary>
        /// Splits a packed 0xRRGGBB integer into three 0..1 channels with alpha 1, e.g. 0xFF8000
        /// gives (1, 0.5, 0).
        /// </summary>
        static Color Hex(int hex) => new Color(((hex>>16)&0xFF)/255f,((hex>>8)&0xFF)/255f,(hex&0xFF)/255f);
        readonly Color skinColor = Hex(0x0A1C30);
        readonly Color wireColor = Hex(0x1FB4FF);
        [Header("Футуристический вид (крутится прямо в Play)")]
        [Range(0f,3f)] public float skinBrightness = 1.2f;
        [Range(0f,3f)] public float rimStrength   = 0.9f;
        [Range(0.5f,6f)] public float rimPower    = 3f;
        [Tooltip("Сколько светотени родной кожи проступает (нос/губы/скулы)")] [Range(0f,1f)] public float texDetail = 0.6f;
        public string ActionState { get; private set; } = "idle";
        public string ActionPhase { get; private set; } = "completed";
        public string ActionLabel { get; private set; } = "";
        /// <summary>
        /// Multiplier on the code-rain intensity in DriveRain; 0 leaves the overlay enabled but at
        /// zero intensity.
        /// </summary>
        public float StageGlow { get; set; } = 1f;
        [Header("Жизнь (демо, потом заменит бэкенд)")]
        public bool autoBlink = true;
        [Tooltip("Прогоняет ВСЕ выражения из таблицы Exprs по кругу (имя пишется в Console). Выкл = лицо спокойное, эмоции только по вызову Emote(имя) — так будет с бэкендом.")]
        public bool autoEmote = true;
        [Tooltip("Сколько секунд держится одно выражение (пауза-нейтраль между ними — 40% от этого)")][Range(0.5f,6f)]public float emoteHold = 2.2f;
        [Tooltip("Секунды на переход между выражениями. Меньше — резче мимика, больше — плавнее.")][Range(0.1f,2f)]public float emoteFade = 0.45f;
        public bool idleMotion = true;
        [Header("Рот")]
        public float jawOpenDegrees = 18f;
        [Header("Речь от бэкенда")]
        [Tooltip("Пока играет ответ мозга — губы идут ПО ЗВУКУ (спектр), а демо-рандом молчит.")]
        [Range(0.5f,4f)] public float lipGain = 1.8f;
        [Header("Тело/руки (демо-оживление)")]
        [Tooltip("Опускает руки из T-позы по бокам + лёгкое дыхание/покачивание. Реальные жесты/ходьба — потом через Mixamo.")]
        public bool bodyIdle = true;
        [Tooltip("На сколько опустить руки из T-позы. Крути, пока не лягут по бокам. Если ПОДНИМАЮТСЯ — поставь минус.")]
        [Range(-90f,90f)] public float armLower = 55f;
        [Header("Камера — крути Cam Yaw, пока не появится ЛИЦО")]
        public bool aimCamera = true;
        public float camDistance = 1.4f;
        [Tooltip("Точка взгляда по высоте головы (подними, чтобы смотреть на лицо, а не под подбородок)")]
        [Range(0f,2f)] public float camHeight = 0.6f;
        [Tooltip("Наклон камеры в кадре ТЕЛА, градусы. МИНУС = камера выше фигуры и смотрит чуть сверху. 0 = камера на уровне бёдер (центр коробки модели), и тогда лицо снимается снизу вверх. Кадра головы не касается. Крутится прямо в Play.")]
        [Range(-30f,10f)] public float bodyPitch = -14f;
        [Header("Два состояния: разговор (голова) → тап → трансформация (тело)")]
        [Tooltip("ВКЛ = старт с головы (разговор). Клик/тап в Game View — разворот и вырастает тело. Тап ещё раз — назад к голове.")]
        public bool twoStates = true;
        [Tooltip("Кадр тела: больше — дальше камера, влезает всё тело")]
        [Range(0.6f,2f)] public float bodyFrame = 1.05f;
        [Tooltip("Купленный аватар ходит постоянно: клипа покоя в проекте нет, и без ходьбы он стоит в позе покоя из FBX. Переключается клавишей F11 в репетиции.")]
        public bool walkAlways = true;
        [Tooltip("Секунды на трансформацию голова↔тело")]
        [Range(0.4f,4f)] public float transitionSeconds = 1.6f;
        [Tooltip("Где отрезать тело в режиме «только голова»: выше — срез ближе к подбородку (парящая голова), ниже — видно шею/плечи")]
        [Range(0.6f,0.95f)] public float neckLine = 0.9f;
        [Header("Свечение (постобработка URP)")]
        [Tooltip("Bloom — свет растекается за края линий и контура. Это и есть «дорогой» вид; разрешение (4К) на телефоне решает куда меньше.")]
        public bool bloom = true;
        [Range(0f,3f)] public float bloomIntensity = 1.1f;
        [Tooltip("Ниже порог — светится больше пикселей (может выбелить лицо). Выше — только самые яркие.")]
        [Range(0f,2f)] public float bloomThreshold = 0.75f;
        readonly List<Material> _skinMats=new List<Material>();
        readonly List<Material> _eyeMats=new List<Material>();
        readonly List<Material> _teethMats=new List<Material>();
        readonly List<Material> _clipMats=new List<Material>();
        Vector3 _faceFwd=Vector3.forward;
        /// <summary>
        /// Morph key to every (renderer, blend-shape index) pair that carries it, so one key can
        /// drive the same shape on several meshes at once.
        /// </summary>
        readonly Dictionary<string,List<Shape>> _byName=new Dictionary<string,List<Shape>>();
        /// <summary>
        /// Per-key weight in 0..1; Push only adds to keys already present here, so a key that was
        /// never registered is silently ignored.
        /// </summary>
        readonly Dictionary<string,float> _acc=new Dictionary<string,float>();
        float _momentaryHold=0.8f;
        int _poseHold=1;
        int _demoPose=2;
        float _nextLook=1.5f;
        float _nextSwallow=6f;
        float _nextBlink=3f;
        float _nextTalk=4f;
        float _talkUntil=-1f;
        float _yawnUntil=-1f;
        readonly float[] _out=new float[128];
        /// <summary>
        /// Smoothed framing target: x and y shift the subject by fractions of the half-screen, and
        /// z multiplies the camera distance (see AimCamera).
        /// </summary>
        Vector3 _frame=FrameVoice;
        /// <summary>
        /// Body-frame scale in CamRig, moving between 1 when standing and 1.25 while the body
        /// moves.
        /// </summary>
        float _wide=1f;

        /// <summary>
        /// far (0..1) picks the rain strength; the overlay is hidden whenever the code look is off
        /// or the global _IxmeroBare flag is at least 0.5.
        /// </summary>
        void DriveRain(float far)
        {
            Camera cam=Camera.main;
            bool bare=Shader.GetGlobalFloat("_IxmeroBare")>=0.5f;
            if(!CodeLook||bare)
            {
                if(_rain!=null&&_rain.enabled)_rain.enabled=false;
                return;
            }
            // Disabling happens before the camera check so the rain is switched off even with no
            // main camera.
            if(cam==null)return;
            // Quad, renderer and material are built once, on the first frame that needs the rain,
            // and reused after that.
            if(_rain==null)
            {
                Shader shader=Shader.Find("Ixmero/CodeRain");
                if(shader==null){Debug.LogError("[IxmeroFace] шейдер Ixmero/CodeRain не найден");return;}
                var go=new GameObject("IxmeroCodeRain");
                // Parented to the camera with local coordinates kept, so the quad travels with the
                // view.
                go.transform.SetParent(cam.transform,false);
                var quad=new Mesh{name="IxmeroCodeRainQuad"};
                quad.vertices=new[]{new Vector3(-1f,-1f,0f),new Vector3(1f,-1f,0f),new Vector3(1f,1f,0f),new Vector3(-1f,1f,0f)};
                quad.triangles=new[]{0,2,1,0,3,2};
                // Huge bounds keep Unity's frustum culling from ever hiding the quad, whatever its
                // vertices end up being in clip space.
                quad.bounds=new Bounds(Vector3.zero,Vector3.one*100000f);
                go.AddComponent<MeshFilter>().sharedMesh=quad;
                _rain=go.AddComponent<MeshRenderer>();
                _rain.shadowCastingMode=ShadowCastingMode.Off;
                _rain.receiveShadows=false;
                _rainMat=new Material(shader){name="IxmeroCodeRainMat"};
                _rain.sharedMaterial=_rainMat;
            }
            if(!_rain.enabled)_rain.enabled=true;
            // Cell size never goes below 12 px. Otherwise it is one 44th of the screen
            // height, e.g. 1080 / 44 ≈ 24.5 px.
            _rainMat.SetFloat("_CellPx",Mathf.Max(12f,Screen.height/44f));
            // far=0 gives 0.42 and far=1 gives 0.6; text mode multiplies by 0.35, so far=1 in text
            // mode gives 0.21 before StageGlow.
            float intensity=Mathf.Lerp(0.42f,0.6f,far)*(InTextMode?0.35f:1f);
            _rainMat.SetFloat("_Intensity",intensity*StageGlow);
        }

        /// <summary>
        /// Creates one world-space particle system sized from the model's bounds; with emission
        /// rate 0 it makes nothing until DriveDust raises the rate or DriveSteps calls Emit.
        /// </summary>
        void BuildDust()
        {
            Shader shader=Shader.Find("Ixmero/Dust");
            // With no shader or no reference bounds _dust stays null, so the morph and footstep
            // dust are both skipped for good.
            if(shader==null||_boundsRef==null)
            {
                Debug.LogWarning("[IxmeroFace] шейдер Ixmero/Dust не найден — тело соберётся без пыли");
                return;
            }
            Bounds b=_boundsRef.bounds;
            var go=new GameObject("BodyDust");
            go.transform.SetParent(transform,false);
            _dust=go.AddComponent<ParticleSystem>();
            var main=_dust.main;
            main.loop=true;
            main.playOnAwake=false;
            // World space leaves emitted particles where they were spawned, instead of dragging
            // them along when the model moves.
            main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.startLifetime=0.55f;
            // Speed and size scale with model height, e.g. for a height of 1.8: speed 0.072–0.288
            // and size 0.0045–0.0126.
            main.startSpeed=new ParticleSystem.MinMaxCurve(b.size.y*0.04f,b.size.y*0.16f);
            main.startSize=new ParticleSystem.MinMaxCurve(b.size.y*0.0025f,b.size.y*0.007f);
            main.startColor=wireColor;
            main.gravityModifier=0f;
            main.maxParticles=1200;
            var emission=_dust.emission;
            emission.rateOverTime=0f;
            var shape=_dust.shape;
            shape.enabled=true;
            shape.shapeType=ParticleSystemShapeType.Box;
            // A thin slab, 1.2% of the model's height thick, so emission reads as a line across
            // the body.
            shape.scale=new Vector3(b.size.x*0.5f,b.size.y*0.012f,b.size.z*0.5f);
            var colorLife=_dust.colorOverLifetime;
            colorLife.enabled=true;
            var fade=new Gradient();
            // Alpha rises from 0 to full within the first 12% of a particle's life and then fades
            // back to 0.
            fade.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},
                new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(1f,0.12f),new GradientAlphaKey(0f,1f)});
            colorLife.color=new ParticleSystem.MinMaxGradient(fade);
            var sizeLife=_dust.sizeOverLifetime;
            sizeLife.enabled=true;
            // Size eases from full to 15% over the lifetime.
            sizeLife.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.EaseInOut(0f,1f,1f,0.15f));
            var psr=go.GetComponent<ParticleSystemRenderer>();
            psr.material=new Material(shader);
            psr.renderMode=ParticleSystemRenderMode.Billboard;
            psr.sortingFudge=-10f;
            // Playing at rate 0 keeps the system live, so later rate changes and Emit calls take
            // effect at once.
            _dust.Play();
        }

        /// <summary>
        /// clipY is the world height of the slab. A full-body avatar switches to footstep dust;
        /// otherwise 1200 particles per second flow only while _morphing.
        /// </summary>
        void DriveDust(float clipY)
        {
            if(_dust==null)return;
            var emission=_dust.emission;
            if(FullBodyAvatar)
            {
                emission.rateOverTime=0f;
                DriveSteps();
                return;
            }
            emission.rateOverTime=_morphing?1200f:0f;
            if(!_morphing)return;
            var main=_dust.main;
            // Dust takes the code-look dot colour when that look is on, otherwise the wire colour.
            main.startColor=CodeLook?CodeDot:wireColor;
            Bounds b=_boundsRef.bounds;
            _dust.transform.position=new Vector3(b.center.x,clipY,b.center.z);
            // Width follows the smoothed morph progress from 20% to 70% of the bounds width, e.g.
            // _blend=0.5 gives 45%.
            float width=Mathf.Lerp(b.size.x*0.2f,b.size.x*0.7f,Mathf.SmoothStep(0f,1f,_blend));
            var shape=_dust.shape;
            // Depth uses the same width but never more than 70% of the bounds depth.
            shape.scale=new Vector3(width,b.size.y*0.012f,Mathf.Min(width,b.size.z*0.7f));
        }

        /// <summary>
        /// Emits dust at floor level under the lower foot, about 90 particles per second, all
        /// scaled by the clipped body height.
        /// </summary>
        void DriveSteps()
        {
            if(CurrentLook==Look.Original)return;
            if(_boundsRef==null||_dust==null)return;
            float height=_clipTopY-_clipFeetY;
            // Heights under 1 cm are treated as unset and emit nothing.
            if(height<0.01f)return;
            // Takes whichever foot bone is lower, or the only one found.
            Transform foot=_lFoot;
            if(foot==null)foot=_rFoot;
            else if(_rFoot!=null&&_rFoot.position.y<foot.position.y)foot=_rFoot;
            if(foot==null)
            {
                // _stepLog is shared with the message at the end, so only the first of the two
                // messages reached ever logs.
                if(_stepLog++==0)Debug.LogWarning("[IxmeroFace] костей стоп нет — сыпать частицы не из-под чего");
                return;
            }
            // Floor height is the bottom of the camera box, not the foot's own height.
            float floorY=CamRig().min.y;
            Vector3 origin=foot.position;
            origin.y=floorY;
            if(!_dust.isPlaying)_dust.Play();
            // Fractional carry-over keeps the average rate: at 60 fps each frame adds 1.5, so
            // frames alternate between 1 and 2 particles.
            _stepAcc+=Time.deltaTime*90f;
            int count=(int)_stepAcc;
            _stepAcc-=count;
            for(int i=0;i<count;i++)
            {
                // Spread radius is 6% of the height, e.g. 0.108 for 1.8; the same offset also sets
                // the sideways drift, with a fixed upward speed of 10% of the height.
                Vector2 spread=Random.insideUnitCircle*(height*0.06f);
                _dust.Emit(new ParticleSystem.EmitParams
                {
                    position=origin+new Vector3(spread.x,0f,spread.y),
                    velocity=new Vector3(spread.x,height*0.1f,spread.y)*Random.Range(0.5f,1.4f),
                    startLifetime=Random.Range(0.6f,1.1f),
                    startSize=height*Random.Range(0.04f,0.08f),
                    startColor=wireColor,
                    applyShapeToPosition=false
                },1);
            }
            if(_stepLog++==0)
                Debug.LogWarning("[IxmeroFace] след включён: сыплю из-под кости «"+foot.name+"», "
                    +string.Format("пол y={0:0.00}, 90 частиц в секунду по ",floorY)
                    +string.Format("{0:0.#}–{1:0.#} см",height*0.04f*100f,height*0.08f*100f));
        }

        /// <summary>
        /// Returns the world box the camera frames. A non-full-body model refreshes the box from
        /// the standing pose whenever it is still; a full-body model caches the box once and only
        /// lets it drift with the hips.
        /// </summary>
        Bounds CamRig()
        {
            if(!FullBodyAvatar)
            {
                bool moving=Time.time<_bodyUntil||Time.time<_danceUntil;
                // The standing box is re-captured every still frame, and also on the first frame
                // or while no hip bone has been found.
                if(!moving||!_standSet||_hipBone==null)
                {
                    _stand=_boundsRef.bounds;
                    _standSet=true;
                    _hipBone??=FindBone("cc_base_hip");
                    _follow=_stand.center;
                    _wide=Mathf.MoveTowards(_wide,1f,Time.deltaTime);
                }
                else
                {
                    Vector3 hip=_hipBone.position;
                    Vector3 target=new Vector3(hip.x,_stand.center.y,hip.z);
                    // Exponential smoothing at rate 3: at 60 fps each frame covers about 4.9% of
                    // the gap to the hip's horizontal position. The centre height stays at the
                    // standing value.
                    _follow=Vector3.Lerp(_follow,target,1f-Mathf.Exp(-Time.deltaTime*3f));
                    // The frame widens toward 1.25 at 1 unit per second, and eases back to 1
                    // once still.
                    _wide=Mathf.MoveTowards(_wide,1.25f,Time.deltaTime);
                }
                return new Bounds(_follow,_stand.size*_wide);
            }
            // Computed once: the reference bounds grown by every renderer enabled at that moment;
            // renderers enabled later are not included.
            if(!_rigSet)
            {
                _rig=_boundsRef.bounds;
                foreach(Renderer r in _model.GetComponentsInChildren<Renderer>())
                    if(r.enabled)_rig.Encapsulate(r.bounds);
                _rigSet=true;
            }
            if(_hipBone==null)_hipBone=FindBone("cc_base_hip");
            if(_hipBone!=null)
            {
                bool dancing=Time.time<_danceUntil;
                // The rest position is refreshed every frame outside a dance, so drift is measured
                // from where the hips were when the dance began.
                if(!dancing)_hipRest=_hipBone.position;
                Vector3 drift=dancing?_hipBone.position-_hipRest:Vector3.zero;
                drift.y=0f;
                _rigFollow=Vector3.Lerp(_rigFollow,drift,1f-Mathf.Exp(-Time.deltaTime*3f));
            }
            return new Bounds(_rig.center+_rigFollow,_rig.size);
        }

        /// <summary>
        /// Places the camera each frame by blending the head shot into the body shot, then shifting
        /// it by the smoothed screen-space frame and the full-body lift and drop offsets.
        /// </summary>
        void AimCamera()
        {
            Camera cam=Camera.main;
            if(cam==null||_head==null||_boundsRef==null)return;
            cam.nearClipPlane=0.01f;
            Bounds rig=CamRig();
            // One head-scale unit is 13% of the box height (at least 0.05): a height of 1.8 gives
            // 0.234, a head distance of 0.234*1.4≈0.33 and a target lift of 0.234*0.6≈0.14.
            float unit=Mathf.Max(0.05f,rig.size.y*0.13f);
            Vector3 headTarget=_head.position+Vector3.up*unit*camHeight;
            float headDist=unit*camDistance;
            Vector3 bodyTarget=rig.center;
            float bodyYaw=camYaw+spinTurns*360f;
            float bodyDist=rig.size.y*bodyFrame;
            // t=1 means the body shot: a full-body avatar always uses it, twoStates eases through
            // _blend, and otherwise the head shot is kept.
            float t=FullBodyAvatar?1f:twoStates?Mathf.SmoothStep(0f,1f,_blend):0f;
            Vector3 target=Vector3.Lerp(headTarget,bodyTarget,t);
            float yaw=Mathf.Lerp(camYaw,bodyYaw,t)+OrbitYaw();
            float pitch=Mathf.Lerp(camPitch,bodyPitch,t);
            float dist=Mathf.Lerp(headDist,bodyDist,t);
            bool dancing=Time.time<_danceUntil||(_showMusic!=null&&_showMusic.IsPlaying);
            Vector3 picFrame=FullBodyAvatar?FramePicBody:FramePic;
            // Frame priority: a dance or show first, then a raised picture, then the Show stage,
            // docked chat, typing, and finally the voice frame.
            Vector3 want;
            if(dancing&&!DockTop)want=FrameShow;
            else if(PictureUp&&!DockTop)want=picFrame;
            else if(stage==Stage.Show)want=Time.time<_bodyUntil?FrameShow:FrameVoice;
            else if(DockTop)want=FrameChat;
            else if(stage==Stage.Typing)want=FrameTyping;
            else want=FrameVoice;
            // On the desktop, and for a full-body avatar typing without cards, the voice frame
            // overrides the choice above.
            if(DesktopWindow.OnDesktop)want=FrameVoice;
            if(FullBodyAvatar&&stage==Stage.Typing&&!CardsUp)want=FrameVoice;
            // Each time the picture is raised or lowered, framing slows from rate 5 to 1.8 for 2.5
            // seconds.
            if(PictureUp!=_picWasUp)
            {
                _picWasUp=PictureUp;
                _picSlowUntil=Time.time+2.5f;
            }
            float speed=Time.time<_picSlowUntil?1.8f:5f;
            _frame=Vector3.Lerp(_frame,want,1f-Mathf.Exp(-Time.deltaTime*speed));
            dist*=_frame.z;
            bool showing=dancing&&!DockTop;
            if(FullBodyAvatar)dist*=(showing?0.9f:BodyZoom)*Cur.frameScale;
            // Yaw about world up, applied after pitch about the local right axis, turns forward
            // into the camera offset direction; the camera sits dist away along it and looks back
            // at the target.
            Vector3 dir=Quaternion.AngleAxis(yaw,Vector3.up)*Quaternion.AngleAxis(pitch,Vector3.right)*Vector3.forward;
            Transform ct=cam.transform;
            ct.position=target+dir*dist;
            ct.LookAt(target);
            if(_frame.sqrMagnitude>1e-06f)
            {
                // Half the view height and width at the target distance; moving the camera by
                // frame.x half-widths and frame.y half-heights shifts the subject by that fraction
                // of the half-screen in the opposite direction.
                float halfH=dist*Mathf.Tan(cam.fieldOfView*0.5f*Mathf.Deg2Rad);
                float halfW=halfH*cam.aspect;
                ct.position-=ct.right*(_frame.x*halfW)+ct.up*(_frame.y*halfH);
            }
            if(FullBodyAvatar)
            {
                float bodyHalfH=dist*Mathf.Tan(cam.fieldOfView*0.5f*Mathf.Deg2Rad);
                // Lowering the camera by frameLift half-heights raises the body in the frame;
                // BodyDrop pushes the other way except while showing.
                ct.position-=ct.up*(bodyHalfH*Cur.frameLift);
                if(!showing)ct.position+=ct.up*(bodyHalfH*BodyDrop);
            }
            // Restores a full-screen viewport if anything shrank the camera rect.
            if(cam.rect.width<0.999f||cam.rect.height<0.999f)cam.rect=new Rect(0f,0f,1f,1f);
            // Turns the studio to the camera's yaw only, keeping it upright.
            if(_studio!=null)_studio.rotation=Quaternion.Euler(0f,ct.eulerAngles.y,0f);
        }

        /// <summary>
        /// Picks the renderer with the most vertices among those that have blend shapes, falls back
        /// to the largest mesh of any kind, and returns null when no renderer has a mesh. Inactive
        /// children are searched too.
        /// </summary>
        SkinnedMeshRenderer FindFaceSmr()
        {
            SkinnedMeshRenderer best=null;
            foreach(SkinnedMeshRenderer smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh=smr.sharedMesh;
                if(mesh==null||mesh.blendShapeCount==0)continue;
                if(best==null||mesh.vertexCount>best.sharedMesh.vertexCount)best=smr;
            }
            if(best!=null)return best;
            foreach(SkinnedMeshRenderer smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if(smr.sharedMesh==null)continue;
                if(best==null||smr.sharedMesh.vertexCount>best.sharedMesh.vertexCount)best=smr;
            }
            return best;
        }

        /// <summary>
        /// Returns the first transform, including the root and inactive children, whose lower-cased
        /// name contains key and not exclude; key and exclude must be lower-case to match.
        /// </summary>
        Transform FindBone(string key,string exclude=null)
        {
            foreach(Transform t in _model.GetComponentsInChildren<Transform>(true))
            {
                string name=t.name.ToLowerInvariant();
                if(name.Contains(key)&&(exclude==null||!name.Contains(exclude)))return t;
            }
            return null;
        }

        /// <summary>
        /// Adds a weight to a registered key, capped at 1: 0.7 plus 0.5 stores 1; weights up to
        /// 0.001 are dropped.
        /// </summary>
        void Push(string key,float w01)
        {
            if(w01<=0.001f)return;
            if(!_acc.TryGetValue(key,out float current))return;
            _acc[key]=Mathf.Clamp01(current+w01);
        }

        void Push(string[] keys,float w01)
        {
            foreach(string key in keys)Push(key,w01);
        }

        /// <summary>
        /// Converts each accumulated 0..1 weight to Unity's 0..100 blend-shape scale and writes it
        /// to every matching shape; a key with no shapes is warned about once and skipped.
        /// </summary>
        void Flush()
        {
            foreach(string key in _accKeys)
            {
                float weight=_acc[key]*100f;
                if(!_byName.TryGetValue(key,out List<Shape> shapes))
                {
                    _warnedMissing??=new HashSet<string>();
                    if(_warnedMissing.Add(key))Debug.LogWarning("[IxmeroFace] морфа «"+key+"» в модели нет — пропускаю");
                    continue;
                }
                for(int i=0;i<shapes.Count;i++)
                    if(shapes[i].smr!=null)shapes[i].smr.SetBlendShapeWeight(shapes[i].idx,weight);
            }
        }

        /// <summary>
        /// Case-sensitive substring test against each key; an empty key array gives false.
        /// </summary>
        static bool Match(string name,string[] keys)
        {
            foreach(string key in keys)
                if(name.Contains(key))return true;
            return false;
        }
    }
}
