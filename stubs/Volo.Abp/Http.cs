// Stand-in for Volo.Abp (Http, Http.Client): the remote-service error types.
using Volo.Abp.Http;

namespace Volo.Abp.Http
{
    public static class AbpHttpConsts
    {
        public const string AbpErrorFormat = "_AbpErrorFormat";
    }

    /// <summary>
    /// Keeps only Code and Message; ABP's also has Details, Data and ValidationErrors.
    /// </summary>
    public class RemoteServiceErrorInfo
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
    }

    public class RemoteServiceErrorResponse
    {
        public RemoteServiceErrorInfo Error { get; set; } = default!;
    }
}

namespace Volo.Abp.Http.Client
{
    public class AbpRemoteCallException(RemoteServiceErrorInfo error, Exception? innerException = null) : AbpException(error.Message, innerException)
    {
        public RemoteServiceErrorInfo Error { get; set; } = error;
        public int HttpStatusCode { get; set; }
    }
}
