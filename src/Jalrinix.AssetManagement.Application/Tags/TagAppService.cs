/*
 * CRUD service for tags that stops deletion of tags still in use. List queries can be narrowed by
 * a name substring.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.Localization;
using Jalrinix.AssetManagement.Tags.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.AssetManagement.Tags;

[RemoteService(IsEnabled = false)]
[Authorize]
public class TagAppService : CrudAppService<Tag, TagDto, Guid, GetTagRequestDto, TagCreateDto, TagUpdateDto>, ITagAppService
{
    private readonly ITagRepository _tagRepository;

    public TagAppService(ITagRepository repository)
        : base(repository)
    {
        _tagRepository = repository;
        // These are set here because the class derives from CrudAppService, not
        // AssetManagementAppService.
        LocalizationResource = typeof(AssetManagementResource);
        ObjectMapperContext = typeof(AssetManagementApplicationModule);
    }

    protected override async Task DeleteByIdAsync(Guid id)
    {
        // GetAsync throws if no tag has this id, so a missing id fails before the usage check.
        var tag = await _tagRepository.GetAsync(id).ConfigureAwait(false);
        // Any tag used at least once is refused. The error is localized with the tag name and
        // logged at warning level, not as an error.
        if (tag.UsageCount > 0)
        {
            throw new UserFriendlyException(L["DeleteHasBeenUsedTagErrorMessage", tag.Name], null, null, null,
                LogLevel.Warning);
        }

        await base.DeleteByIdAsync(id).ConfigureAwait(false);
    }

    protected override async Task<IQueryable<Tag>> CreateFilteredQueryAsync(GetTagRequestDto input)
    {
        // When Filter is null, empty or whitespace, no condition is added and all tags are
        // returned. Otherwise only tags whose Name contains the text are kept.
        return (await _tagRepository.GetQueryableAsync()
                .ConfigureAwait(false)
            )
            .WhereIf(!input.Filter.IsNullOrWhiteSpace(),
                x => x.Name.Contains(input.Filter)
            );
    }
}
