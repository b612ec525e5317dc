/*
 * Declares the private brick-placement phase and craft-mode enumerations for the partial
 * VillaWorkshop class.
 */
using UnityEngine;

namespace Brickwork
{
    public partial class VillaWorkshop : MonoBehaviour
    {
        enum BrickPhase { Mortar, Place, Press }
        enum Craft { None, Concrete, Install, Rail, Clip, Stone, Coat, Bed, Tile, Ridge, Backfill, Manual, Waterproof }

    }
}
