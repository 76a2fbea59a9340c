// Stand-in for the Unity engine (the host program, which is not rebuilt): UI widgets.
namespace UnityEngine.UI
{
    public enum Navigation { None }
}
