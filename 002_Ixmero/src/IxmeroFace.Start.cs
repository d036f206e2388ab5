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
        }

        // Builds the current avatar. Declared here so its callers compile; the set-up that
        // implements it is not written yet, and until then the calls do nothing.
        partial void Rebuild();
    }
}
