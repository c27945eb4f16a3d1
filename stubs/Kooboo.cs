// Stand-in for the CMS's site labels, JSON helper and route values, which no package registry serves.
using System.Linq;
using System.Web.Routing;
using Newtonsoft.Json;

namespace Kooboo.CMS.Sites.Globalization
{
    public static class SiteLabel
    {
        /// <summary>
        /// There are no site labels outside the CMS, so every label is its default text.
        /// </summary>
        public static string Label(string defaultValue, string key, string category)
        {
            return defaultValue;
        }
    }
}

namespace Kooboo.Web.Script.Serialization
{
    public static class JsonHelper
    {
        public static string ToJSON(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}

namespace Kooboo.Web.Mvc
{
    public static class RequestContextExtensions
    {
        /// <summary>
        /// The route values, and the query string's values that no route value has.
        /// </summary>
        public static RouteValueDictionary AllRouteValues(this RequestContext requestContext)
        {
            var values = new RouteValueDictionary(requestContext.RouteData.Values);
            var query = requestContext.HttpContext.Request.QueryString;
            foreach (var key in query.AllKeys.Where(it => it != null && !values.ContainsKey(it)))
            {
                values[key] = query[key];
            }
            return values;
        }
    }
}
