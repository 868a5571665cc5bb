// Stand-in marker for DOTween (DG.Tweening): its types are stand-ins, so Instantiate copies their state whole.
[assembly: UnityEngine.StandIn.StandInAssembly]
