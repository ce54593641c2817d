using System;
using System.Collections.Generic;

namespace Jalrinix.AssetManagement.AssetLinks.Jobs;

/// <summary>
/// Job arguments are serialized into the queue. A null TenantId runs the job as the host.
/// </summary>
public class AssetLinkJobArgs
{
    /// <summary>
    /// 租户Id
    /// </summary>
    public Guid? TenantId { get; set; }
    /// <summary>
    /// 资产关联源Id
    /// </summary>
    public Guid AssetLinkSourceId { get; set; }
    /// <summary>
    /// 要关联的数据
    /// </summary>
    public List<AssetLinkData> Data { get; set; }
    /// <summary>
    /// 要关联的数据扩展属性
    /// </summary>
    public Dictionary<string, string> ExtraProperties { get; set; }
}
