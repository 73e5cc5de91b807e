/*
 * Each method only forwards to JsonHelper with the same arguments, so calls read as value.ToJson()
 * or text.FromJson<T>(), and results, null handling and errors are all JsonHelper's.
 */
namespace BelvoTo.UnityUtil
{
    /// <summary>
    /// JsonHelper in extension form.
    /// </summary>
    public static class JsonHelperExtensions
    {
        public static string ToJson<T>(this T source, bool makePrettyInvalid = false)
        {
            return JsonHelper.ToJson(source, makePrettyInvalid);
        }

        public static T FromJson<T>(this string json)
        {
            return JsonHelper.FromJson<T>(json);
        }

        public static T FromJsonBytes<T>(this byte[] source)
        {
            return JsonHelper.FromJsonBytes<T>(source);
        }
    }
}
