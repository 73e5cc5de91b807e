/*
 * Maps a step number onto a slider as a fraction of a serialized step count; Setup must run first,
 * because until then the increment is zero and every step shows as empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class QuickARProgressBar : MonoBehaviour
{
    [SerializeField] private int _stepCount;
    [SerializeField] private Slider _slider;

    private float _progressIncrement;

    public void Setup()
    {
        // With 4 steps the increment is 0.25, so SetProgress(3) later puts the slider at 0.75.
        _progressIncrement = 1f / _stepCount;
        _slider.value = 0;
    }
    
    public void SetProgress(int step)
    {
        _slider.value = _progressIncrement * step;
    }
}
