using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// State of the companion's window on the desktop. There is no desktop window to move here, so
    /// it only keeps the state and logs each change.
    /// </summary>
    public static class DesktopWindow
    {
        /// <summary>True while she sits on the desktop rather than in her own program window.</summary>
        public static bool OnDesktop { get; set; }

        /// <summary>True while she stands aside so the agent can work on the user's screen.</summary>
        public static bool Aside { get; private set; }

        public static void StepAside()
        {
            if (Aside) return;
            Aside = true;
            Debug.Log("[DesktopWindow] отхожу в сторону — работа идёт на экране");
        }

        public static void WorkDone()
        {
            if (!Aside) return;
            Aside = false;
            Debug.Log("[DesktopWindow] работа сделана — возвращаюсь");
        }
    }
}
