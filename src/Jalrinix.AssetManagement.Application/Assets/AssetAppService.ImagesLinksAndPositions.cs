/*
 * Adds operations to the asset application service for an asset's photo album, linked positions,
 * asset-to-asset links, coordinates, product id and lookup. Photo sync replaces the whole album:
 * it removes the existing files and attachment records, then adds new attachments built from the
 * input. Position and product updates load the asset, change it and save it back. Link operations
 * resolve a LinkAsset repository lazily on each call. Lookup falls back from the asset id to an
 * asset-link record keyed by the id string.
 */
using Jalrinix.AssetManagement.AssetExtraProperties;
using Jalrinix.AssetManagement.Assets.Dtos;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;


namespace Jalrinix.AssetManagement.Assets;


public partial class AssetAppService : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>, IAssetAppService
{

    /// <summary>
    /// 同步资产的图片
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task SyncImagesAsync(AddAssetImagesDto input)
    {
        // The album is addressed by the asset entity type name, the asset id string and
        // "PhotoAlbum.Assets". The same three values are used for removal and addition, so both
        // reach the same album.
        var photoAlbum = await _photoAlbumManager.FindAsync(Asset.EntityTypeName, input.AssetId.ToString()
            , "PhotoAlbum.Assets").ConfigureAwait(false);
        if (photoAlbum != null)
        {
            // Both lists are built with ToList before any removal, so the loops below run over
            // fixed copies rather than the album's Photos collection.
            List<Guid> attachmentIds= photoAlbum.Photos.Select(x => x.AttachmentId).ToList() ;
            var fiels = photoAlbum.Photos.Select(x => x.Attachment.FileToken).ToList();
            foreach (var item in fiels)
            {
                await _photoAlbumManager.RemoveFileAsync(Asset.EntityTypeName, input.AssetId.ToString(), "PhotoAlbum.Assets", item)
                    .ConfigureAwait(false);

            }
            foreach (var item in attachmentIds)
            {
                // Attachment records are deleted only after every file has been removed from the
                // album.
                await _attachmentManager.DeleteAsync(item).ConfigureAwait(false);
            }
           
        }
        // Reached whether or not an album was found. With none, the input attachments are simply
        // added.
        var photos = new List<Jalrinix.AttachmentManagement.Attachments.Attachment>();



        foreach (var item in input.Attachments)//如图片
        {
            // Each attachment gets a new id from GuidGenerator and the current tenant id. SortNum
            // is taken from the input as given.
            photos.Add(new Jalrinix.AttachmentManagement.Attachments.Attachment(GuidGenerator.Create(), item.FileToken, item.FileName, item.FileType, item.FileSize, item.SortNum, CurrentTenant.Id));
        }
        // An empty input.Attachments still reaches this call with an empty list, so a sync with no
        // attachments leaves any earlier photos removed.
        await _photoAlbumManager.AddPhotosAsync(Asset.EntityTypeName, input.AssetId.ToString()
            , photos, "PhotoAlbum.Assets").ConfigureAwait(false);
    }

