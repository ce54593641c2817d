// Stand-in for Volo.Abp (BackgroundJobs): a job runs in-process, in a new scope, when it is enqueued.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.BackgroundJobs;

public enum BackgroundJobPriority { Normal }

public interface IAsyncBackgroundJob<in TArgs> { Task ExecuteAsync(TArgs args); }

public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>
{
    public ILogger<AsyncBackgroundJob<TArgs>> Logger { get; set; } = NullLogger<AsyncBackgroundJob<TArgs>>.Instance;
    public abstract Task ExecuteAsync(TArgs args);
}

public interface IBackgroundJobManager
{
    Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal);
}

public class InProcessBackgroundJobManager(IServiceScopeFactory scopeFactory, ILogger<InProcessBackgroundJobManager> logger) : IBackgroundJobManager, ITransientDependency
{
    public async Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal)
    {
        var jobId = Guid.NewGuid().ToString();
        using var scope = scopeFactory.CreateScope();
        var job = scope.ServiceProvider.GetService<IAsyncBackgroundJob<TArgs>>()
            ?? throw new AbpException($"No background job is registered for {typeof(TArgs).FullName}.");
        // The priority is ignored, and a failing job is only logged before its id is returned,
        // with no retry; ABP's default job manager stores jobs and retries failed ones later.
        try
        {
            await job.ExecuteAsync(args);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Background job {JobId} for {ArgsType} failed.", jobId, typeof(TArgs).Name);
        }
        return jobId;
    }
}
