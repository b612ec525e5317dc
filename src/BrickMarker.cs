/*
 * Component that holds a brick's row and slot as public fields.
 */
using UnityEngine;

namespace Brickwork {
public class BrickMarker : MonoBehaviour { public int Row,Slot;}
}
