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
        Guid? Id { get; }
        Guid? TenantId { get; }
    }

    public class ConfigurationCurrentUser(IConfiguration configuration) : ICurrentUser, ISingletonDependency
    {
        private readonly IConfigurationSection _section = configuration.GetSection("CurrentUser");
        public Guid? Id => Guid.TryParse(_section["Id"], out var id) ? id : null;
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
        Guid? Id { get; }
        IDisposable Change(Guid? id);
    }

    public class CurrentTenant(Users.ICurrentUser currentUser) : ICurrentTenant, ISingletonDependency
    {
        private readonly AsyncLocal<Tuple<Guid?>?> _current = new();
        public Guid? Id => _current.Value is { } changed ? changed.Item1 : currentUser.TenantId;

        public IDisposable Change(Guid? id)
        {
            var parent = _current.Value;
            _current.Value = Tuple.Create(id);
            return new DisposeAction(() => _current.Value = parent);
        }
    }
}

namespace Volo.Abp.Uow
{
    public interface IUnitOfWork { Task SaveChangesAsync(); }

    public class UnitOfWork : IUnitOfWork, ISingletonDependency
    {
        /// <summary>
        /// Does nothing in this stub. In ABP, saving a unit of work writes its pending changes to
        /// the database.
        /// </summary>
        public Task SaveChangesAsync() => Task.CompletedTask;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method)]
    public class UnitOfWorkAttribute : Attribute
    {
        public UnitOfWorkAttribute() { }
        /// <summary>
        /// Ignores its arguments in this stub. ABP keeps them as the attribute's IsTransactional,
        /// IsolationLevel and Timeout.
        /// </summary>
        public UnitOfWorkAttribute(bool isTransactional, System.Data.IsolationLevel isolationLevel, int timeout) { }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.ToList());
    }
}
