// Stand-in for Volo.Abp (Domain.Entities): entity and aggregate-root bases.
using Volo.Abp.Data;

namespace Volo.Abp.Domain.Entities;

public interface IEntity
{
    object?[] GetKeys();
}

public interface IEntity<TKey> : IEntity
{
    TKey Id { get; }
}

public abstract class Entity : IEntity
{
    public abstract object?[] GetKeys();
}

public abstract class Entity<TKey> : Entity, IEntity<TKey>
{
    public virtual TKey Id { get; protected set; } = default!;
    protected Entity() { }
    protected Entity(TKey id) { Id = id; }
    public override object?[] GetKeys() => [Id];
}

/// <summary>
/// Unlike ABP's, this stub keeps no local or distributed event lists.
/// </summary>
public abstract class AggregateRoot<TKey> : Entity<TKey>, IHasExtraProperties
{
    public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
    public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
    protected AggregateRoot() { }
    protected AggregateRoot(TKey id) : base(id) { }
}

public class EntityNotFoundException(Type entityType, object? id = null)
    : AbpException($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}");
