// Stand-in for Volo.Abp (Auditing, MultiTenancy, ObjectExtending, Domain.Entities.Events.Distributed): audit, tenant and extensible contracts.
using Volo.Abp.Data;

namespace Volo.Abp.Auditing
{
    public interface ICreationAuditedObject { DateTime CreationTime { get; } Guid? CreatorId { get; } }
    public interface IModificationAuditedObject { DateTime? LastModificationTime { get; } Guid? LastModifierId { get; } }
    public interface IDeletionAuditedObject : ISoftDelete { DateTime? DeletionTime { get; } Guid? DeleterId { get; } }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant { Guid? TenantId { get; } }
}

namespace Volo.Abp.ObjectExtending
{
    /// <summary>
    /// ABP's class also validates extra properties and fills their defaults on construction; this
    /// stub does neither.
    /// </summary>
    public class ExtensibleObject : IHasExtraProperties
    {
        public ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
    }
}

namespace Volo.Abp.Domain.Entities.Events.Distributed
{
    public class EntityEto
    {
        public Dictionary<string, string> Properties { get; } = new();
        public string EntityType { get; set; } = default!;
        public string KeysAsString { get; set; } = default!;
    }
}