    public async Task AddLinkedPositionsAsync(AssetLinkedPositionsDto input)
    {
        // GetAsync throws when no asset has this id, so nothing is changed for an unknown asset.
        var model = await _assetRepository.GetAsync(input.AssetId, cancellationToken: default)
            .ConfigureAwait(false);
        foreach (var item in input.AssetLinkedPositionIds)
        {
            model.AddLinkedPosition(item);
        }
        // All additions are saved together in one update after the loop.
        await _assetRepository.UpdateAsync(model).ConfigureAwait(false);
    }
    public async Task RemoveLinkedPositionsAsync(AssetLinkedPositionsDto input)
    {
        var model = await _assetRepository.GetAsync(input.AssetId, cancellationToken: default)
            .ConfigureAwait(false);
        foreach (var item in input.AssetLinkedPositionIds)
        {
            model.RemoveLinkedPosition(item);
        }
        // The same single save follows the removal loop.
        await _assetRepository.UpdateAsync(model).ConfigureAwait(false);
    }

 
    /// <summary>
    /// 对指定资产的经纬度进行更新
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [UnitOfWork]
    public async Task<AssetDto> UpdateCoordinateAsync(CoordinateDto input)
    {
        // A non-empty AssetCode takes precedence, and AssetId is then ignored even if it is set.
        Asset? model = null;
        if (!string.IsNullOrEmpty(input.AssetCode))
        {
            model = await _assetRepository.FindByCodeAsync(input.AssetCode).ConfigureAwait(false);
        }
        else if (input.AssetId.HasValue)
        {
            model = await _assetRepository.GetAsync(input.AssetId.Value, true).ConfigureAwait(false);
        }
        // With no code and no id, or no match, model stays null and no properties are written.
        if(model != null)
        {
            // The coordinates are written as extra properties named Latitude and Longitude through
            // the extra-property manager.
            var list = new List<Jalrinix.AssetManagement.AssetExtraProperties.Dtos.ExtendPropertyDescriptorDto>()
            {
                new Jalrinix.AssetManagement.AssetExtraProperties.Dtos.ExtendPropertyDescriptorDto(){ FieldName="Latitude",Value=input.Latitude},
                new Jalrinix.AssetManagement.AssetExtraProperties.Dtos.ExtendPropertyDescriptorDto(){ FieldName="Longitude",Value=input.Longitude},
            };
            await this._assetExtraPropertyManager.UpdateAsync(model.Id, list.Convert())
                .ConfigureAwait(false);
        }

        // If no asset was found, the mapper receives null here.
        return ObjectMapper.Map<Asset, AssetDto>(model);
    }
    public async Task AddLinkAssetAsync(List<LinkAssetDto> linkAssets)
    {
        var linkAssetRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<LinkAsset>>();
        var addLinkAsset = new List<LinkAsset>();
        foreach (var item in linkAssets)
        {
            // Each pair is checked with its own query. Pairs already stored are skipped, so
            // repeating a call inserts nothing new.
            var entity = await linkAssetRepository.FirstOrDefaultAsync(p => p.MainAssetId == item.MainAssetId && p.ToAssetId == item.ToAssetId).ConfigureAwait(false);
            if (entity == null)
            {
                addLinkAsset.Add(new LinkAsset(item.MainAssetId, item.ToAssetId));
            }
        }
        // The insert is skipped when the input is empty or every pair already exists.
        if (addLinkAsset.Count > 0)
        {
            await linkAssetRepository.InsertManyAsync(addLinkAsset, autoSave: true).ConfigureAwait(false);
        }
    }
    public async Task RemoveLinkAssetAsync(List<LinkAssetDto> linkAssets)
    {
        var linkAssetRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<LinkAsset>>();
        // The input DTOs are mapped to LinkAsset entities and deleted in one call that saves
        // immediately.
        await linkAssetRepository.DeleteManyAsync(ObjectMapper.Map<List<LinkAssetDto>, List<LinkAsset>>(linkAssets), autoSave: true).ConfigureAwait(false);
    }
    public async Task<ListResultDto<AssetDto>> GetLinkAssetAsync(Guid assetId)
    {
        var linkAssetRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<LinkAsset>>();
        // Only links where this asset is the main side are followed. The result holds their
        // ToAssetId targets.
        var links = await linkAssetRepository.GetListAsync(p => p.MainAssetId == assetId).ConfigureAwait(false);
        return await GetAssetsByIdsAsync(new GetAssetsByIdsRequestDto() { Ids = links.Select(p => p.ToAssetId).ToList() }).ConfigureAwait(false);
    }

    public async Task UpdateProductIdAsync(UpdateProductIdDto input)
    {
        foreach (var assetId in input.AssetIds)
        {
            // Assets are handled one at a time. An unknown id, or an asset already in store,
            // throws and stops the loop at that asset.
            var asset = await this._assetRepository.GetAsync(assetId)
                .ConfigureAwait(false);

            //检查资产是否已入库
            if(asset.IsInStore == true)
            {
                throw new UserFriendlyException($"资产{asset.Name}-Id[{asset.Id}]已入库，无法指定！");
            }

            //更新实物ID
            asset.ProductId = input.ProductId;

            //资产出库
            asset.OutStore();

            // Each asset is saved with its new ProductId after OutStore has been called on it.
            await this._assetRepository.UpdateAsync(asset).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 根据Id查询资产明细
    /// </summary>
    /// <param name="id">资产id 也可以是[关联外部资产项ID]</param>
    /// <returns>资产数据</returns>
    public async Task<AssetDto> LookupAsync(Guid id)
    {

        var model = await this._assetRepository.FindByIdWithDetailsAsync(id)
              .ConfigureAwait(false);

        if (model == null)
        {
            // If no asset has this id, the id is treated as an external key. The asset link whose
            // DataKey equals id.ToString(), in the default hyphenated form, names the asset.
            var assetLink = await _assetLinkRepository.FindAsync(x => x.DataKey == id.ToString()).ConfigureAwait(false);
            if (assetLink != null)
            {
                model = await this._assetRepository.FindByIdWithDetailsAsync(assetLink.AssetId).ConfigureAwait(false);
            }
        }

        if(model == null)
        {
            // Thrown at Warning log level when neither the direct lookup nor the link lookup finds
            // an asset.
            throw new UserFriendlyException(message: $"没有找到对应ID{id}的数据资产", logLevel: LogLevel.Warning);
        }

        return await this.MapEntityWithDetailToDtoAsync(model).ConfigureAwait(false);

    }


}
