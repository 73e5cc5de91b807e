/*
 * Setup stores the two handles and the axis lock and hides the display, which stays hidden until
 * OnManipulationStarted shows it and OnManipulationEnded hides it again. Each WriteAngles call
 * updates the label text and turns this object about the up axis to face the other handle.
 */
using TMPro;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Shows on a measurement handle the angle of its line to the floor, turned toward the other
    /// handle, while the handle is being moved.
    /// </summary>
    public class MeasurementAngles : MonoBehaviour
    {
        [SerializeField] private TMP_Text _angleText;
        [SerializeField] private GameObject _angleDisplay;

        private Transform _handle;
        private Transform _otherHandle;
        private MeasurementAxisLock _axisLock;

        public void Setup(Transform handle, Transform otherHandle, MeasurementAxisLock axisLock)
        {
            _handle = handle;
            _otherHandle = otherHandle;
            _axisLock = axisLock;
            SetDisplayActive(false);
        }

        public void WriteAngles(float angle, float centimeters, string displayText)
        {
            if (_angleText != null)
            {
                // Freeform shows the angle rounded to whole degrees, so 37.6 becomes "38°". A
                // locked axis shows the passed distance text instead.
                _angleText.text = _axisLock == MeasurementAxisLock.Freeform ? $"{angle:0}°" : displayText;
            }

            if (_handle != null && _otherHandle != null)
            {
                Vector3 toOther = _otherHandle.position - _handle.position;
                // Dropping the height keeps the facing direction on the floor plane, so the label
                // turns only about the up axis and stays upright.
                toOther.y = 0;
                // LookRotation needs a non-zero direction. When one handle sits straight above the
                // other, the flattened vector is zero and the previous rotation is kept.
                if (toOther != Vector3.zero)
                {
                    transform.rotation = Quaternion.LookRotation(toOther);
                }
            }
        }

        public void OnManipulationStarted()
        {
            SetDisplayActive(true);
        }

        public void OnManipulationEnded()
        {
            SetDisplayActive(false);
        }

        private void SetDisplayActive(bool active)
        {
            if (_angleDisplay != null)
            {
                _angleDisplay.SetActive(active);
            }
        }
    }
}
