/*
 * Maps assets between entities and DTOs for the asset CRUD service. For reads, it takes a base
 * mapping of an asset with its details and adds tag DTOs, extra properties limited to enabled
 * configurations, and the photo album's file tokens. For create and update, it fills the entity
 * through the base mapping, then syncs tags by name through the tag manager and rebuilds link
 * sources and adscription keys with shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.AssetExtraProperties;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.Tags;
using Jalrinix.AssetManagement.Tags.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.AttachmentManagement.PhotoAlbums;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.AssetManagement.Assets
{
    public partial class AssetAppService : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto,
            AssetCreateDto, AssetUpdateDto>, IAssetAppService
    {
        private async Task<AssetDto> AssetMapperAsync(AssetWithDetail item)
        {
            var dto = await base.MapToGetOutputDtoAsync(item.Asset).ConfigureAwait(false);

            //标签
            dto.Tags = ObjectMapper.Map<List<Tag>, List<TagDto>>(item.Asset.Tags.Select(x => x.Tag).ToList());

            //拓展属性
            var adscriptionIds = item.Asset.AssetAdscriptions.Select(x => x.AssetAdscriptionId).ToList();

            // Only enabled configurations for the asset's own adscription ids are fetched, so
            // extra properties are shaped by the adscriptions the asset currently has.
            var extraPropConfigs = await _assetExtraPropertyConfigManager.GetEnabledAdscriptionExtendPropertyConfigurationsAsync(adscriptionIds).ConfigureAwait(false);

            // If ExtraProperty or the dictionary built from it is null, an empty list is used, so
            // ExtraProperties is never null.
            dto.ExtraProperties = item.ExtraProperty?.ToDic(extraPropConfigs)?.MapToDtos() ?? new List<ExtendPropertyDescriptorDto>();


            //照片墙
            var album = await _photoAlbumManager.FindAsync(Asset.EntityTypeName, item.Asset.Id.ToString(),
                "PhotoAlbum.Assets").ConfigureAwait(false);

            if (album != null)
            {
                // The null-forgiving operator means every album photo is expected to carry an
                // attachment.
                var photos = album.Photos.Select(x => ObjectMapper.Map<Attachment, AttachmentDto>(x.Attachment!))
                    .ToList();

                // Tokens "a" and "b" become "a,b"; with no album, FileTokens keeps whatever the
                // base mapping set.
                dto.FileTokens = photos.Select(x => x.FileToken).ToList().JoinAsString(",");
            }

            return dto;
        }

        protected override async Task MapToEntityAsync(AssetUpdateDto updateInput, Asset entity)
        {
            // A null entity is returned untouched, without any mapping.
            if (entity == null)
            {
                return;
            }

            await base.MapToEntityAsync(updateInput, entity).ConfigureAwait(false);

            // A null Tags list leaves tags unchanged, while an empty list passes every tag to
            // RemoveAll and so clears them all.
            if (updateInput.Tags != null)
            {
                //处理标签(原实体有，更新实体没有，则删除)
                entity.Tags.RemoveAll(x => !updateInput.Tags.Contains(x.Tag!.Name));

                //处理标签(原实体没有，更新实体有，则添加)
                foreach (var item in updateInput.Tags!)
                {
                    //实体中已经存在标签了
                    if (entity.Tags.FirstOrDefault(x => x.Tag?.Name == item) != null)
                    {
                        // Names already on the entity are skipped, so only missing tags are added.
                        continue;
                    }

                    var tag = await _tagManager.GetOrCreateAsync(item).ConfigureAwait(false);

                    entity.AddTag(tag.Id);
                }
            }

            //处理bb的更新，如果先删除后新增的话，因为是同一个表GUID+ENTITYKEY无法新增的问题

            entity.AssetLinkSources.Clear();
            // Link sources and adscriptions are cleared and rebuilt from the input on every update
            // instead of being diffed.
            await SetAssetLinkSource(entity, updateInput.LinkSourceName).ConfigureAwait(false);

            //处理分配科目外表数据
            entity.AssetAdscriptions.Clear();
            await SetAssetAdscriptionKeys(entity, updateInput.AssetAdscriptionKeys).ConfigureAwait(false);
        }

        protected override async Task<Asset> MapToEntityAsync(AssetCreateDto createInput)
        {
            var entity = await base.MapToEntityAsync(createInput).ConfigureAwait(false);

            //资产编码生成器
            var code = await _assetCodeGenerator.CreateAsync(entity).ConfigureAwait(false);
            // The code is generated from the base-mapped entity before tags, links and
            // adscriptions are attached.
            entity.SetCode(code);

            //处理标签
            if (!createInput.Tags.IsNullOrEmpty())
            {
                // Each name is resolved to an existing or new tag, and only its id is attached to
                // the entity.
                foreach (var item in createInput.Tags!)
                {
                    var tag = await _tagManager.GetOrCreateAsync(item).ConfigureAwait(false);

                    entity.AddTag(tag.Id);
                }
            }

            //先设置linkSource
            await SetAssetLinkSource(entity, createInput.LinkSourceName).ConfigureAwait(false);
            //再设置资产类别，这样可以都在一个文件内处理，不用到虚方法内
            await SetAssetAdscriptionKeys(entity, createInput.AssetAdscriptionKeys).ConfigureAwait(false);

            return entity;
        }
    }
}
