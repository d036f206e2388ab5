/*
 * Renders an orb preset into its own small render texture every LateUpdate and shows it on this
 * object's RawImage through a show material. Dress must be called first; until it has made both
 * materials and found a RawImage, LateUpdate does nothing. The texture's longer side is fixed and
 * its shape follows the rect's aspect, so the orb is not stretched.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Ixmero
{
    /// <summary>Сфера на маленьком RawImage: рисуется в свою текстуру по размеру прямоугольника,
    /// отдельно от полноэкранного OrbAvatar.</summary>
    public sealed class OrbPatch : MonoBehaviour
    {
        /// <summary>
        /// Pixel length of the texture's longer side.
        /// </summary>
        const int Side = 320;

        Material _mat;
        Material _show;
        RenderTexture _rt;
        RectTransform _rect;
        RawImage _raw;
        CommandBuffer _cmd;

        public void Dress(OrbPreset p)
        {
            _mat = Orbs.Make(p);
            _show = Orbs.MakeShow(null);
            if (_mat == null || _show == null)
            {
                return;
            }
            // притушенный пресет: точек меньше, зато в полную яркость
            float dim = _mat.GetFloat("_Dim");
            // Example: _Dim 0.5 with _Count 400 gives round(400·0.25) = 100 points, never fewer
            // than 16, and _Dim then becomes 1.
            if (dim < 0.99f)
            {
                _mat.SetFloat("_Count", Mathf.Max(16f, Mathf.Round(_mat.GetFloat("_Count") * dim * dim)));
                _mat.SetFloat("_Dim", 1f);
            }
            _raw = GetComponent<RawImage>();
            if (_raw != null)
            {
                _raw.material = _show;
            }
            // The cast throws if this object has no RectTransform.
            _rect = (RectTransform)transform;
            _cmd = new CommandBuffer { name = "OrbPatch" };
        }

        void LateUpdate()
        {
            if (_mat == null || _rect == null || _raw == null)
            {
                return;
            }
            Rect r = _rect.rect;
            if (r.width < 1 || r.height < 1)
            {
                return;
            }
            float aspect = r.width / r.height;
            // Example: a 200×100 rect (aspect 2) gives 320×160, and a 100×200 rect gives 160×320.
            int w = aspect >= 1 ? Side : Mathf.RoundToInt(Side * aspect);
            int h = aspect >= 1 ? Mathf.RoundToInt(Side / aspect) : Side;
            // A difference of up to 2 pixels is tolerated, so small layout jitter does not
            // recreate the texture every frame.
            if (_rt == null || Mathf.Abs(_rt.width - w) > 2 || Mathf.Abs(_rt.height - h) > 2)
            {
                if (_rt != null)
                {
                    _rt.Release();
                    Destroy(_rt);
                }
                _rt = Orbs.MakeTarget(w, h);
                _raw.texture = _rt;
            }
            _cmd.Clear();
            Orbs.Draw(_cmd, _rt, _mat);
            Graphics.ExecuteCommandBuffer(_cmd);
        }

        void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
            if (_show != null) Destroy(_show);
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }
            _cmd?.Release();
        }
    }
}
