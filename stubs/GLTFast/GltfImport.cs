// Stand-in for glTFast's GltfImport: reads .glb bytes through SharpGLTF.Core and hands the scene to the Unity
// stand-in's glTF builder (one GameObject per node, named after it; blend shapes in the file's order). Work is done at once.
using System;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;

namespace GLTFast
{
    public interface IDeferAgent { }

    /// <summary>Never spreads work over frames (the stand-in never does).</summary>
    public class UninterruptedDeferAgent : IDeferAgent { }

    public class GltfImport
    {
        byte[] _glb;

        public GltfImport(IDeferAgent deferAgent = null) { }

        /// <summary>False, with the reason logged, when the bytes are not a glTF binary SharpGLTF can read.</summary>
        public Task<bool> LoadGltfBinary(byte[] bytes, Uri uri = null)
        {
            _glb = null;
            try
            {
                ModelRoot.ParseGLB(new ArraySegment<byte>(bytes), new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip });
                _glb = bytes;
            }
            catch (Exception e)
            {
                Debug.LogError("[glTFast] " + uri + ": " + e.Message);
            }
            return Task.FromResult(_glb != null);
        }

        /// <summary>Builds the main scene's root nodes under parent; false before a successful load.</summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            if (_glb == null) return Task.FromResult(false);
            UnityEngine.StandIn.Gltf.Build(_glb, parent, false);
            return Task.FromResult(true);
        }
    }
}
