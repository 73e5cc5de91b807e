/*
 * Declares an empty abstract, edit-mode generic base over LayoutComponent whose type parameter
 * must be a Unity Component.
 */
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.AutoUI
{
    [ExecuteInEditMode]
    public abstract class GenericLayoutComponent<T> : LayoutComponent
    where T : Component
    {

    }
}
