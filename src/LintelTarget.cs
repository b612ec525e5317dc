/*
 * Component holding job, piece and side values; side starts at -1.
 */
using UnityEngine;

namespace Brickwork
{
    public class LintelTarget : MonoBehaviour
    {
        public int job;
        public int piece;
        public int side = -1;
    }
}
