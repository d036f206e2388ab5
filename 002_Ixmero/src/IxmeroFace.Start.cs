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
    }
}
