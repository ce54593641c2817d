using System.Collections.Generic;
using System.Net.Http;
using Volo.Abp.Http;
using Volo.Abp.Json;

namespace Jalrinix.AssetManagement.HttpClients;

/// <summary>
/// HTTP 客户端选项，定义请求的方法、URL、参数和请求头。
/// </summary>
public class HttpClientOptions
{
    /// <summary>
    /// 获取或设置请求的 URL 地址。
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// 获取或设置请求参数集合。
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; }

    /// <summary>
    /// 获取或设置 HTTP 请求头集合。
    /// </summary>
    public Dictionary<string, string> Headers { get; set; }

    /// <summary>
    /// 获取或设置请求方法类型，例如 "GET" 或 "POST"。
    /// </summary>
    public string Method { get; set; } = "POST";
}
