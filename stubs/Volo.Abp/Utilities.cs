// Stand-in for Volo.Abp (Json, Threading, IO): JSON serializer, sync-over-async helper, cancellation token, file helpers.
using System.Text.Encodings.Web;
using System.Text.Json;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object? obj, bool camelCase = true, bool indented = false);
        T Deserialize<T>(string jsonString, bool camelCase = true);
    }

    public class SystemTextJsonSerializer : IJsonSerializer, ISingletonDependency
    {
        private static JsonSerializerOptions Options(bool camelCase, bool indented = false)
            => new(camelCase ? JsonSerializerDefaults.Web : JsonSerializerDefaults.General)
            { WriteIndented = indented, PropertyNameCaseInsensitive = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public string Serialize(object? obj, bool camelCase = true, bool indented = false) => System.Text.Json.JsonSerializer.Serialize(obj, Options(camelCase, indented));
        public T Deserialize<T>(string jsonString, bool camelCase = true) => System.Text.Json.JsonSerializer.Deserialize<T>(jsonString, Options(camelCase))!;
    }
}

namespace Volo.Abp.Threading
{
    public static class AsyncHelper
    {
        public static TResult RunSync<TResult>(Func<Task<TResult>> func) => Task.Run(func).GetAwaiter().GetResult();
        public static void RunSync(Func<Task> action) => Task.Run(action).GetAwaiter().GetResult();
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
