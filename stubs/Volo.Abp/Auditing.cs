// Stand-in for Volo.Abp (Auditing, MultiTenancy, ObjectExtending, Domain.Entities.Events.Distributed): audit, tenant and extensible contracts.
using Volo.Abp.Data;

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime { DateTime CreationTime { get; } }
    public interface IMayHaveCreator { Guid? CreatorId { get; } }
    public interface IHasModificationTime { DateTime? LastModificationTime { get; } }
    public interface IModificationAuditedObject : IHasModificationTime { Guid? LastModifierId { get; } }
    public interface IHasDeletionTime : ISoftDelete { DateTime? DeletionTime { get; } }
    public interface IDeletionAuditedObject : IHasDeletionTime { Guid? DeleterId { get; } }
    public interface ICreationAuditedObject : IHasCreationTime, IMayHaveCreator { }
    public interface IAuditedObject : ICreationAuditedObject, IModificationAuditedObject { }
    public interface IFullAuditedObject : IAuditedObject, IDeletionAuditedObject { }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant { Guid? TenantId { get; } }
}

namespace Volo.Abp.ObjectExtending
{
    public class ExtensibleObject : IHasExtraProperties
    {
        public ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
    }
}

namespace Volo.Abp.Domain.Entities.Events.Distributed
{
    public abstract class EtoBase
    {
        public Dictionary<string, string> Properties { get; } = new();
    }

    public class EntityEto : EtoBase
    {
        public string EntityType { get; set; } = default!;
        public string KeysAsString { get; set; } = default!;
        public EntityEto() { }
        public EntityEto(string entityType, string keysAsString) { EntityType = entityType; KeysAsString = keysAsString; }
    }
}
