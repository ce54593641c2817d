// Stand-in for the linked outside system (device management): keeps the asset data linked to it per link source in memory and answers with its own device ids (Guids) as keys.
using System.Collections.Concurrent;
using Jalrinix.AssetManagement.AssetLinks;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement;

public class LinkedDevice
{
    public string DeviceKey { get; set; }
    public AssetLinkData Data { get; set; }
    public Dictionary<string, string> ExtraProperties { get; set; }
}

public class DeviceManagementStore : ISingletonDependency
{
    public ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, LinkedDevice>> Devices { get; } = new();

    public List<LinkedDevice> GetDevices(Guid assetLinkSourceId)
        => Devices.TryGetValue(assetLinkSourceId, out var devices) ? devices.Values.ToList() : new();
}

public class DeviceManagementAssetLinker(DeviceManagementStore store) : IAssetLinker, ITransientDependency
{
    public Task<AssetLinkResult> LinkAsync(Guid assetLinkSourceId, List<AssetLinkData> data, Dictionary<string, string> extraProperties)
    {
        if (data == null || data.Count == 0)
        {
            return Task.FromResult(new AssetLinkResult { IsSuccessed = false, Message = "没有要关联的资产数据！" });
        }
        var devices = store.Devices.GetOrAdd(assetLinkSourceId, _ => new());
        var result = new AssetLinkResult { IsSuccessed = true };
        foreach (var item in data)
        {
            var device = devices.AddOrUpdate(item.Id,
                _ => new LinkedDevice { DeviceKey = Guid.NewGuid().ToString(), Data = item, ExtraProperties = extraProperties },
                (_, d) => { d.Data = item; d.ExtraProperties = extraProperties; return d; });
            result.Result.Add(new AssetLinkResultItem { AssetId = item.Id, DataKey = device.DeviceKey, Remark = item.Name });
        }
        return Task.FromResult(result);
    }
}
