// Stand-in for the fog-of-war asset's FOW.FogOfWarRevealer2D: clears the fog around its object in 2D (no fog here).
using UnityEngine;

namespace FOW
{
    public class FogOfWarRevealer2D : MonoBehaviour
    {
    }
}
