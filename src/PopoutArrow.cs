/*
 * Controls four directional arrow images under one object: Setup shows only the arrow matching the
 * direction, Show and Hide toggle the whole object, and ChangeColor tints all four.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Show and hide popout arrows
/// </summary>
public class PopoutArrow : MonoBehaviour
{
    [SerializeField] GameObject _upArrow;
    [SerializeField] GameObject _downArrow;
    [SerializeField] GameObject _leftArrow;
    [SerializeField] GameObject _rightArrow;
    /// <summary>
    /// Direction.None matches no arrow, so all four are hidden.
    /// </summary>
    public void Setup(Direction d)
    {
        _upArrow.SetActive(d == Direction.Up);
        _downArrow.SetActive(d == Direction.Down);
        _leftArrow.SetActive(d == Direction.Left);
        _rightArrow.SetActive(d == Direction.Right);
    }
    public void Show()
    {
        gameObject.SetActive(true);
    }
    public void Hide()
    {
        gameObject.SetActive(false);
    }
    /// <summary>
    /// Every arrow needs an Image component, hidden ones included.
    /// </summary>
    public void ChangeColor(Color newColor)
    {
        _upArrow.GetComponent<Image>().color = newColor;
        _downArrow.GetComponent<Image>().color = newColor;
        _leftArrow.GetComponent<Image>().color = newColor;
        _rightArrow.GetComponent<Image>().color = newColor;
    }
    public enum Direction
    {
        Up,
        Down,
        Left,
        Right,
        None
    }
}
