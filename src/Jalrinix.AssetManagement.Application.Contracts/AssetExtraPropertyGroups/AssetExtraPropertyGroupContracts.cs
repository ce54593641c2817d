/*
 * Contract and DTOs for grouping asset extra properties. Each group has a name and an
 * AssetBusiness value. Members are field names that can be added or removed one at a time or added
 * in bulk, and groups can be listed per business.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.AssetExtraPropertyGroups.Dtos;
using Jalrinix.AssetManagement.Assets;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.AssetExtraPropertyGroups
{
    /// <summary>
    /// Create and update share the same fields, and the list request adds nothing beyond ABP paging
    /// and sorting.
    /// </summary>
    public interface IAssetExtraPropertyGroupAppService : ICrudAppService<AssetExtraPropertyGroupDto, Guid, GetAssetExtraPropertyGroupRequestDto, AssetExtraPropertyGroupCreateDto, AssetExtraPropertyGroupUpdateDto>
    {
        Task AddMemberAsync(AddOrRemoveAssetExtraPropertyGroupMemberDto input);
        Task RemoveMemberAsync(AddOrRemoveAssetExtraPropertyGroupMemberDto input);
        /// <summary>
        /// Bulk counterpart of AddMemberAsync; the contract has no bulk removal, so members are
        /// removed one call at a time.
        /// </summary>
        Task AddMembersAsync(AddAssetExtraPropertyGroupMembersDto input);
        Task<ListResultDto<AssetExtraPropertyGroupDto>> GetListByBusinessAsync(AssetBusiness business);
    }
}

namespace Jalrinix.AssetManagement.AssetExtraPropertyGroups.Dtos
{
    public class AssetExtraPropertyGroupDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public AssetBusiness Business { get; set; }
        /// <summary>
        /// Holds the member field names, matching what AddMemberAsync and AddMembersAsync take; the
        /// element type allows null entries.
        /// </summary>
        public List<string?> Members { get; set; } = new();
    }

    public class AssetExtraPropertyGroupCreateDto
    {
        public string Name { get; set; }
        public AssetBusiness Business { get; set; }
    }

    public class AssetExtraPropertyGroupUpdateDto : AssetExtraPropertyGroupCreateDto
    {
    }

    public class GetAssetExtraPropertyGroupRequestDto : PagedAndSortedResultRequestDto
    {
    }

    public class AddOrRemoveAssetExtraPropertyGroupMemberDto
    {
        public Guid GroupId { get; set; }
        /// <summary>
        /// Identifies the member by field name, not by id.
        /// </summary>
        public string FieldName { get; set; }
    }

    public class AddAssetExtraPropertyGroupMembersDto
    {
        public Guid GroupId { get; set; }
        public List<string> FieldNames { get; set; } = new();
    }
}
