/*
 * Scrolls the base texture of this object's own material instance every frame, drifting slowly
 * along both UV axes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brickwork
{
    public sealed class PavilionRiverFlow : MonoBehaviour
    {
        private Material water;

        private void Start() { water = GetComponent<Renderer>().material; }

        private void Update()
        {
            water.SetTextureOffset("_BaseMap", new Vector2(Time.time * .008f, Time.time * .018f));
        }
    }
}
