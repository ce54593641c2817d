// Stand-in for Jalrinix.AttachmentManagement: photo albums keyed by entity type, entity id and album name.
using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AttachmentManagement.PhotoAlbums;

public class PhotoAlbum : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string EntityType { get; protected set; }
    public virtual string EntityId { get; protected set; }
    public virtual string Name { get; protected set; }
    public virtual List<PhotoAlbumItem> Photos { get; protected set; } = new();

    protected PhotoAlbum() { }

    public PhotoAlbum(Guid id, string entityType, string entityId, string name) : base(id)
    {
        EntityType = entityType;
        EntityId = entityId;
        Name = name;
    }
}

public class PhotoAlbumItem : Entity
{
    public virtual Guid PhotoAlbumId { get; set; }
    public virtual Guid AttachmentId { get; set; }
    public virtual Attachment? Attachment { get; set; }

    public override object?[] GetKeys() => [PhotoAlbumId, AttachmentId];
}

public class PhotoAlbumItemDto
{
    public Guid AttachmentId { get; set; }
    public AttachmentDto? Attachment { get; set; }
}

public class PhotoAlbumDto : EntityDto<Guid>
{
    public string EntityType { get; set; }
    public string EntityId { get; set; }
    public string Name { get; set; }
    public List<PhotoAlbumItemDto> Photos { get; set; } = new();
}

public interface IPhotoAlbumManager
{
    Task<PhotoAlbum?> FindAsync(string entityType, string entityId, string albumName);
    Task AddPhotosAsync(string entityType, string entityId, List<Attachment> attachments, string albumName);
    Task RemoveFileAsync(string entityType, string entityId, string albumName, string fileToken);
}

public class PhotoAlbumManager(IRepository<PhotoAlbum, Guid> albumRepository, IRepository<Attachment, Guid> attachmentRepository)
    : DomainService, IPhotoAlbumManager
{
    public async Task<PhotoAlbum?> FindAsync(string entityType, string entityId, string albumName)
    {
        var album = await albumRepository.FirstOrDefaultAsync(x => x.EntityType == entityType && x.EntityId == entityId && x.Name == albumName);
        if (album != null)
        {
            var ids = album.Photos.Select(x => x.AttachmentId).ToList();
            var attachments = (await attachmentRepository.GetListAsync(x => ids.Contains(x.Id))).ToDictionary(x => x.Id);
            album.Photos.RemoveAll(p => !attachments.ContainsKey(p.AttachmentId));
            album.Photos.ForEach(p => p.Attachment = attachments[p.AttachmentId]);
        }
        return album;
    }

    public async Task AddPhotosAsync(string entityType, string entityId, List<Attachment> attachments, string albumName)
    {
        var album = await FindAsync(entityType, entityId, albumName)
            ?? await albumRepository.InsertAsync(new PhotoAlbum(GuidGenerator.Create(), entityType, entityId, albumName));
        foreach (var attachment in attachments)
        {
            await attachmentRepository.InsertAsync(attachment);
            album.Photos.Add(new PhotoAlbumItem { PhotoAlbumId = album.Id, AttachmentId = attachment.Id, Attachment = attachment });
        }
        await albumRepository.UpdateAsync(album);
    }

    public async Task RemoveFileAsync(string entityType, string entityId, string albumName, string fileToken)
    {
        var album = await FindAsync(entityType, entityId, albumName);
        if (album != null && album.Photos.RemoveAll(x => x.Attachment!.FileToken == fileToken) > 0)
        {
            await albumRepository.UpdateAsync(album);
        }
    }
}
