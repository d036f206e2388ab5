/*
 * Shows a lit, spinning mirror ball at a chosen height over a floor point. The first Show builds a
 * root object under this component, holding a sphere with no collider and a point light. Later
 * Shows only move that root and reactivate it. Update turns the sphere while the root is active.
 */
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Mirror ball hung above a floor point, with its light. Show may be called every frame: the
    /// ball is built once and then only moved; Hide turns it off.
    /// </summary>
    public class DiscoBall : MonoBehaviour
    {
        /// <summary>
        /// Height is in world units above the floor point, Size is the sphere's uniform scale and
        /// Spin is in degrees per second.
        /// </summary>
        const float Height = 2.6f, Size = 0.32f, Spin = 40f;
        Transform _root, _ball;

        public void Show(Vector3 floorPoint)
        {
            // Unity's == also reports a destroyed object as null, so the ball is rebuilt if its
            // root was destroyed.
            if (_root == null) Build();
            _root.position = floorPoint + Vector3.up * Height;
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            if (_root != null) _root.gameObject.SetActive(false);
        }

        void Build()
        {
            _root = new GameObject("DiscoBall").transform;
            _root.SetParent(transform, false);
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Destroy is deferred to the end of the frame, and after it the sphere has no
            // collider.
            Destroy(ball.GetComponent<Collider>());
            _ball = ball.transform;
            _ball.SetParent(_root, false);
            _ball.localScale = Vector3.one * Size;
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            // If the URP Lit shader is not found, the sphere keeps its default material.
            if (shader != null)
            {
                var m = new Material(shader);
                m.SetColor("_BaseColor", new Color(0.85f, 0.88f, 0.95f));
                m.SetFloat("_Metallic", 1f);
                m.SetFloat("_Smoothness", 0.9f);
                ball.GetComponent<Renderer>().sharedMaterial = m;
            }
            var lamp = new GameObject("BallLight").AddComponent<Light>();
            lamp.transform.SetParent(_root, false);
            lamp.transform.localPosition = Vector3.up * 0.5f;
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.92f, 0.85f);
            lamp.intensity = 2.5f;
            lamp.range = 6f;
        }

        void Update()
        {
            // Spin times deltaTime keeps 40 degrees per second at any frame rate: at 0.02 s per
            // frame each step turns the ball 0.8 degrees. _ball is set only after _root, so _root
            // is never null here.
            if (_ball != null && _root.gameObject.activeSelf) _ball.Rotate(0f, Spin * Time.deltaTime, 0f, Space.Self);
        }
    }
}
