// Stand-in for Volo.Abp (Application.Dtos): entity DTO bases, list and paged results, list request inputs.
using Volo.Abp.Auditing;
using Volo.Abp.ObjectExtending;

namespace Volo.Abp.Application.Dtos;

public interface IEntityDto<TKey> { TKey Id { get; set; } }

public abstract class EntityDto;

public abstract class EntityDto<TKey> : EntityDto, IEntityDto<TKey>
{
    public TKey Id { get; set; } = default!;
}

public abstract class CreationAuditedEntityDto<TKey> : EntityDto<TKey>, ICreationAuditedObject
{
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
}

public abstract class AuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>, IAuditedObject
{
    public DateTime? LastModificationTime { get; set; }
    public Guid? LastModifierId { get; set; }
}

public abstract class FullAuditedEntityDto<TKey> : AuditedEntityDto<TKey>, IFullAuditedObject
{
    public bool IsDeleted { get; set; }
    public Guid? DeleterId { get; set; }
    public DateTime? DeletionTime { get; set; }
}

public abstract class ExtensibleEntityDto<TKey> : ExtensibleObject, IEntityDto<TKey>
{
    public TKey Id { get; set; } = default!;
}

public abstract class ExtensibleFullAuditedEntityDto<TKey> : ExtensibleEntityDto<TKey>, IFullAuditedObject
{
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
    public DateTime? LastModificationTime { get; set; }
    public Guid? LastModifierId { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? DeleterId { get; set; }
    public DateTime? DeletionTime { get; set; }
}

public class ListResultDto<T>
{
    private IReadOnlyList<T>? _items;
    public IReadOnlyList<T> Items { get => _items ??= new List<T>(); set => _items = value; }
    public ListResultDto() { }
    public ListResultDto(IReadOnlyList<T> items) { Items = items; }
}

public class PagedResultDto<T> : ListResultDto<T>
{
    public long TotalCount { get; set; }
    public PagedResultDto() { }
    public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
}

public interface ILimitedResultRequest { int MaxResultCount { get; set; } }
public interface IPagedResultRequest : ILimitedResultRequest { int SkipCount { get; set; } }
public interface ISortedResultRequest { string? Sorting { get; set; } }

public class LimitedResultRequestDto : ILimitedResultRequest
{
    public virtual int MaxResultCount { get; set; } = 10;
}

public class PagedResultRequestDto : LimitedResultRequestDto, IPagedResultRequest
{
    public virtual int SkipCount { get; set; }
}

public class PagedAndSortedResultRequestDto : PagedResultRequestDto, ISortedResultRequest
{
    public virtual string? Sorting { get; set; }
}
