/*
 * Component that runs in edit mode and serializes a source Transform, a target Transform and an
 * execute toggle for use in the Inspector.
 */
using UnityEngine;


namespace Synergy.Common.Multiplayer.Avatars.Editor
{
    [ExecuteInEditMode]
    public class HandPoseDuplicator : MonoBehaviour
    {
        [SerializeField]
        private Transform _sourceTransform;

        [SerializeField]
        private Transform _targetTransform;

        [SerializeField]
        private bool _execute;
    }
}
