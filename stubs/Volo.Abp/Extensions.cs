// Stand-in for Volo.Abp (extension methods in BCL namespaces): string, collection, LINQ, logging and service-collection helpers.
using System.Linq.Expressions;

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrEmpty(this string? str) => string.IsNullOrEmpty(str);
        public static bool IsNullOrWhiteSpace(this string? str) => string.IsNullOrWhiteSpace(str);
    }
}

namespace System.Collections.Generic
{
    public static class AbpCollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T>? source) => source == null || source.Count <= 0;

        public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
        {
            if (source.Contains(item)) return false;
            source.Add(item);
            return true;
        }

        public static string JoinAsString(this IEnumerable<string> source, string separator) => string.Join(separator, source);
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
            => condition ? query.Where(predicate) : query;
    }
}

namespace Microsoft.Extensions.Logging
{
    public static class AbpLoggerExtensions
    {
        /// <summary>
        /// Only the exception message is logged, at Error unless a level is given; ABP takes the
        /// level from the exception when none is given and also logs its details and data.
        /// </summary>
        public static void LogException(this ILogger logger, Exception ex, LogLevel? level = null)
            => logger.Log(level ?? LogLevel.Error, ex, ex.Message);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpServiceCollectionExtensions
    {
        public static Configuration.IConfiguration GetConfiguration(this IServiceCollection services)
            => (Configuration.IConfiguration)services.Last(d => d.ServiceType == typeof(Configuration.IConfiguration)).ImplementationInstance!;
    }
}
