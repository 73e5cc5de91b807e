/*
 * Turns an object graph into nested string-keyed dictionaries, lists and plain values using
 * reflection. GetAnalyticsObject is the public entry point. It calls the recursive
 * GetAnalyticsObjectInternal and casts the result to a string-keyed dictionary. Lists and sets
 * become object lists, dictionaries keep their keys and have their values converted, and
 * primitives, strings and DateTime are returned as they are. Enums become their names, and any
 * other object becomes a dictionary of its public non-null properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MeltaTro.ContentProcessingModule.Util
{
    public static class AnalyticsUtil
    {
        /// <summary>
        /// Returns null when obj is null or when the converted form is not a Dictionary&lt;string,
        /// object&gt;. For example, a List&lt;int&gt; converts to a List&lt;object&gt;, so the 'as'
        /// cast yields null.
        /// </summary>
        public static Dictionary<string, object> GetAnalyticsObject(object obj)
        {
            return GetAnalyticsObjectInternal(obj) as Dictionary<string, object>;
        }

        private static object GetAnalyticsObjectInternal(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            Type type = obj.GetType();

            // Only List<T> and HashSet<T> are matched by their generic definition. Arrays and
            // other collections fall through to the property-dictionary branch below.
            if (type.IsGenericType &&
                (type.GetGenericTypeDefinition() == typeof(List<>)
                || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                IEnumerable enumerable = obj as IEnumerable;
                List<object> list = new List<object>();
                foreach (object entry in enumerable)
                {
                    list.Add(GetAnalyticsObjectInternal(entry));
                }
                return list;
            }

            // Produces Dictionary<object, object>, with the original keys kept and each value
            // converted recursively. Because this is not Dictionary<string, object>, a dictionary
            // passed at the top level makes GetAnalyticsObject return null.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary dictionary = obj as IDictionary;
                Dictionary<object, object> result = new Dictionary<object, object>();
                foreach (object key in dictionary.Keys)
                {
                    result.Add(key, GetAnalyticsObjectInternal(dictionary[key]));
                }
                return result;
            }

            // Decimal is not primitive, so it is turned into a property dictionary; DateTime is
            // returned as it is.
            if (type.IsPrimitive || type == typeof(string) || type == typeof(DateTime))
            {
                return obj;
            }

            // An enum is returned as its name string, so the output holds readable labels rather
            // than numbers.
            if (type.IsEnum)
            {
                return obj.ToString();
            }

            Dictionary<string, object> result2 = new Dictionary<string, object>();
            // Reads every public instance property except those carrying AnalyticsIgnoreAttribute,
            // including the attribute when it is inherited. Fields are never read, so marking a
            // field with AnalyticsIgnore has no effect here.
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetCustomAttribute<AnalyticsIgnoreAttribute>(true) == null))
            {
                object propObj = property.GetValue(obj);

                // Dont insert properties that dont have a value on the object instance
                if (propObj != null)
                {
                    // TryAdd keeps the first value if a property name repeats, instead of
                    // throwing.
                    result2.TryAdd(property.Name, GetAnalyticsObjectInternal(propObj));
                }
            }

            return result2;
        }
    }

    /// <summary>
    /// Marks a member to be left out of the converted output. Only its use on properties is
    /// honoured by AnalyticsUtil.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AnalyticsIgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// A class-level attribute that pairs a property name with a list of accepted values. Because
    /// the constructor uses params, the values can be listed inline, and when none are given
    /// ValidEnumValues is an empty array.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AnalyticsFilterAttribute : Attribute
    {
        public readonly string PropertyName;
        public readonly object[] ValidEnumValues;

        public AnalyticsFilterAttribute(string propertyName, params object[] validEnumValues)
        {
            PropertyName = propertyName;
            ValidEnumValues = validEnumValues;
        }
    }
}
