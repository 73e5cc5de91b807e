/*
 * Shows an array of strings as animation frames in a TextMeshPro text, advancing one frame per
 * _frameTime seconds in Update and wrapping to the start; enabling the component always restarts
 * at the first frame.
 */
using TMPro;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    public class SimpleTextAnimator : MonoBehaviour
    {
        [SerializeField] TMP_Text _text;
        [SerializeField] string[] _frames;
        [SerializeField] float _frameTime = 1;

        float _timePassed;
        int _frameIndex;

        void OnEnable()
        {
            _text.text = _frames[0];
            _timePassed = 0;
            _frameIndex = 0;
        }

        void Update()
        {
            if(_timePassed > _frameTime)
            {
                // Counts whole periods elapsed since the last change, so a long frame skips ahead
                // instead of lagging: e.g. 2.5 s at 1 s per frame advances two frames and carries
                // 0.5 s over.
                int passedFrames = (int)(_timePassed / _frameTime);
                _frameIndex += passedFrames;
                _frameIndex %= _frames.Length;
                _timePassed -= _frameTime * passedFrames;
                _text.text = _frames[_frameIndex];
            }

            _timePassed += Time.deltaTime;
        }

        void Reset()
        {
            if (_text == null)
            {
                _text = GetComponent<TMP_Text>();
            }
        }

        void OnValidate()
        {
            if (_frames == null || _frames.Length == 0)
            {
                _frames = new string[] { _text != null ? _text.text : string.Empty };
            }

            _frameTime = Mathf.Max(0.0001f, _frameTime);
        }
    }
}
