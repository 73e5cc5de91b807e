/*
 * Spins its GameObject every frame by Rotation degrees per second around its local axes.
 */
using UnityEngine;

namespace BelvoTo.Multiplayer
{
    public class Rotater : MonoBehaviour
    {
        public Vector3 Rotation = default;

        private void Update()
        {
            transform.Rotate(Rotation*Time.deltaTime);
        }
    }
}
