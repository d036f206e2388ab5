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
        ModelRoot _model;

        public GltfImport(IDeferAgent deferAgent = null) { }

        /// <summary>False, with the reason logged, when the bytes are not a glTF binary SharpGLTF can read.</summary>
        public Task<bool> LoadGltfBinary(byte[] bytes, Uri uri = null)
        {
            _model = null;
            try { _model = UnityEngine.StandIn.Gltf.Parse(bytes); }
            catch (Exception e)
            {
                Debug.LogError("[glTFast] " + uri + ": " + e.Message);
            }
            return Task.FromResult(_model != null);
        }

        /// <summary>Builds the main scene's root nodes under parent; false before a successful load.</summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            if (_model == null) return Task.FromResult(false);
            UnityEngine.StandIn.Gltf.Build(_model, parent, false);
            return Task.FromResult(true);
        }
    }
}
