/*
 * Setup gives the link its two handle roots and axis lock. Every LateUpdate then rebuilds the line
 * from the current handle positions, places this object at the midpoint and writes the formatted
 * length. It passes the angle to the first handle's viewer and the negated angle to the second, so
 * each handle reads the slope as seen from its own end.
 */
using TMPro;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The line between two measurement handles with its length, along the axis the measurement
    /// is locked to. Each handle is told the line's angle to the floor and its length; the link
    /// goes away with either handle.
    /// </summary>
    public class MeasurementLink : MonoBehaviour
    {
        private const float CentimetersPerInch = 2.54f;

        [SerializeField] private LineRenderer _line;
        [SerializeField] private TMP_Text _distanceText;

        private ViewerRoot _from;
        private ViewerRoot _to;
        private MeasurementAxisLock _axisLock;

        public void Setup(ViewerRoot from, ViewerRoot to, MeasurementAxisLock axisLock)
        {
            _from = from;
            _to = to;
            _axisLock = axisLock;
        }

        private void LateUpdate()
        {
            // A destroyed root compares equal to null in Unity, so removing either handle takes
            // the link down on the next frame.
            if (_from == null || _to == null)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 start = _from.transform.position;
            Vector3 end = _to.transform.position;
            // Horizontal moves the end to the start's height, so only floor distance counts.
            // Vertical moves it straight above or below the start, so only height counts. For
            // example, with start (0,0,0) and end (3,4,0), Horizontal gives 300 cm and Vertical
            // gives 400 cm.
            if (_axisLock == MeasurementAxisLock.Horizontal)
            {
                end.y = start.y;
            }
            else if (_axisLock == MeasurementAxisLock.Vertical)
            {
                end.x = start.x;
                end.z = start.z;
            }

            if (_line != null)
            {
                _line.positionCount = 2;
                _line.SetPosition(0, start);
                _line.SetPosition(1, end);
            }

            Vector3 direction = end - start;
            float centimeters = direction.magnitude * 100f;
            // The angle to the floor is 90 minus the angle to up. A direction of (1,1,0) gives 45,
            // straight up gives 90 and level gives 0. Coincident handles are set to 0 explicitly.
            float angle = direction == Vector3.zero ? 0f : 90f - Vector3.Angle(direction, Vector3.up);
            string text = FormatDistance(centimeters);

            transform.position = (start + end) * 0.5f;
            if (_distanceText != null)
            {
                _distanceText.text = text;
            }

            (_from.Viewer as MeasurementHandleViewer)?.WriteDegreesToHandle(angle, centimeters, text);
            (_to.Viewer as MeasurementHandleViewer)?.WriteDegreesToHandle(-angle, centimeters, text);
        }

        private static string FormatDistance(float centimeters)
        {
            // Without a content space manager or an active space, the length falls back to
            // centimetres.
            var space = ContentSpaceManager.SafeInstance?.ActiveContentSpace;
            if (space != null && space.UsingInches)
            {
                // For example, 254 cm becomes "100.0 in".
                return $"{centimeters / CentimetersPerInch:0.0} in";
            }

            return $"{centimeters:0.0} cm";
        }
    }
}
