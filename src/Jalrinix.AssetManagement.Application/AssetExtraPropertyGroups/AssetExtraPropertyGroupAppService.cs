/*
 * Manages groups of asset extra properties through the standard create, read, update and delete
 * flow, plus calls that add or remove group members and list groups for one business. Members are
 * stored as configured column values, while callers send and receive the configured column names.
 * Each member call loads the extra-property configuration from the config manager to translate the
 * caller's field name into the stored column value. When the list output is built, the reverse
 * lookup turns stored values back into names.
 */
using Jalrinix.AssetManagement.AssetExtraPropertyGroups.Dtos;
using Jalrinix.AssetManagement.Assets;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.AssetManagement.AssetExtraPropertyGroups;

[Authorize]
[RemoteService(IsEnabled = false)]
public class AssetExtraPropertyGroupAppService:
    CrudAppService<AssetExtraPropertyGroup,
        AssetExtraPropertyGroupDto,
        Guid,
        GetAssetExtraPropertyGroupRequestDto,
        AssetExtraPropertyGroupCreateDto,
        AssetExtraPropertyGroupUpdateDto>,
    IAssetExtraPropertyGroupAppService
{
    /// <summary>
    /// The base CRUD service checks these policies on create, delete and update, while reads
    /// require only an authenticated user through the class-level Authorize attribute.
    /// </summary>
    protected override string CreatePolicyName => "AssetManagement.AssetExtraPropertyGroup.Create";
    protected override string DeletePolicyName => "AssetManagement.AssetExtraPropertyGroup.Delete";
    protected override string UpdatePolicyName => "AssetManagement.AssetExtraPropertyGroup.Edit";
    protected IAssetExtraPropertyGroupRepository AssetExtraPropertyGroupRepository { get; }
    protected IAssetExtraPropertyConfigManager
        AssetExtraPropertyConfigManager
    { get; }

    public AssetExtraPropertyGroupAppService(
        IAssetExtraPropertyConfigManager assetExtraPropertyConfigManager,
        IAssetExtraPropertyGroupRepository repository) : base(repository)
    {
        AssetExtraPropertyConfigManager = assetExtraPropertyConfigManager;
        AssetExtraPropertyGroupRepository = repository;
    }
    /// <summary>
    /// The request input is ignored, so no filtering happens here, and the query loads details so
    /// that Members is populated when entities are mapped.
    /// </summary>
    protected override async Task<IQueryable<AssetExtraPropertyGroup>> CreateFilteredQueryAsync(GetAssetExtraPropertyGroupRequestDto input)
    {
        return await AssetExtraPropertyGroupRepository.WithDetailsAsync();
    }
    protected override async Task<AssetExtraPropertyGroupDto> MapToGetListOutputDtoAsync(AssetExtraPropertyGroup entity)
    {
        var dto = await base.MapToGetListOutputDtoAsync(entity);
        var configuration = await AssetExtraPropertyConfigManager.GetConfigurationsAsync();
        // A member whose stored value has no matching configuration entry becomes a null entry, so
        // the list keeps one item per member. For example, with members [a, b] and only a
        // configured, the result is [name of a, null].
        dto.Members = entity.Members.Select(x =>
          configuration.FirstOrDefault(c => c.ColumnValue == x.ColumnName)?.ColumnName
        ).ToList();
        return dto;
    }
    [UnitOfWork]
    public async Task AddMemberAsync(AddOrRemoveAssetExtraPropertyGroupMemberDto input)
    {
        var configuration = await AssetExtraPropertyConfigManager.GetConfigurationsAsync();
        var group = await AssetExtraPropertyGroupRepository.GetAsync(input.GroupId);
        // The lookup matches the caller's field name against the configured ColumnName and takes
        // its ColumnValue, which is the form stored on the group.
        string? colName = configuration
            .FirstOrDefault(c => c.ColumnName == input.FieldName)?.ColumnValue;
        // An unknown field name leaves the group unchanged and raises no error.
        if (!string.IsNullOrEmpty(colName))
        {
            group.AddMember(colName);
            await AssetExtraPropertyGroupRepository.UpdateAsync(group);
        }
    }
    [UnitOfWork]
    public async Task RemoveMemberAsync(AddOrRemoveAssetExtraPropertyGroupMemberDto input)
    {

        var configuration = await AssetExtraPropertyConfigManager.GetConfigurationsAsync();
        string? colName = configuration
            .FirstOrDefault(c => c.ColumnName == input.FieldName)?.ColumnValue;

        // The group is loaded even when the name did not resolve, so a missing group id throws in
        // either case.
        var group = await AssetExtraPropertyGroupRepository.GetAsync(input.GroupId);
        if (!string.IsNullOrEmpty(colName))
        {
            group.RemoveMember(colName);
            await AssetExtraPropertyGroupRepository.UpdateAsync(group);
        }
    }
    public async Task AddMembersAsync(AddAssetExtraPropertyGroupMembersDto input)
    {
        var configuration = await AssetExtraPropertyConfigManager.GetConfigurationsAsync();

        var group = await AssetExtraPropertyGroupRepository.GetAsync(input.GroupId);
        // Unresolved names are skipped, and the group is saved once after the loop.
        foreach (var fieldName in input.FieldNames)
        {
            string? colName = configuration
                .FirstOrDefault(c => c.ColumnName == fieldName)?.ColumnValue;
            if (!string.IsNullOrEmpty(colName))
            {
                group.AddMember(colName);
            }
        }
        await AssetExtraPropertyGroupRepository.UpdateAsync(group);
    }
    public async Task<ListResultDto<AssetExtraPropertyGroupDto>> GetListByBusinessAsync(
        AssetBusiness business)
    {
        // Results are filtered only by business, then mapped through the same name translation as
        // the paged list.
        var items = await AssetExtraPropertyGroupRepository.GetListAsync(x => x.Business == business);
        return new ListResultDto<AssetExtraPropertyGroupDto>(
            await MapToGetListOutputDtosAsync(items));
    }
}
