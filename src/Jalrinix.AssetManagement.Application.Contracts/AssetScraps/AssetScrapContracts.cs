/*
 * Contract and DTOs for asset scrap orders. Besides standard CRUD, the service offers an audit
 * step and a call that scraps a set of assets under a given order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.AssetScraps.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.AssetScraps
{
    /// <summary>
    /// With four type arguments, CreateUpdateAssetScrapDto serves both create and update.
    /// </summary>
    public interface IAssetScrapAppService : ICrudAppService<AssetScrapDto, Guid, GetListAssetScrapRequestDto, CreateUpdateAssetScrapDto>
    {
        /// <summary>
        /// Identifies the order by BusinessId and passes the verdict as an int Result.
        /// </summary>
        Task AuditAsync(AuditDto input);
        Task ScarpAsync(ScrapAssetsInput input);
    }
}

namespace Jalrinix.AssetManagement.AssetScraps.Dtos
{
    public class AssetScrapDto : FullAuditedEntityDto<Guid>
    {
        public string Name { get; set; }
        public AssetScrapStatus Status { get; set; }
        /// <summary>
        /// Nullable, so an order can exist without a linked workflow instance.
        /// </summary>
        public Guid? WorkFlowInstanceId { get; set; }
    }

    public class CreateUpdateAssetScrapDto
    {
        public string Name { get; set; }
        /// <summary>
        /// Asset ids are carried on create and update but are absent from AssetScrapDto.
        /// </summary>
        public List<Guid> AssetIds { get; set; } = new();
    }

    public class GetListAssetScrapRequestDto : PagedAndSortedResultRequestDto
    {
        public string? Filter { get; set; }
        /// <summary>
        /// Nullable, so the status filter can be left out of a request.
        /// </summary>
        public AssetScrapStatus? Status { get; set; }
    }

    public class AuditDto
    {
        public Guid BusinessId { get; set; }
        public int Result { get; set; }
    }

    public class ScrapAssetsInput
    {
        public Guid AssetScrapId { get; set; }
        /// <summary>
        /// Names both the scrap order and the assets to scrap under it.
        /// </summary>
        public List<Guid> AssetIds { get; set; } = new();
    }
}
