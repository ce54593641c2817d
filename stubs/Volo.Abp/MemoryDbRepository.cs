// Stand-in for Volo.Abp (Domain.Repositories.MemoryDb): in-memory repositories over one store per application.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.Domain.Repositories.MemoryDb;

public class MemoryDatabase : ISingletonDependency
{
    private readonly ConcurrentDictionary<Type, object> _collections = new();
    public List<TEntity> Collection<TEntity>() => (List<TEntity>)_collections.GetOrAdd(typeof(TEntity), _ => new List<TEntity>());
}

public class MemoryDbRepository<TEntity> : IRepository<TEntity> where TEntity : class, IEntity
{
    public MemoryDbRepository() { }
    public MemoryDbRepository(IAbpLazyServiceProvider lazyServiceProvider) { LazyServiceProvider = lazyServiceProvider; }

    private List<TEntity>? _collection;
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
    protected List<TEntity> Collection => _collection ??= LazyServiceProvider.LazyGetRequiredService<MemoryDatabase>().Collection<TEntity>();
    protected IDataFilter DataFilter => LazyServiceProvider.LazyGetRequiredService<IDataFilter>();
    protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
    protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
    private DateTime Now => LazyServiceProvider.LazyGetRequiredService<IClock>().Now;
    private Guid? UserId => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>().Id;

    /// <summary>
    /// Queries hand out the stored instances themselves, so changing a fetched entity changes the
    /// store even without UpdateAsync; ABP's MemoryDb keeps serialized copies and returns fresh
    /// objects.
    /// </summary>
    public virtual Task<IQueryable<TEntity>> GetQueryableAsync()
    {
        IEnumerable<TEntity> query;
        lock (Collection) query = Collection.ToList();
        if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)) && DataFilter.IsEnabled<ISoftDelete>())
            query = query.Where(e => !((ISoftDelete)e).IsDeleted);
        if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)) && DataFilter.IsEnabled<IMultiTenant>())
        {
            var tenantId = CurrentTenant.Id;
            query = query.Where(e => ((IMultiTenant)e).TenantId == tenantId);
        }
        return Task.FromResult<IQueryable<TEntity>>(new NullSafeQuery<TEntity>(query));
    }

    public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();
    protected Task<IQueryable<TEntity>> GetQueryableAsync(bool includeDetails) => includeDetails ? WithDetailsAsync() : GetQueryableAsync();

    public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
        => (await GetQueryableAsync(includeDetails)).ToList();
    public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
        => (await GetQueryableAsync(includeDetails)).Where(predicate).ToList();
    public virtual async Task<long> GetCountAsync(CancellationToken cancellationToken = default) => (await GetQueryableAsync()).LongCount();
    public virtual async Task<bool> AnyAsync(CancellationToken cancellationToken = default) => (await GetQueryableAsync()).Any();
    public virtual async Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        => (await GetQueryableAsync()).Any(predicate);
    public virtual async Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        => (await GetQueryableAsync()).FirstOrDefault(predicate);
    public virtual async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
        => (await GetQueryableAsync(includeDetails)).Where(predicate).SingleOrDefault();
    public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
        => await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity));

    public virtual Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        if (entity is IEntity<Guid> { Id: var id } && id == Guid.Empty) EntityHelper.Set(entity, "Id", GuidGenerator.Create());
        if (entity is IMultiTenant { TenantId: null } && CurrentTenant.Id != null) EntityHelper.Set(entity, "TenantId", CurrentTenant.Id);
        if (entity is ICreationAuditedObject { CreationTime: var time } && time == default) EntityHelper.Set(entity, "CreationTime", Now);
        if (entity is ICreationAuditedObject { CreatorId: null }) EntityHelper.Set(entity, "CreatorId", UserId);
        // An entity whose keys are already stored is added as a second entry here; ABP's MemoryDb
        // collection keys entries by entity key, so a duplicate insert throws there.
        lock (Collection) Collection.Add(entity);
        return Task.FromResult(entity);
    }

    public virtual Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        if (entity is IModificationAuditedObject)
        {
            EntityHelper.Set(entity, "LastModificationTime", (DateTime?)Now);
            EntityHelper.Set(entity, "LastModifierId", UserId);
        }
        lock (Collection)
        {
            var index = IndexOf(entity);
            if (index >= 0) Collection[index] = entity;
        }
        return Task.FromResult(entity);
    }

    public virtual Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        lock (Collection)
        {
            var index = IndexOf(entity);
            if (index < 0) return Task.CompletedTask;
            var stored = Collection[index];
            if (stored is not ISoftDelete) Collection.RemoveAt(index);
            else
            {
                EntityHelper.Set(stored, "IsDeleted", true);
                if (stored is IDeletionAuditedObject)
                {
                    EntityHelper.Set(stored, "DeletionTime", (DateTime?)Now);
                    EntityHelper.Set(stored, "DeleterId", UserId);
                }
            }
        }
        return Task.CompletedTask;
    }

    public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
    { foreach (var entity in entities.ToList()) await InsertAsync(entity, autoSave, cancellationToken); }
    public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
    { foreach (var entity in entities.ToList()) await UpdateAsync(entity, autoSave, cancellationToken); }
    public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
    { foreach (var entity in entities.ToList()) await DeleteAsync(entity, autoSave, cancellationToken); }

    public virtual async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default)
        => await DeleteManyAsync((await GetQueryableAsync()).Where(predicate), autoSave, cancellationToken);

    private int IndexOf(TEntity entity)
    {
        var index = Collection.IndexOf(entity);
        return index >= 0 ? index : Collection.FindIndex(e => e.GetKeys().SequenceEqual(entity.GetKeys()));
    }
}

