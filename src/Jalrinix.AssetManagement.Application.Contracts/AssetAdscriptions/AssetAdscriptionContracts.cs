/*
 * Declares the asset adscription service and its DTOs. Besides standard CRUD, adscriptions can be
 * looked up by name, one at a time or in a batch. Extra-property fields can be attached to or
 * detached from them in two ways: as explicit adscription, config and field triples, or as field
 * names under one adscription.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.AssetAdscriptions
{
    /// <summary>
    /// This is the ABP CRUD contract: create takes AssetAdscriptionCreateDto, update takes
    /// AssetAdscriptionUpdateDto, and paged lists take GetAssetAdscriptionRequestDto.
    /// </summary>
    public interface IAssetAdscriptionAppService : ICrudAppService<AssetAdscriptionDto, Guid, GetAssetAdscriptionRequestDto, AssetAdscriptionCreateDto, AssetAdscriptionUpdateDto>
    {
        Task<AssetAdscriptionDto> GetByNameAsync(string name);
        /// <summary>
        /// Batch form of GetByNameAsync that returns a ListResultDto wrapper instead of a single
        /// DTO.
        /// </summary>
        Task<ListResultDto<AssetAdscriptionDto>> GetByNamesAsync(List<string> names);
        /// <summary>
        /// Each item names its own adscription, so a single call may touch several adscriptions.
        /// </summary>
        Task AddAdscriptionExtraPropertyAsync(List<AdscriptionExtraPropertyDto> adscriptionExtraPropertys);
        Task RemoveAdscriptionExtraPropertyAsync(List<AdscriptionExtraPropertyDto> adscriptionExtraPropertys);
        /// <summary>
        /// Field names are matched within the single adscription given in the input.
        /// </summary>
        Task AddAdscriptionExtraPropertiesAsync(AddOrRemoveExtendPropertiesInput input);
        Task RemoveAdscriptionExtraPropertiesAsync(AddOrRemoveExtendPropertiesInput input);
    }
}

namespace Jalrinix.AssetManagement.AssetAdscriptions.Dtos
{
    public class AssetAdscriptionDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a DTO built without properties serializes
        /// an empty list.
        /// </summary>
        public List<ExtendPropertyDto> ExtendPropertys { get; set; } = new();
    }

    public class AssetAdscriptionCreateDto
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Inherits every field from the create DTO, so an update carries the same Name, Key and
    /// Description.
    /// </summary>
    public class AssetAdscriptionUpdateDto : AssetAdscriptionCreateDto
    {
    }

    public class GetAssetAdscriptionRequestDto : PagedAndSortedResultRequestDto
    {
        public string? Filter { get; set; }
    }

    public class AdscriptionExtraPropertyDto
    {
        public Guid AssetAdscriptionId { get; set; }
        public Guid AssetExtraPropertyConfigId { get; set; }
        /// <summary>
        /// Carried alongside the config id, so callers supply both identifiers.
        /// </summary>
        public string FieldName { get; set; }
    }

    public class AddOrRemoveExtendPropertiesInput
    {
        public Guid AssetAdscriptionId { get; set; }
        public List<string> FieldNames { get; set; } = new();
    }
}
