// Stand-in marker for TextMeshPro (Unity.TextMeshPro): its components are stand-ins, so Instantiate copies their state whole.
[assembly: UnityEngine.StandIn.StandInAssembly]
