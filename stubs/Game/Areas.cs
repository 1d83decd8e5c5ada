// Stand-in for the game's check that the objects around a point have loaded: a plain game, not the real one.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point) => true;
}
