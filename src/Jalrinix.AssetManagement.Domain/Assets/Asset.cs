/*
 * Asset aggregate with its owned relation rows and related types: status and business enums, an
 * event transfer object and a code generator contract. The Add and Set methods skip duplicates and
 * create child rows with the asset's Id at the time of the call. SetChildrenAssetId later rewrites
 * AssetId on the tag, link-source, adscription and linked-position rows.
 */
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Tags;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.Assets;

public class Asset : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Fully qualified type name kept as a string constant.
    /// </summary>
    public const string EntityTypeName = "Jalrinix.AssetManagement.Assets.Asset";

    /// <summary>
    /// Formats the Guid with ToString() in its default hyphenated form.
    /// </summary>
    public static string GetEntntyId(Guid id) => id.ToString();

    public Guid? TenantId { get; protected set; }
    /// <summary>
    /// Settable from outside only through SetCode.
    /// </summary>
    public string? Code { get; private set; }
    public string? AssetCode { get; set; }
    public string Name { get; set; }
    public AssetStatus Status { get; set; }
    public bool IsVirtual { get; set; }
    public bool IsCrucial { get; set; }
    public string? DeviceCode { get; set; }
    public string? Specification { get; set; }
    public string? Factory { get; set; }
    public string? UnitNumber { get; set; }
    public string? Country { get; set; }
    public string? Supplier { get; set; }
    public string? Sequence { get; set; }
    public DateTime? EnableDate { get; set; }
    public DateTime? ExpireDate { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? UsageOrganizationUnitId { get; set; }
    public Guid? ManageOrganizationUnitId { get; set; }
    public Guid? BelongToOrganizationUnitId { get; set; }
    public string? PlaceOfStorage { get; set; }
    public string? UsageUser { get; set; }
    public string? OperatorUser { get; set; }
    public string? Description { get; set; }
    public bool IsInStore { get; set; }
    public string? ProductId { get; set; }
    /// <summary>
    /// Set through SetScrapId. AssetScrapRepository uses it to group assets under a scrap order.
    /// </summary>
    public Guid? AssetScrapId { get; private set; }

    public AssetCategory? Category { get; set; }
    public List<AssetTag> Tags { get; protected set; } = new();
    public List<AssetLinkSourceRelation> AssetLinkSources { get; protected set; } = new();
    public List<AssetAdscriptionRelation> AssetAdscriptions { get; protected set; } = new();
    public List<AssetLinkedPosition> AssetLinkedPositions { get; protected set; } = new();
    public List<AssetLink> AssetLinks { get; internal set; } = new();

    public Asset() { }

    public Asset(Guid id) : base(id) { }

    public void SetCode(string code) => Code = code;

    public void SetStatus(AssetStatus status) => Status = status;

    public void SetScrapId(Guid assetScrapId) => AssetScrapId = assetScrapId;

    /// <summary>
    /// Clears IsInStore. Status moves from InStore to InUse, and any other status, such as
    /// Borrowed, is left unchanged.
    /// </summary>
    public void OutStore()
    {
        IsInStore = false;
        if (Status == AssetStatus.InStore) Status = AssetStatus.InUse;
    }

    /// <summary>
    /// Adding a tag that is already present does nothing.
    /// </summary>
    public void AddTag(Guid tagId)
    {
        if (!Tags.Any(x => x.TagId == tagId)) Tags.Add(new AssetTag(Id, tagId));
    }

    public void SetAssetLinkSource(Guid assetLinkSourceId)
    {
        if (!AssetLinkSources.Any(x => x.AssetLinkSourceId == assetLinkSourceId))
            AssetLinkSources.Add(new AssetLinkSourceRelation(Id, assetLinkSourceId));
    }

    public void AddAssetAdscription(Guid assetAdscriptionId)
    {
        if (!AssetAdscriptions.Any(x => x.AssetAdscriptionId == assetAdscriptionId))
            AssetAdscriptions.Add(new AssetAdscriptionRelation(Id, assetAdscriptionId));
    }

    public void AddLinkedPosition(Guid positionId)
    {
        if (!AssetLinkedPositions.Any(x => x.PositionId == positionId))
            AssetLinkedPositions.Add(new AssetLinkedPosition(Id, positionId));
    }

    public void RemoveLinkedPosition(Guid positionId) => AssetLinkedPositions.RemoveAll(x => x.PositionId == positionId);

    /// <summary>
    /// Stamps the current Id onto every tag, link-source, adscription and linked-position row, for
    /// rows created before the Id was final. AssetLinks is not touched.
    /// </summary>
    internal void SetChildrenAssetId()
    {
        Tags.ForEach(x => x.AssetId = Id);
        AssetLinkSources.ForEach(x => x.AssetId = Id);
        AssetAdscriptions.ForEach(x => x.AssetId = Id);
        AssetLinkedPositions.ForEach(x => x.AssetId = Id);
    }
}

public enum AssetStatus
{
    InUse,
    InStore,
    Borrowed,
    Scrapped
}

public class AssetTag : Entity
{
    public Guid AssetId { get; internal set; }
    public Guid TagId { get; protected set; }
    public Tag? Tag { get; set; }

    protected AssetTag() { }

    public AssetTag(Guid assetId, Guid tagId)
    {
        AssetId = assetId;
        TagId = tagId;
    }

    /// <summary>
    /// Composite key, so an asset holds each tag at most once.
    /// </summary>
    public override object?[] GetKeys() => [AssetId, TagId];
}

public class AssetLinkSourceRelation : Entity
{
    public Guid AssetId { get; internal set; }
    public Guid AssetLinkSourceId { get; protected set; }

    protected AssetLinkSourceRelation() { }

    public AssetLinkSourceRelation(Guid assetId, Guid assetLinkSourceId)
    {
        AssetId = assetId;
        AssetLinkSourceId = assetLinkSourceId;
    }

    public override object?[] GetKeys() => [AssetId, AssetLinkSourceId];
}

public class AssetLinkedPosition : Entity
{
    public Guid AssetId { get; internal set; }
    public Guid PositionId { get; protected set; }

    protected AssetLinkedPosition() { }

    public AssetLinkedPosition(Guid assetId, Guid positionId)
    {
        AssetId = assetId;
        PositionId = positionId;
    }

    public override object?[] GetKeys() => [AssetId, PositionId];
}

/// <summary>
/// The key is the ordered pair, so (A, B) and (B, A) are different links.
/// </summary>
public class LinkAsset : Entity, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid MainAssetId { get; private set; }
    public Guid ToAssetId { get; private set; }

    protected LinkAsset() { }

    public LinkAsset(Guid mainAssetId, Guid toAssetId)
    {
        MainAssetId = mainAssetId;
        ToAssetId = toAssetId;
    }

    public override object?[] GetKeys() => [MainAssetId, ToAssetId];
}

/// <summary>
/// Event transfer object for an asset. Adscription keys travel as a single optional string.
/// </summary>
public class AssetEto : EntityEto
{
    public Guid Id { get; set; }
    public string? Code { get; set; }
    public string? AssetCode { get; set; }
    public string Name { get; set; }
    public string? DeviceCode { get; set; }
    public AssetStatus Status { get; set; }
    public string? AssetAdscriptionKeys { get; set; }
}

public enum AssetBusiness
{
    Asset,
    Borrow,
    Return,
    Scrap
}

public interface IAssetCodeGenerator
{
    Task<string> CreateAsync(Asset asset);
    /// <summary>
    /// Count defaults to 1 and sets how many codes are requested.
    /// </summary>
    Task<List<string>> CreateManyAsync(int count = 1);
}
