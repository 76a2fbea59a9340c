// Stand-in for the Unity engine (the host program, which is not rebuilt): the UI event system.
namespace UnityEngine.EventSystems
{
    public enum PointerEventDataButton { Left, Right, Middle }
}
