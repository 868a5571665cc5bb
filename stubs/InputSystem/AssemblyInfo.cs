// Stand-in for Unity's Input System package (assembly Unity.InputSystem): marks this assembly as one of the stand-ins, so Instantiate copies its state whole.
[assembly: UnityEngine.StandIn.StandInAssembly]
