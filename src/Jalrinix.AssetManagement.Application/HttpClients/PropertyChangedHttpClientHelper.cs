/*
 * Sends one configured HTTP request when a field changes, with the field's name and new value
 * substituted into the request parameters. SendAsync checks the options and rewrites Parameters.
 * It then uses the extension methods to pick the method and to build either the query string (GET)
 * or the JSON body (POST), adds the headers, and sends through a client from the factory. A
 * non-success status becomes an AbpRemoteCallException via ThrowExceptionForResponseAsync. Missing
 * parameters or a missing URL only log a warning and return without sending.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Http;
using Volo.Abp.Http.Client;
using Volo.Abp.Json;
using Volo.Abp.Threading;

namespace Jalrinix.AssetManagement.HttpClients
{
    /// <summary>
    /// HttpClient 助手类，用于属性值更改时发送 HTTP 请求。
    /// </summary>
    public class PropertyChangedHttpClientHelper : ITransientDependency
    {
        /// <summary>
        /// 初始化 <see cref="PropertyChangedHttpClientHelper"/> 类的实例。
        /// </summary>
        /// <param name="jsonSerializer">JSON 序列化器。</param>
        /// <param name="httpClientFactory">HTTP 客户端工厂，用于创建 HttpClient 实例。</param>
        /// <param name="cancellationTokenProvider">取消令牌提供程序，用于管理取消操作。</param>
        /// <param name="logger">日志记录器，用于记录操作日志。</param>
        public PropertyChangedHttpClientHelper(
             IJsonSerializer jsonSerializer,
     IHttpClientFactory httpClientFactory,
     ICancellationTokenProvider cancellationTokenProvider,
     ILogger<PropertyChangedHttpClientHelper> logger)
        {
            JsonSerializer = jsonSerializer;
            HttpClientFactory = httpClientFactory;
            CancellationTokenProvider = cancellationTokenProvider;
            Logger = logger;
        }

        /// <summary>
        /// 获取 JSON 序列化器。
        /// </summary>
        protected IJsonSerializer JsonSerializer { get; }

        /// <summary>
        /// 获取 HTTP 客户端工厂。
        /// </summary>
        protected IHttpClientFactory HttpClientFactory { get; }

        /// <summary>
        /// 获取取消令牌提供程序。
        /// </summary>
        protected ICancellationTokenProvider CancellationTokenProvider { get; }

        /// <summary>
        /// 获取或设置日志记录器。
        /// </summary>
        protected ILogger<PropertyChangedHttpClientHelper> Logger { get; set; }

        /// <summary>
        /// 发送 HTTP 请求的方法。
        /// </summary>
        /// <param name="options">HttpClient 配置选项。</param>
        /// <param name="fieldName">字段名。</param>
        /// <param name="fieldValue">字段值。</param>
        public async Task SendAsync(HttpClientOptions options, string fieldName, string fieldValue)
        {
            // Both checks log and return rather than throw, so the caller sees a completed task
            // and no request is sent.
            if (options.Parameters.IsNullOrEmpty())
            {
                Logger.LogWarning("options.Parameters cannot be null");
                return;
            }

            if (options.Url.IsNullOrEmpty())
            {
                Logger.LogWarning("options.Url cannot be null");
                return;
            }

            var client = HttpClientFactory.CreateClient();
            // The route built below is relative: a query such as "?a=1" for GET, and empty for
            // POST. The URL from the options is therefore the full target, and the route is
            // resolved against it.
            client.BaseAddress = new Uri(options.Url);

            if (!options.Parameters.IsNullOrEmpty())
            {
                Dictionary<string, string> dictionary = [];
                foreach (var item in options.Parameters)
                {
                    string key = item.Key, value = item.Value;
                    // A value containing "{value}" is replaced as a whole by fieldValue, not just
                    // the placeholder text. The "{fieldName}" test then runs on that result, so a
                    // fieldValue that itself contains "{fieldName}" ends up as fieldName. Example:
                    // {"id":"{value}","f":"{fieldName}"} with fieldName "Status" and fieldValue
                    // "Idle" gives {"id":"Idle","f":"Status"}.
                    if (value.Contains("{value}"))
                    {
                        value = fieldValue;
                    }
                    if (value.Contains("{fieldName}"))
                    {
                        value = fieldName;
                    }
                    dictionary.Add(key, value);
                }
                // The substituted dictionary replaces the caller's Parameters, so after this call
                // the same options object no longer holds the placeholders.
                options.Parameters = dictionary;
            }
            var path = options.GenerateRoute();
            // Content is null for GET, so only POST requests carry the JSON body.
            var request = new HttpRequestMessage(options.GetMethod(), path)
            {
                Content = options.GetBody(JsonSerializer),
            };

            if (!options.Headers.IsNullOrEmpty())
            {
                foreach (var header in options.Headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }
            // ResponseHeadersRead lets the call return as soon as the headers arrive; the body is
            // read only when building an error. The token comes from GetCancellationToken, which
            // subclasses can override.
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, GetCancellationToken()).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                await ThrowExceptionForResponseAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 处理请求异常的方法。
        /// </summary>
        /// <param name="response">响应消息。</param>
        private async Task ThrowExceptionForResponseAsync(HttpResponseMessage response)
        {
            // A response flagged with ABP's error-format header carries a serialized
            // RemoteServiceErrorResponse, and its Error is thrown as is.
            if (response.Headers.Contains(AbpHttpConsts.AbpErrorFormat))
            {
                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var remoteServiceErrorResponse = JsonSerializer.Deserialize<RemoteServiceErrorResponse>(result);
                throw new AbpRemoteCallException(remoteServiceErrorResponse.Error)
                {
                    HttpStatusCode = (int)response.StatusCode
                };
            }
            // Otherwise the raw body becomes the message and the status enum name becomes the
            // code, so 404 gives Code "NotFound". Both branches throw, so this method never
            // returns normally.
            var remoteServiceErrorInfo = new RemoteServiceErrorInfo
            {
                Message = await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                Code = response.StatusCode.ToString()
            };
            throw new AbpRemoteCallException(remoteServiceErrorInfo)
            {
                HttpStatusCode = (int)response.StatusCode
            };
        }

        /// <summary>
        /// 获取取消令牌的方法。
        /// </summary>
        /// <returns>取消令牌。</returns>
        protected virtual CancellationToken GetCancellationToken()
        {
            return CancellationTokenProvider.Token;
        }
    }
}