public class MemoryDbRepository<TEntity, TKey> : MemoryDbRepository<TEntity>, IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
{
    public MemoryDbRepository() { }
    public MemoryDbRepository(IAbpLazyServiceProvider lazyServiceProvider) : base(lazyServiceProvider) { }

    public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        => await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);
    public virtual async Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        => (await GetQueryableAsync(includeDetails)).FirstOrDefault(e => EqualityComparer<TKey>.Default.Equals(e.Id, id));
    public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        if (await FindAsync(id, false, cancellationToken) is { } entity) await DeleteAsync(entity, autoSave, cancellationToken);
    }
}

// Queries over the store behave like the database for null strings: `x.Text.Contains(..)` on a null `x.Text` is false, not an exception.
internal class NullSafeQuery<T> : EnumerableQuery<T>, IQueryProvider
{
    public NullSafeQuery(IEnumerable<T> items) : base(items) { }
    public NullSafeQuery(Expression expression) : base(NullSafeVisitor.Instance.Visit(expression)) { }

    IQueryable IQueryProvider.CreateQuery(Expression expression)
        => (IQueryable)Activator.CreateInstance(typeof(NullSafeQuery<>).MakeGenericType(expression.Type.GetGenericArguments()[0]), expression)!;
    IQueryable<TElement> IQueryProvider.CreateQuery<TElement>(Expression expression) => new NullSafeQuery<TElement>(expression);
    object? IQueryProvider.Execute(Expression expression) => ((IQueryProvider)new EnumerableQuery<T>([])).Execute(NullSafeVisitor.Instance.Visit(expression));
    TResult IQueryProvider.Execute<TResult>(Expression expression) => ((IQueryProvider)new EnumerableQuery<T>([])).Execute<TResult>(NullSafeVisitor.Instance.Visit(expression));
}

internal class NullSafeVisitor : ExpressionVisitor
{
    public static readonly NullSafeVisitor Instance = new();

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        node = (MethodCallExpression)base.VisitMethodCall(node);
        return node is { Object: MemberExpression { Type: var type } member, Type: var result } && type == typeof(string) && result == typeof(bool)
            ? Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, type)), node) : node;
    }
}

internal static class EntityHelper
{
    public static void Set(object entity, string name, object? value)
    {
        for (var type = entity.GetType(); type != null; type = type.BaseType)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            if (type.GetProperty(name, flags) is { SetMethod: not null } property) { property.SetValue(entity, value); return; }
            if (type.GetField($"<{name}>k__BackingField", flags) is { } field) { field.SetValue(entity, value); return; }
        }
    }
}
