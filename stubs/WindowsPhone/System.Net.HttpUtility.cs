// Stand-in for Silverlight's System.Net.HttpUtility, handing on to .NET's WebUtility.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }

        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }
    }
}
