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
    }
}
