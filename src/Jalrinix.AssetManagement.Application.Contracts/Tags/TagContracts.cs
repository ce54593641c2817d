/*
 * Contracts for the tag service. Standard CRUD is keyed by Guid, and listing is paged, sorted and
 * filtered. TagUpdateDto inherits TagCreateDto, so both carry only Name.
 */
using System;
using Jalrinix.AssetManagement.Tags.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.Tags
{
    public interface ITagAppService : ICrudAppService<TagDto, Guid, GetTagRequestDto, TagCreateDto, TagUpdateDto>
    {
    }
}

namespace Jalrinix.AssetManagement.Tags.Dtos
{
    public class TagDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        /// <summary>
        /// Output-only count on the read DTO; no input DTO carries it.
        /// </summary>
        public int UsageCount { get; set; }
    }

    public class TagCreateDto
    {
        public string Name { get; set; }
    }

    public class TagUpdateDto : TagCreateDto
    {
    }

    public class GetTagRequestDto : PagedAndSortedResultRequestDto
    {
        public string? Filter { get; set; }
    }
}
