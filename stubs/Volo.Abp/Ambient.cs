// Stand-in for Volo.Abp (Guids, Timing, Users, MultiTenancy, Uow, Linq): the ambient services.
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator { Guid Create(); }
    public class SimpleGuidGenerator : IGuidGenerator, ISingletonDependency { public Guid Create() => Guid.NewGuid(); }
}

namespace Volo.Abp.Timing
{
    public interface IClock { DateTime Now { get; } }
    public class Clock : IClock, ISingletonDependency { public DateTime Now => DateTime.Now; }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string? UserName { get; }
        string? Name { get; }
        Guid? TenantId { get; }
    }

    public class ConfigurationCurrentUser(IConfiguration configuration) : ICurrentUser, ISingletonDependency
    {
        private readonly IConfigurationSection _section = configuration.GetSection("CurrentUser");
        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => Guid.TryParse(_section["Id"], out var id) ? id : null;
        public string? UserName => _section["UserName"];
        public string? Name => _section["Name"];
        public Guid? TenantId => Guid.TryParse(_section["TenantId"], out var id) ? id : null;
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser) => currentUser.Id ?? throw new AbpException("The current user is not authenticated.");
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        bool IsAvailable { get; }
        Guid? Id { get; }
        string? Name { get; }
        IDisposable Change(Guid? id, string? name = null);
    }

    public class CurrentTenant(Users.ICurrentUser currentUser) : ICurrentTenant, ISingletonDependency
    {
        private readonly AsyncLocal<Tuple<Guid?, string?>?> _current = new();
        public bool IsAvailable => Id.HasValue;
        public Guid? Id => _current.Value is { } changed ? changed.Item1 : currentUser.TenantId;
        public string? Name => _current.Value?.Item2;

        public IDisposable Change(Guid? id, string? name = null)
        {
            var parent = _current.Value;
            _current.Value = Tuple.Create(id, name);
            return new DisposeAction(() => _current.Value = parent);
        }
    }
}

namespace Volo.Abp.Uow
{
    public interface IUnitOfWork { Task SaveChangesAsync(CancellationToken cancellationToken = default); }
    public interface IUnitOfWorkManager { IUnitOfWork? Current { get; } }

    public class UnitOfWorkManager : IUnitOfWorkManager, IUnitOfWork, ISingletonDependency
    {
        public IUnitOfWork? Current => this;
        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method)]
    public class UnitOfWorkAttribute : Attribute
    {
        public UnitOfWorkAttribute() { }
        public UnitOfWorkAttribute(bool isTransactional) { }
        public UnitOfWorkAttribute(bool isTransactional, System.Data.IsolationLevel isolationLevel, int timeout) { }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) => Task.FromResult(queryable.ToList());
        public Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) => Task.FromResult(queryable.Count());
    }
}
