using System;
using UnityEngine;

public static class EnumExtensions {
    /// <summary>
    /// Gets an attribute with type T on an enum
    /// </summary>
    /// <typeparam name="T">Attribte Type to find on enum</typeparam>
    /// <param name="value">Enum Attribute</param>
    /// <returns>null or attribute</returns>
    public static T GetAttribute<T>(this Enum value) where T : Attribute {
        try {
            var type = value.GetType();
            var name = value.ToString();
            // A value with no single named member, such as a combined flags value, finds no member
            // and falls into the catch, so it returns null.
            var attribs = type.GetMember(name)[0].GetCustomAttributes(typeof(T), false);
            return attribs.Length == 0 ? null : (T)attribs[0];
        } catch (Exception) {
            Debug.LogWarning("Could not get enum atrribute. This sometimes happens when there is a corrupt cache element");
            return null;
        }
    }

    /// <summary>
    /// Returns defaultCol when the enum value carries no ColorAdd tag or the lookup fails.
    /// </summary>
    public static Color GetColor(this Enum value, Color defaultCol) {
        var colorAdd = value.GetAttribute<ColorAddAttribute>();
        if (colorAdd != null) {
            return colorAdd.GetColor();
        }
        return defaultCol;
    }
}
