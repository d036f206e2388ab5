// Stand-in for Unity's old Input class and CursorLockMode: the scripts only name them (read input through the
// Input System instead), so they are empty.
namespace UnityEngine
{
    public static class Input { }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
}
