/*
 * Contracts for linking assets to link sources. IAssetLinkAppService performs a link, and
 * IAssetLinkSourceAppService is standard CRUD over sources, each with a name, an enabled flag and
 * an optional description.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.AssetLinks.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.AssetLinks
{
    public interface IAssetLinkAppService : IApplicationService
    {
        /// <summary>
        /// Takes one source and any number of asset ids in a single call.
        /// </summary>
        Task LinkAsync(CreateAssetLinkDto input);
    }

    public interface IAssetLinkSourceAppService : ICrudAppService<AssetLinkSourceDto, Guid, GetAssetLinkSourceRequestDto, AssetLinkSourceCreateDto, AssetLinkSourceUpdateDto>
    {
    }
}

namespace Jalrinix.AssetManagement.AssetLinks.Dtos
{
    public class AssetLinkSourceDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public string? Description { get; set; }
    }

    public class AssetLinkSourceCreateDto
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// An update carries the same fields as a create, including IsEnabled.
    /// </summary>
    public class AssetLinkSourceUpdateDto : AssetLinkSourceCreateDto
    {
    }

    public class GetAssetLinkSourceRequestDto : PagedAndSortedResultRequestDto
    {
    }

    public class CreateAssetLinkDto
    {
        public Guid AssetLinkSourceId { get; set; }
        public List<Guid> AssetIds { get; set; } = new();
        /// <summary>
        /// Values are typed as object, so any serializable value may be passed for each key.
        /// </summary>
        public Dictionary<string, object> ExtraProperties { get; set; } = new();
    }
}
