// Part of the Unity stand-in: puts the static state of the small engine services (IMGUI, Cursor, clipboard) back to Unity's defaults.
namespace UnityEngine.StandIn
{
    internal static class ServiceState
    {
        /// <summary>Meant to be called by Engine.Reset, so each test starts from the defaults.</summary>
        internal static void Reset()
        {
            GUI.Reset();
            GUIUtility.Reset();
            Event.Reset();
            Cursor.Reset();
        }
    }
}
