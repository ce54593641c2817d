// Stand-in for Volo.Abp (Application.Dtos): entity DTO bases, list and paged results, list request inputs.
using Volo.Abp.ObjectExtending;

namespace Volo.Abp.Application.Dtos;

public interface IEntityDto<TKey> { TKey Id { get; set; } }

public abstract class EntityDto<TKey> : IEntityDto<TKey>
{
    public TKey Id { get; set; } = default!;
}

public abstract class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
{
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
}

public abstract class FullAuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>
{
    public DateTime? LastModificationTime { get; set; }
    public Guid? LastModifierId { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? DeleterId { get; set; }
    public DateTime? DeletionTime { get; set; }
}

public abstract class ExtensibleEntityDto<TKey> : ExtensibleObject, IEntityDto<TKey>
{
    public TKey Id { get; set; } = default!;
}

public class ListResultDto<T>
{
    public IReadOnlyList<T> Items { get; set; } = new List<T>();
    public ListResultDto() { }
    public ListResultDto(IReadOnlyList<T> items) { Items = items; }
}

public class PagedResultDto<T> : ListResultDto<T>
{
    public long TotalCount { get; set; }
    public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
}

public interface IPagedResultRequest { int MaxResultCount { get; set; } int SkipCount { get; set; } }
public interface ISortedResultRequest { string? Sorting { get; set; } }

public class PagedResultRequestDto : IPagedResultRequest
{
    /// <summary>
    /// No range validation is attached here, so zero, negative or very large counts pass straight
    /// to Skip and Take; ABP validates MaxResultCount and SkipCount on its request DTOs.
    /// </summary>
    public virtual int MaxResultCount { get; set; } = 10;
    public virtual int SkipCount { get; set; }
}

public class PagedAndSortedResultRequestDto : PagedResultRequestDto, ISortedResultRequest
{
    public virtual string? Sorting { get; set; }
}
