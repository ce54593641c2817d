/*
 * Data shapes for linking assets to an external source. AssetLinkData describes one asset to send.
 * IAssetLinker takes a source id, a batch of such data and extra properties, and returns a result.
 * That result holds a success flag, a message and one item per linked asset with its DataKey.
 */
namespace Jalrinix.AssetManagement.AssetLinks;

public class AssetLinkData
{
    public Guid Id { get; set; }
    public string? Code { get; set; }
    public string? AssetCode { get; set; }
    public string? DeviceCode { get; set; }
    public string? Name { get; set; }
    public string? Specification { get; set; }
    public string? PlaceOfStorage { get; set; }
    public string? Description { get; set; }
    public string? CategoryCode { get; set; }
    public string? CategoryName { get; set; }
    public string? Adscription { get; set; }
    /// <summary>
    /// Starts empty, so callers can add tags without a null check.
    /// </summary>
    public List<string> Tags { get; set; } = new();
}

public interface IAssetLinker
{
    Task<AssetLinkResult> LinkAsync(Guid assetLinkSourceId, List<AssetLinkData> data, Dictionary<string, string> extraProperties);
}

public class AssetLinkResult
{
    public bool IsSuccessed { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// One item per asset, carrying the key and remark that an AssetLink stores.
    /// </summary>
    public List<AssetLinkResultItem> Result { get; set; } = new();
}

public class AssetLinkResultItem
{
    public Guid AssetId { get; set; }
    public string DataKey { get; set; }
    public string? Remark { get; set; }
}
