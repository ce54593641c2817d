/*
 * Exposes create, update, delete and listing of asset categories on top of the base CRUD service,
 * with every call requiring an authenticated user and writes requiring the named permission
 * policies. The extra list query either asks the repository for a reversed list from a current
 * category, or filters categories by parent and passes the recursive flag through.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.Localization;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.Assets
{
    [Authorize]
    public class AssetCategoryAppService : CrudAppService<AssetCategory, AssetCategoryDto, Guid, GetAssetCategoryRequestDto, AssetCategoryCreateDto, AssetCategoryUpdateDto>, IAssetCategoryAppService
    {
        protected override string CreatePolicyName
        {
            get
            {
                return "AssetManagement.AssetCategory.Create";
            }
        }
        protected override string DeletePolicyName
        {
            get
            {
                return "AssetManagement.AssetCategory.Delete";
            }
        }

        protected override string UpdatePolicyName
        {
            get
            {
                return "AssetManagement.AssetCategory.Edit";
            }
        }
        protected IAssetCategoryRepository AssetCategoryRepository { get; }

        public AssetCategoryAppService(IAssetCategoryRepository repository) : base(repository)
        {
            LocalizationResource = typeof(AssetManagementResource);
            // The typed repository is kept so category-specific queries such as
            // GetListReversedAsync can be called.
            AssetCategoryRepository = repository;
        }

        public async Task<ListResultDto<AssetCategoryDto>> GetListAllAsync(GetAllAssetCategoriesRequestDto input)
        {
            List<AssetCategory> categories;
            // CurrentId takes precedence, so ParentId and Recursive are ignored whenever it is
            // set.
            if (input.CurrentId.HasValue)
            {
                categories = await AssetCategoryRepository.GetListReversedAsync(input.CurrentId.Value).ConfigureAwait(false);
            }
            else
            {
                // With a ParentId this matches that parent's direct children; with none it matches
                // only categories that have no parent.
                categories = await AssetCategoryRepository.GetListAsync(x=>input.ParentId.HasValue? x.ParentId.HasValue && x.ParentId.Value==input.ParentId.Value: !x.ParentId.HasValue, input.Recursive).ConfigureAwait(false);
               }

            // The result has no paging or total count.
            return new ListResultDto<AssetCategoryDto>(await MapToGetListOutputDtosAsync(categories).ConfigureAwait(false));
        }
    }
}
