/*
 * A multi-tenant tag whose UsageCount can be set only within its assembly, together with an
 * in-memory repository that finds a tag by exact name. A manager returns the existing tag for a
 * trimmed name or inserts a new one.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.Tags;

public class Tag : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Name { get; set; }
    public int UsageCount { get; internal set; }

    public Tag() { }

    public Tag(Guid id, string name) : base(id)
    {
        Name = name;
    }
}

public interface ITagRepository : IRepository<Tag, Guid>
{
    Task<Tag?> FindByNameAsync(string name);
}

public class TagRepository : MemoryDbRepository<Tag, Guid>, ITagRepository
{
    public async Task<Tag?> FindByNameAsync(string name) => (await GetQueryableAsync()).FirstOrDefault(x => x.Name == name);
}

public interface ITagManager
{
    Task<Tag> GetOrCreateAsync(string name);
}

public class TagManager(ITagRepository tagRepository) : DomainService, ITagManager
{
    public async Task<Tag> GetOrCreateAsync(string name)
    {
        name = name.Trim();
        // Trims first, so " red " finds or creates "red". The name lookup is case-sensitive, so
        // "Red" creates a separate tag. A new tag is inserted with autoSave true.
        return await tagRepository.FindByNameAsync(name) ?? await tagRepository.InsertAsync(new Tag(GuidGenerator.Create(), name), true);
    }
}
