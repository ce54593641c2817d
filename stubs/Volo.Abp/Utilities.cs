// Stand-in for Volo.Abp (Json, Threading, IO): JSON serializer, sync-over-async helper, cancellation token, file helpers.
using System.Text.Encodings.Web;
using System.Text.Json;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object? obj);
        T Deserialize<T>(string jsonString);
    }

    public class SystemTextJsonSerializer : IJsonSerializer, ISingletonDependency
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public string Serialize(object? obj) => System.Text.Json.JsonSerializer.Serialize(obj, Options);
        public T Deserialize<T>(string jsonString) => System.Text.Json.JsonSerializer.Deserialize<T>(jsonString, Options)!;
    }
}

namespace Volo.Abp.Threading
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Runs the task on the thread pool and blocks; ABP instead runs it in a single-threaded
        /// async context on the calling thread.
        /// </summary>
        public static TResult RunSync<TResult>(Func<Task<TResult>> func) => Task.Run(func).GetAwaiter().GetResult();
    }

    public interface ICancellationTokenProvider { CancellationToken Token { get; } }
    public class NullCancellationTokenProvider : ICancellationTokenProvider, ISingletonDependency { public CancellationToken Token => CancellationToken.None; }
}

namespace Volo.Abp.IO
{
    public static class DirectoryHelper
    {
        public static void CreateIfNotExists(string directory) => Directory.CreateDirectory(directory);
    }

    public static class FileHelper
    {
        public static bool DeleteIfExists(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            File.Delete(filePath);
            return true;
        }
    }
}
