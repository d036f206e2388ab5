using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Creates what the scene held: the main camera, the companion object (face, brain link, show
    /// music, orb), the show viewer handed that link and the EventSystem that uGUI clicks go through.
    /// </summary>
    public static class IxmeroScene
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Build()
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();

            // AgentClient requires IxmeroFace beside it; ShowMusic reads it in Awake.
            var go = new GameObject("Ixmero");
            go.AddComponent<IxmeroFace>();
            var client = go.AddComponent<AgentClient>();
            go.AddComponent<ShowMusic>();
            go.AddComponent<OrbAvatar>();

            new GameObject("IxmeroShow").AddComponent<ShowViewer>().Init(client);
            ChatUI.EnsureEventSystem();
        }
    }
}
