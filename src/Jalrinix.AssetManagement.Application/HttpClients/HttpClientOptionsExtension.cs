/*
 * Turns an HttpClientOptions into the parts of an HTTP request. GetMethod maps the Method text to
 * POST or GET. GetBody and GenerateRoute both read the same Parameters, but only one of them
 * produces output for a given method. Parameters therefore travel as a JSON body for POST and as a
 * query string for GET.
 */
using Jalrinix.AssetManagement.HttpClients;
using System;
using System.Net.Http;
using System.Text;
using Volo.Abp.Http;
using Volo.Abp.Json;

namespace Jalrinix.AssetManagement.HttpClients
{
    /// <summary>
    /// HttpClientOptions 扩展类，提供处理 HTTP 请求的相关扩展方法。
    /// </summary>
    public static class HttpClientOptionsExtension
    {
        /// <summary>
        /// 获取请求方法。
        /// </summary>
        /// <param name="options">配置选项。</param>
        /// <returns>返回请求方法。</returns>
        public static HttpMethod GetMethod(this HttpClientOptions options)
        {
            // The comparison ignores case, so "Post" and "POST" both give POST; any other text,
            // such as "PUT" or "delete", falls back to GET.
            return options.Method.ToLower() == "post" ? HttpMethod.Post : HttpMethod.Get;
        }

        /// <summary>
        /// 获取 POST 方法的请求体。
        /// </summary>
        /// <param name="options">配置选项。</param>
        /// <param name="jsonSerializer">JSON 序列化器。</param>
        /// <returns>返回请求体的内容。</returns>
        public static HttpContent GetBody(this HttpClientOptions options, IJsonSerializer jsonSerializer)
        {
            // Returns null when there are no parameters or when the method resolves to GET, so a
            // GET request never carries a body.
            if (options?.Parameters == null || options.Parameters.IsNullOrEmpty())
            {
                return null;
            }
            if (options.GetMethod() != HttpMethod.Post)
            {
                return null;
            }
            // Serializes the whole dictionary as one JSON object, such as {"a":"1"}, and sends it
            // as UTF-8 with content type application/json.
            return new StringContent(jsonSerializer.Serialize(options.Parameters), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// 生成 GET 方法的请求路由。
        /// </summary>
        /// <param name="options">配置选项。</param>
        /// <returns>返回生成的请求路由。</returns>
        public static string GenerateRoute(this HttpClientOptions options)
        {
            // Returns an empty string when there are no parameters or when the method is POST, so
            // POST parameters never appear in the URL.
            if (options == null || options.Parameters == null || options.Parameters.IsNullOrEmpty())
            {
                return "";
            }

            if (options.GetMethod() != HttpMethod.Get)
            {
                return "";
            }

            string route = "";

            // The first pair starts the query with '?' and each later pair is joined with '&', so
            // {a=1, b=2} gives "?a=1&b=2". Keys and values are appended as they stand.
            foreach (var parameter in options.Parameters)
            {
                if (route.Contains("?"))
                {
                    route += "&" + parameter.Key + "=" + parameter.Value;
                }
                else
                {
                    route += "?" + parameter.Key + "=" + parameter.Value;
                }
            }
            return route;
        }
    }
}
