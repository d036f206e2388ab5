using UnityEngine;

namespace Ixmero
{
    /// <summary>A skinned piece of a garment: its bones and root bone by name, in the renderer's bone order.</summary>
    public class GarmentPart : MonoBehaviour
    {
        public string[] bones = new string[0];
        public string root = "";
    }
}
