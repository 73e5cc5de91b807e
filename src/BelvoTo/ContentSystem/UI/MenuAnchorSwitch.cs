/*
 * Picks which side a menu opens toward, from collisions at its edges and from its own height. Four
 * trigger components report entering or leaving allowed layers. Their handlers set a vertical side
 * (Up/Down) and a horizontal side (Left/Right), and each change raises OnAlignPositionChanged.
 * Update polls the RectTransform height and compares it with the size given by SetMenuSize. This
 * switches the button direction between Down and the current horizontal side, raising
 * OnButtonDirectionChanged.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.UI
{
    public class MenuAnchorSwitch : MonoBehaviour
    {
        /// <summary>
        /// Raised for both vertical and horizontal changes, so listeners tell them apart by value:
        /// Up or Down versus Left or Right.
        /// </summary>
        public event Action<AlignPosition> OnAlignPositionChanged;

        public event Action<AlignPosition> OnButtonDirectionChanged;

        public enum AlignPosition
        {
            Up,

            Down,

            Left,

            Right
        }

        [Header("Collisions")]
        [SerializeField] private UISimpleColliderTrigger _topCollisionTrigger;

        [SerializeField] private UISimpleColliderTrigger _bottomCollisionTrigger;

        [SerializeField] private UISimpleColliderTrigger _leftCollisionTrigger;

        [SerializeField] private UISimpleColliderTrigger _rightCollisionTrigger;

        private RectTransform _thisRectTransform;

        private AlignPosition _verticalAlignPosition = AlignPosition.Down;

        public AlignPosition VerticalAlignPosition
        {
            get { return _verticalAlignPosition; }

            private set
            {
                if (_verticalAlignPosition != value)
                {
                    _verticalAlignPosition = value;

                    OnAlignPositionChanged?.Invoke(value);
                }
            }
        }

        private AlignPosition _horizontalAlignPosition = AlignPosition.Right;

        public AlignPosition HorizontalAlignPosition
        {
            get { return _horizontalAlignPosition; }

            private set
            {
                if (_horizontalAlignPosition != value)
                {
                    _horizontalAlignPosition = value;

                    OnAlignPositionChanged?.Invoke(value);

                    // While the buttons point sideways they follow the new horizontal side; while
                    // they point Down this change leaves them alone.
                    if (_currentButtonDirection != AlignPosition.Down)
                    {
                        _currentButtonDirection = value;

                        OnButtonDirectionChanged?.Invoke(_currentButtonDirection);
                    }
                }
            }
        }

        private AlignPosition _currentButtonDirection = AlignPosition.Down;

        /// <summary>
        /// Until this is called _menuYSize is 0, so any positive height counts as larger than the
        /// menu.
        /// </summary>
        public void SetMenuSize(float menuSize)
        {
            _menuYSize = menuSize; 
        }

        private void OnEnable()
        {
            _topCollisionTrigger.OnTriggerEnterAllowedLayer += OnTopCollision;
            _bottomCollisionTrigger.OnTriggerEnterAllowedLayer += OnBottomCollision;
            _bottomCollisionTrigger.OnTriggerExitAllowedLayer += OnBottomExitCollision;
            _rightCollisionTrigger.OnTriggerEnterAllowedLayer += OnRightCollision;
            _rightCollisionTrigger.OnTriggerExitAllowedLayer += OnRightExitCollision;
            _leftCollisionTrigger.OnTriggerEnterAllowedLayer += OnLeftCollision;
            // Update reads this field, so it relies on OnEnable having run. The four triggers must
            // be assigned in the Inspector, or the subscriptions above throw.
            _thisRectTransform = GetComponent<RectTransform>();
        }

        private void OnDisable()
        {
            _topCollisionTrigger.OnTriggerEnterAllowedLayer -= OnTopCollision;
            _bottomCollisionTrigger.OnTriggerEnterAllowedLayer -= OnBottomCollision;
            _bottomCollisionTrigger.OnTriggerExitAllowedLayer -= OnBottomExitCollision;
        }

        private float _rectYSize;
        private float _menuYSize;

        /// <summary>
        /// _rectYSize starts at 0, so a nonzero height makes ReactToNewRectYSize run on the first
        /// frame.
        /// </summary>
        private void Update()
        {
            if (_rectYSize != _thisRectTransform.rect.height)
            {
                ReactToNewRectYSize(_thisRectTransform.rect.height);
            }
            _rectYSize = _thisRectTransform.rect.height;
        }

        /// <summary>
        /// Say _menuYSize is 300 and the direction is Down. A height of 250 turns the buttons to
        /// the horizontal side, say Right, and growing to 320 turns them back to Down. A height
        /// equal to the menu size changes nothing.
        /// </summary>
        private void ReactToNewRectYSize(float value)
        {
            if(value < _menuYSize && _currentButtonDirection == AlignPosition.Down)
            {
                _currentButtonDirection = HorizontalAlignPosition;

                OnButtonDirectionChanged?.Invoke(_currentButtonDirection);
            }

            if(value > _menuYSize && _currentButtonDirection == AlignPosition.Right
                || value > _menuYSize && _currentButtonDirection == AlignPosition.Left)
            {
                _currentButtonDirection = AlignPosition.Down;

                OnButtonDirectionChanged?.Invoke(_currentButtonDirection);
            }
        }

        private void OnTopCollision()
        {
            VerticalAlignPosition = AlignPosition.Down;
        }

        private void OnBottomCollision()
        {
            VerticalAlignPosition = AlignPosition.Up;
        }

        private void OnBottomExitCollision()
        {
            VerticalAlignPosition = AlignPosition.Down;
        }

        private void OnRightCollision()
        {
            HorizontalAlignPosition = AlignPosition.Left;
        }

        private void OnRightExitCollision()
        {
            HorizontalAlignPosition = AlignPosition.Right;
        }

        private void OnLeftCollision()
        {
            HorizontalAlignPosition = AlignPosition.Right;
        }
    }
}
