/*
 * Declares eight named shapes for a memorial wall, from flat through curved to convex.
 */
using UnityEngine;

namespace KerbalMemorial
{
    internal enum MemorialWallShape
    {
        Flat,
        Curved,
        ShallowCurved,
        Convex,
        ShallowConvex,
        DeepConvex,
        ThreeQuarterConvex,
        SevenEighthsConvex
    }
}
