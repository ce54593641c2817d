/*
 * Manages asset scrap orders through the framework's CRUD service, with a permission name for each
 * operation. Listing narrows results by a name substring and an optional status. Creating an order
 * also stamps each listed asset with the new order's id and refuses assets that are already
 * scrapped. An order then moves through audit states via AuditAsync. ScarpAsync scraps the given
 * assets through the order entity only once the order's status has reached Audited or beyond, so
 * auditing has to come before scrapping.
 */
using Jalrinix.AssetManagement.AssetScraps.Dtos;
using Jalrinix.AssetManagement.Assets;
using Microsoft.AspNetCore.Authorization;
using System.Dynamic;
using System.Linq.Dynamic.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.AssetManagement.AssetScraps
{
    /// <summary>
    /// 资产报废服务
    /// </summary>
    /// <param name="assetScrapRepository"></param>
    [RemoteService(IsEnabled = false)]
    public class AssetScrapAppService(
        IAssetScrapRepository assetScrapRepository,
        IAssetRepository assetRepository)
        : CrudAppService<AssetScrap,
            AssetScrapDto,
                        Guid,
            GetListAssetScrapRequestDto,
            CreateUpdateAssetScrapDto,
            CreateUpdateAssetScrapDto>(assetScrapRepository), IAssetScrapAppService
    {

        private readonly IAssetScrapRepository _assetScraprepository = assetScrapRepository;
        private readonly IAssetRepository _assetRepository = assetRepository;

        /// <summary>
        /// Reading one order and listing share a single policy, while create, update and delete
        /// each need their own. A user can therefore view orders without being able to change them.
        /// </summary>
        protected override string? GetPolicyName { get; set; } = "AssetManagement.AssetScrap";
        protected override string? GetListPolicyName { get; set; } = "AssetManagement.AssetScrap";
        protected override string? CreatePolicyName { get; set; } = "AssetManagement.AssetScrap.Create";
        protected override string? UpdatePolicyName { get; set; } = "AssetManagement.AssetScrap.Update";
        protected override string? DeletePolicyName { get; set; } = "AssetManagement.AssetScrap.Delete";

        protected override async Task<AssetScrap> MapToEntityAsync(CreateUpdateAssetScrapDto createInput)
        {
            return await base.MapToEntityAsync(createInput);
        }

        protected override async Task<IQueryable<AssetScrap>> CreateFilteredQueryAsync(GetListAssetScrapRequestDto input)
        {
            var query = await base.CreateFilteredQueryAsync(input);
            // Each condition applies only when it is set: a blank Filter adds no name condition,
            // and a null Status adds no status condition.
            query = query
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter))
                .WhereIf(input.Status!=null,x => x.Status==input.Status);
            return query;
        }

        public override async Task<AssetScrapDto> CreateAsync(CreateUpdateAssetScrapDto input)
        {
            // The order is created first so that its generated Id exists for SetScrapId on each
            // asset below.
            var result= await base.CreateAsync(input);

            // GetAsync throws for an asset id that does not exist. An already scrapped asset stops
            // the loop with an error naming its id, after the assets before it have already
            // received the scrap id.
            foreach (var item in input.AssetIds)
            {
                var asset = await _assetRepository.GetAsync(item);
                if (asset.Status == AssetStatus.Scrapped)
                {
                    throw new UserFriendlyException($"资产{asset.Id}已报废");
                }
                asset.SetScrapId(result.Id);
            }

            return result;
        }

        public override async Task<PagedResultDto<AssetScrapDto>> GetListAsync(GetListAssetScrapRequestDto input)
        {
            return await base.GetListAsync(input);
        }

        /// <summary>
        /// 审核报废单
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task AuditAsync(AuditDto input)
        {
      
            var assetScrap = await _assetScraprepository.GetAsync(input.BusinessId);
            // Result codes map 1 to Auditing, 2 to Audited and 3 to Rejected. Any other value
            // leaves the status unchanged, but the order is still updated below.
            switch (input.Result)
            {
                case 1:
                    assetScrap.SetStatus(AssetScrapStatus.Auditing);
                    break;
                case 2:
                    assetScrap.SetStatus(AssetScrapStatus.Audited);
                    break;
                case 3:
                    assetScrap.SetStatus(AssetScrapStatus.Rejected);
                    break;
            }


            await _assetScraprepository.UpdateAsync(assetScrap);
        }

        /// <summary>
        /// 资产报废
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        [Authorize("AssetManagement.AssetScrap.Scrap")]
        public async Task ScarpAsync(ScrapAssetsInput input)
        {
            var assetScrap = await _assetScraprepository.GetAsync(input.AssetScrapId);
            // The check compares the enum's numeric values, so any status declared with a value
            // below Audited is refused, and Audited or any higher value passes.
            if(assetScrap.Status < AssetScrapStatus.Audited)
            {
                throw new UserFriendlyException("请审核通过后再报废！");
            }
            // Each asset id goes to the order's Scrap method one at a time, and the order is saved
            // once after all of them.
            foreach (var item in input.AssetIds)
            {
                assetScrap.Scrap(item);
            } 
            await _assetScraprepository.UpdateAsync(assetScrap);
        }


    }

}
