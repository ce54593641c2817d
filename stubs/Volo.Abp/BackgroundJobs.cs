// Stand-in for Volo.Abp (BackgroundJobs): a job runs in-process, in a new scope, when it is enqueued.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.BackgroundJobs;

public enum BackgroundJobPriority : byte { Low = 5, BelowNormal = 10, Normal = 15, AboveNormal = 20, High = 25 }

public interface IBackgroundJob<in TArgs> { void Execute(TArgs args); }
public interface IAsyncBackgroundJob<in TArgs> { Task ExecuteAsync(TArgs args); }

public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
    public ILogger<AsyncBackgroundJob<TArgs>> Logger { get; set; } = NullLogger<AsyncBackgroundJob<TArgs>>.Instance;
    public abstract Task ExecuteAsync(TArgs args);
}

public interface IBackgroundJobManager
{
    Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null);
}

public class InProcessBackgroundJobManager(IServiceScopeFactory scopeFactory, ILogger<InProcessBackgroundJobManager> logger) : IBackgroundJobManager, ITransientDependency
{
    public async Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
    {
        var jobId = Guid.NewGuid().ToString();
        using var scope = scopeFactory.CreateScope();
        var asyncJob = scope.ServiceProvider.GetService<IAsyncBackgroundJob<TArgs>>();
        var job = asyncJob == null ? scope.ServiceProvider.GetService<IBackgroundJob<TArgs>>() : null;
        if (asyncJob == null && job == null) throw new AbpException($"No background job is registered for {typeof(TArgs).FullName}.");
        try
        {
            if (asyncJob != null) await asyncJob.ExecuteAsync(args);
            else job!.Execute(args);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Background job {JobId} for {ArgsType} failed.", jobId, typeof(TArgs).Name);
        }
        return jobId;
    }
}
