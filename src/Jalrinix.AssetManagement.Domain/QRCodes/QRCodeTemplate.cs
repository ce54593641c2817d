/*
 * A multi-tenant, fully audited QR code template with a name and an optional description and
 * category, plus an in-memory repository that adds nothing beyond the generic repository.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.QRCodes;

public class QRCodeTemplate : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
}

public interface IQRCodeTemplateRepository : IRepository<QRCodeTemplate, Guid>
{
}

public class QRCodeTemplateRepository : MemoryDbRepository<QRCodeTemplate, Guid>, IQRCodeTemplateRepository
{
}
