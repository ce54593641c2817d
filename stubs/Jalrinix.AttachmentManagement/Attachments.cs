// Stand-in for Jalrinix.AttachmentManagement: attachments (file records by token) and their manager.
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AttachmentManagement.Attachments;

public class Attachment : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string FileToken { get; protected set; }
    public virtual string FileName { get; protected set; }
    public virtual string FileType { get; protected set; }
    public virtual long FileSize { get; protected set; }
    public virtual int SortNum { get; protected set; }

    protected Attachment() { }

    public Attachment(Guid id, string fileToken, string fileName, string fileType, long fileSize, int sortNum, Guid? tenantId = null) : base(id)
    {
        FileToken = fileToken;
        FileName = fileName;
        FileType = fileType;
        FileSize = fileSize;
        SortNum = sortNum;
        TenantId = tenantId;
    }
}

public class AttachmentDto : EntityDto<Guid>
{
    public string FileToken { get; set; }
    public string FileName { get; set; }
    public string FileType { get; set; }
    public long FileSize { get; set; }
    public int SortNum { get; set; }
}

public interface IAttachmentManager
{
    Task<Attachment> FindByTokenAsync(string fileToken);
    Task DeleteAsync(Guid id);
}

public class AttachmentManager(IRepository<Attachment, Guid> repository) : DomainService, IAttachmentManager
{
    public Task<Attachment> FindByTokenAsync(string fileToken) => repository.GetAsync(x => x.FileToken == fileToken);

    public Task DeleteAsync(Guid id) => repository.DeleteAsync(id);
}
