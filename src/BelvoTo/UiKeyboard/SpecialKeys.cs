/*
 * Lists the non-character keys; UiKeyboardKey maps each one except none to a keyboard action.
 */
using System;

namespace BelvoTo.UiKeyboard {
[Serializable]
public enum SpecialKeys
{
    none = 0,
    space,
    shift,
    backspace,
    ok,
    leftArrow,
    rightArrow,
    switchMode,
    clear,
    numlock,
    enter
}
}
