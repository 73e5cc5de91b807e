/*
 * Holds a spawn point's box model, hidden in Awake and then shown or hidden through ShowModel and
 * HideModel during lobby loading.
 */
using UnityEngine;

namespace VRMeetingRoom.Lobby
{
    public class SpawnBox : MonoBehaviour
    {
        [SerializeField] private GameObject _model;

        private void Awake()
        {
            _model.SetActive(false);
        }

        public void ShowModel()
        {
            _model.SetActive(true);
        }

        public void HideModel()
        {
            _model.SetActive(false);
        }
    }
}
