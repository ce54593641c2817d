/*
 * Registers the AutoMapper maps that turn asset-management entities into DTOs and event objects,
 * and turn create and update DTOs into entities. The constructor calls one private helper per
 * area, and each helper only adds map definitions to this profile; no other state passes between
 * them. Entity-to-DTO maps mostly copy members by name, with a few members flattened or projected
 * from navigation collections. DTO-to-entity maps ignore identity, tenant, concurrency, audit and
 * relation members, so those values are never taken from client input. Several maps change which
 * side AutoMapper checks for unmapped members, using MemberList.Source or MemberList.None.
 */
using System.Linq;
using AutoMapper;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.AssetLinks.Dtos;
using Jalrinix.AssetManagement.Tags.Dtos;
using Jalrinix.AssetManagement.AssetScraps.Dtos;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.AssetManagement.AssetExtraPropertyGroups.Dtos;
using Jalrinix.AssetManagement.AssetExtraProperties;
using Jalrinix.AssetManagement.AssetExtraPropertyGroups;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Tags;
using Jalrinix.AssetManagement.AssetScraps;
using Jalrinix.AssetManagement.BorrowAndReturns;
using Jalrinix.AssetManagement.BorrowAndReturns.Dtos;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.QRCodes.Dtos;
using Jalrinix.AssetManagement.QRCodes;
using Volo.Abp.AutoMapper;
using Jalrinix.AssetManagement.AssetSparepartUsageRecords;
using Jalrinix.AssetManagement.AssetSparepartUsageRecords.Dtos;

namespace Jalrinix.AssetManagement;

/// <summary>
/// Every map is defined in the constructor, so each one exists as soon as the profile is loaded
/// into the mapper configuration.
/// </summary>
public class AssetManagementApplicationAutoMapperProfile : Profile
{
    /// <summary>
    /// Some maps depend on others at mapping time, such as Asset to AssetDto needing
    /// AssetAdscription to AssetAdscriptionDto for its nested list, so removing a helper call can
    /// break maps in other helpers.
    /// </summary>
    public AssetManagementApplicationAutoMapperProfile()
    {
        CreateMapForAssetLinkData();
        CreateMapForAssetAdscription();
        CreateMapForAssetAdscriptionCreateUpdateDto();
        CreateMapForAssetAdscriptionUpdateDto();
        CreateMapForAsset();
        CreateMapForAssetCreateUpdateDto();
        CreateMapForCategory();
        CreateMapForAssetCategoryCreateUpdateDto();
        CreateMapForAssetLink();
        CreateMapForAssetLinkSource();
        CreateMapForAssetLinkSourceCreateUpdateDto();
        CreateMapForAssetExtraProperty();
        CreateMapForAssetExtraPropertyGroup();
        CreateMapForAssetExtraPropertyGroupCreateUpdateDto();
        CreateMapForTag();
        CreateMapForTagCreateUpdateDto();
        CreateMapForAssetScrap();
        CreateMapForAssetScrapCreateUpdateDto();
        CreateMapForAssetExtraPropertyChange();
        CreateMapForLinkAsset();
        CreateMapForAdscriptionExtraProperty();
        CreateMapForBorrowRecord();
        CreateMapForBorrowRecordCreateUpdateDto();
        CreateMapForReturnRecord();
        CreateMapForReturnRecordCreateUpdateDto();
        CreateMapForAssetBorrowReturnRecord();
        CreateMapForAssetBorrowReturnRecordCreateUpdateDto();
        CreateMapForAssetEto();
        CreateMapForQRCode();
        CreateMapForQRCodeCreateUpdateDto();
        CreateMapForAssetSparepartUsageRecord();
        CreateMapForAssetSparepartUsageRecordCreateUpdateDto();
    }

    private void CreateMapForAssetLinkData()
    {
        // Flattens an asset for link data: category code and name come from the Category
        // navigation, and adscription keys are joined with commas, so keys "A" and "B" give "A,B"
        // and no adscriptions give an empty string. Tags become a list of tag names.
        CreateMap<Asset, AssetLinkData>()
            .ForMember(x => x.CategoryCode, o => o.MapFrom(s => s.Category.CategoryCode))
            .ForMember(x => x.CategoryName, o => o.MapFrom(s => s.Category.DisplayName))
            .ForMember(x => x.Adscription, o => o.MapFrom(s => s.AssetAdscriptions.Select(a => a.AssetAdscription.Key).JoinAsString(",")))
            .ForMember(x => x.Tags, o => o.MapFrom(s => s.Tags.Select(t => t.Tag.Name).ToList()));
    }

    private void CreateMapForAssetAdscription()
    {
        // ExtendPropertys is left at its default by this map, so any caller that needs it must
        // fill it after mapping.
        CreateMap<AssetAdscription, AssetAdscriptionDto>().Ignore(x => x.ExtendPropertys);
    }

    private void CreateMapForAssetAdscriptionCreateUpdateDto()
    {
        // Create input supplies only plain data; the key, tenant, concurrency stamp, extra
        // properties, the AssetExtraProperties collection and audit fields are all excluded from
        // the mapped values.
        CreateMap<AssetAdscriptionCreateDto, AssetAdscription>()
            .Ignore(x => x.Id)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.AssetExtraProperties)
            .IgnoreFullAuditedObjectProperties();
    }

    private void CreateMapForAssetAdscriptionUpdateDto()
    {
        // Mirrors the create map, so an update can only change the same set of plain members and
        // never the key, tenant or property collection.
        CreateMap<AssetAdscriptionUpdateDto, AssetAdscription>()
            .Ignore(x => x.Id)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.AssetExtraProperties)
            .IgnoreFullAuditedObjectProperties();
    }

    private void CreateMapForAsset()
    {
        // LinkedPositions keeps only the PositionId of each linked position. AssetAdscriptions
        // maps each joined AssetAdscription through the map registered above, while
        // AssetAdscriptionKeys gives the same keys as one comma-separated string. Tags, file
        // tokens, category, albums and attachments stay unset here.
        CreateMap<Asset, AssetDto>()
            .ForMember(x => x.LinkedPositions, o => o.MapFrom(s => s.AssetLinkedPositions.Select(x => x.PositionId).ToList()))
            .Ignore(x => x.Tags)
            .ForMember(x => x.AssetAdscriptionKeys, o => o.MapFrom(s => s.AssetAdscriptions.Select(a => a.AssetAdscription.Key).JoinAsString(",")))
            .ForMember(x => x.AssetAdscriptions, o => o.MapFrom(s => s.AssetAdscriptions.Select(t => t.AssetAdscription).ToList()))
            .Ignore(x => x.FileTokens)
            .Ignore(x => x.ExtraProperties)
            .Ignore(x => x.AssetCategory)
            .Ignore(x => x.PhotoAlbums)
            .Ignore(x => x.Attachments);
    }

    private void CreateMapForAssetCreateUpdateDto()
    {
        // Members with inaccessible setters and all relation, tenant and state members are
        // skipped, so the asset's relations must be built separately. Code is not ignored, so a
        // new asset takes its code from the create DTO.
        CreateMap<AssetCreateDto, Asset>()
            .IgnoreAllPropertiesWithAnInaccessibleSetter().IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.Category)
            .Ignore(x => x.AssetAdscriptions)
            .Ignore(x => x.Tags)
            .Ignore(x => x.AssetLinks)
            .Ignore(x => x.AssetLinkedPositions)
            .Ignore(x => x.AssetScrapId)
            .Ignore(x => x.ProductId)
            .Ignore(x => x.Id)
            .Ignore(x => x.IsInStore)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties)
            .ForSourceMember(x => x.UsageOrganizationUnit, x => x.DoNotValidate())
            .ForSourceMember(x => x.ManageOrganizationUnit, x => x.DoNotValidate())
            .ForSourceMember(x => x.BelongToOrganizationUnit, x => x.DoNotValidate())
            .ForSourceMember(x => x.LinkSourceName, x => x.DoNotValidate())
            .ForSourceMember(x => x.CategoryCode, x => x.DoNotValidate());

        // Maps every member by name, so create input can be turned into update input and then
        // applied through the update map below.
        CreateMap<AssetCreateDto, AssetUpdateDto>();

        // Unlike the create map, this one ignores Code, so an update leaves an existing asset's
        // code unchanged. All other ignored members match the create map.
        CreateMap<AssetUpdateDto, Asset>()
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.Code)
            .Ignore(x => x.Category)
            .Ignore(x => x.AssetAdscriptions)
            .Ignore(x => x.Tags)
            .Ignore(x => x.AssetLinks)
            .Ignore(x => x.AssetLinkedPositions)
            .Ignore(x => x.AssetScrapId)
            .Ignore(x => x.ProductId)
            .Ignore(x => x.Id)
            .Ignore(x => x.IsInStore)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties);
    }

    private void CreateMapForCategory()
    {
        CreateMap<AssetCategory, AssetCategoryDto>();
    }

    private void CreateMapForAssetCategoryCreateUpdateDto()
    {
        // Level, ChildrenCount, Code, Parent and Children describe the category's place in its
        // tree and are not taken from the DTO; Adscription is also left unset.
        CreateMap<AssetCategoryCreateDto, AssetCategory>()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.Level)
            .Ignore(x => x.ChildrenCount)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.Code)
            .Ignore(x => x.Id)
            .Ignore(x => x.Parent)
            .Ignore(x => x.Children)
            .Ignore(x => x.Adscription)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties);

        // Uses the same exclusions as the create map, so an update cannot move a category in the
        // tree or change its code.
        CreateMap<AssetCategoryUpdateDto, AssetCategory>()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.Level)
            .Ignore(x => x.ChildrenCount)
            .Ignore(x => x.ConcurrencyStamp)
            .Ignore(x => x.Code)
            .Ignore(x => x.Id)
            .Ignore(x => x.Parent)
            .Ignore(x => x.Children)
            .Ignore(x => x.Adscription)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ExtraProperties);
    }

    private void CreateMapForAssetLink()
    {
        CreateMap<AssetLink, AssetLinkDto>();
    }

    private void CreateMapForAssetLinkSource()
    {
        CreateMap<AssetLinkSource, AssetLinkSourceDto>();
    }

    private void CreateMapForAssetLinkSourceCreateUpdateDto()
    {
        // The concurrency stamp and members without a public setter are excluded, so only plainly
        // settable data comes from the DTO.
        CreateMap<AssetLinkSourceCreateDto, AssetLinkSource>()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ConcurrencyStamp)
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            ;

        CreateMap<AssetLinkSourceUpdateDto, AssetLinkSource>()
   .IgnoreFullAuditedObjectProperties()
   .Ignore(x => x.ConcurrencyStamp)
   .IgnoreAllPropertiesWithAnInaccessibleSetter()
            ;
    }

    private void CreateMapForAssetExtraProperty()
    {

        // Converts a property definition from the extend-property module into the asset-specific
        // DTO; the enable flag and adscription fields have no source there and stay at their
        // defaults.
        CreateMap<Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos.ExtendPropertyDto, AssetExtendPropertyDto>()
            .Ignore(x => x.IsEnable)
            .Ignore(x => x.Adscriptions)
            .Ignore(x => x.AdscriptionId)
            .Ignore(x => x.AdscriptionName)
            ;
    }

    private void CreateMapForAssetExtraPropertyGroup()
    {
        // Members is left empty by this map.
        CreateMap<AssetExtraPropertyGroup, AssetExtraPropertyGroupDto>()
            .Ignore(x => x.Members)
            ;
    }

    private void CreateMapForAssetExtraPropertyGroupCreateUpdateDto()
    {
        // MemberList.Source makes configuration validation check that every DTO member reaches the
        // entity, instead of every entity member having a source.
        CreateMap<AssetExtraPropertyGroupCreateDto, AssetExtraPropertyGroup>(MemberList.Source)
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ConcurrencyStamp)
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            ;
        CreateMap<AssetExtraPropertyGroupUpdateDto, AssetExtraPropertyGroup>(MemberList.Source)
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.ConcurrencyStamp)
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            ;
    }

    private void CreateMapForTag()
    {
        CreateMap<Tag, TagDto>();
    }

    private void CreateMapForTagCreateUpdateDto()
    {
        // UsageCount is never set from input, so only code outside these maps can change it.
        CreateMap<TagCreateDto, Tag>()
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.UsageCount)
            .Ignore(x => x.ConcurrencyStamp)
            ;

        CreateMap<TagUpdateDto, Tag>()
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.UsageCount)
            .Ignore(x => x.ConcurrencyStamp)
            ;
    }

    private void CreateMapForAssetScrap()
    {
        CreateMap<AssetScrap, AssetScrapDto>();
    }

    private void CreateMapForAssetScrapCreateUpdateDto()
    {
        // Status, the workflow instance id and the Assets collection are excluded, so this input
        // cannot set a scrap's status or workflow link.
        CreateMap<CreateUpdateAssetScrapDto, AssetScrap>()
            .Ignore(x => x.Status)
            .Ignore(x => x.WorkFlowInstanceId)
            .Ignore(x => x.Assets)
            .Ignore(x => x.TenantId)
            .Ignore(x => x.ConcurrencyStamp)
            .IgnoreFullAuditedObjectProperties()
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            ;
    }

    private void CreateMapForAssetExtraPropertyChange()
    {
        CreateMap<AssetExtraPropertyChange, AssetExtraPropertyChangeDto>();

        // Checks source members only, so each field of the input DTO must match an entity member.
        CreateMap<CreateUpdateAssetExtraPropertyChangeDto, AssetExtraPropertyChange>(MemberList.Source);

    }

    private void CreateMapForLinkAsset()
    {

        CreateMap<LinkAssetDto, LinkAsset>(MemberList.Source);

    }

    private void CreateMapForAdscriptionExtraProperty()
    {
        // MemberList.None turns off unmapped-member validation in both directions; members are
        // still copied by name where they match.
        CreateMap<AdscriptionExtraPropertyDto, AdscriptionExtraProperty>(MemberList.None);
    }

    private void CreateMapForBorrowRecord()
    {
        // Two shapes of the same record: a full DTO and a simple DTO, both mapped by name.
        CreateMap<BorrowRecord, BorrowRecordDto>();
        CreateMap<BorrowRecord, BorrowRecordSimpleDto>();


    }

    private void CreateMapForBorrowRecordCreateUpdateDto()
    {

        // Validates destination members, so every entity member must be mapped or ignored here;
        // the link collection, tenant and concurrency stamp are ignored.
        CreateMap<CreateUpdateBorrowRecordDto, BorrowRecord>(MemberList.Destination)
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.AssetBorrowReturnRecords)
            .Ignore(x => x.TenantId)
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            .Ignore(x => x.ConcurrencyStamp)
            ;
    }

    private void CreateMapForReturnRecord()
    {
        CreateMap<ReturnRecord, ReturnRecordDto>();
        CreateMap<ReturnRecord, ReturnRecordSimpleDto>();
    }

    private void CreateMapForReturnRecordCreateUpdateDto()
    {
        // Follows the same rules as the borrow record map, leaving the shared
        // AssetBorrowReturnRecords collection untouched.
        CreateMap<CreateUpdateReturnRecordDto, ReturnRecord>(MemberList.Destination)
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.AssetBorrowReturnRecords)
            .Ignore(x => x.TenantId)
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            .Ignore(x => x.ConcurrencyStamp)
            ;
    }

    private void CreateMapForAssetBorrowReturnRecord()
    {
        // The nested BorrowRecord and ReturnRecord are not filled by this map and stay at their
        // defaults after mapping.
        CreateMap<AssetBorrowReturnRecord, AssetBorrowReturnRecordDto>()
            .Ignore(x => x.BorrowRecord)
            .Ignore(x => x.ReturnRecord)
            ;

        CreateMap<AssetBorrowReturnRecord, AssetBorrowReturnRecordSimpleDto>();
    }

    private void CreateMapForAssetBorrowReturnRecordCreateUpdateDto()
    {
        // The Asset navigation is ignored, so the link to the asset comes only from members that
        // match by name.
        CreateMap<CreateUpdateAssetBorrowReturnRecordDto, AssetBorrowReturnRecord>(MemberList.Destination)
            .IgnoreFullAuditedObjectProperties()
            .Ignore(x => x.Asset)
            .Ignore(x => x.TenantId)
            .IgnoreAllPropertiesWithAnInaccessibleSetter()
            .Ignore(x => x.ConcurrencyStamp)
            ;
    }

    private void CreateMapForAssetEto()
    {
        // Builds the asset event object; adscription keys, the key string, entity type and
        // Properties are left for other code to set.
        CreateMap<Asset, AssetEto>()
            .Ignore(x => x.AssetAdscriptionKeys)
            .Ignore(x => x.KeysAsString)
            .Ignore(x => x.EntityType)
            .Ignore(x => x.Properties);
    }

    private void CreateMapForQRCode()
    {
        CreateMap<QRCodeTemplate, QRCodeTemplateDto>();
    }

    private void CreateMapForQRCodeCreateUpdateDto()
    {
        // Validation checks that every template DTO member has a matching entity member.
        CreateMap<CreateUpdateQRCodeTemplateDto, QRCodeTemplate>(MemberList.Source);
    }

    private void CreateMapForAssetSparepartUsageRecord()
    {
        CreateMap<AssetSparepartUsageRecord, AssetSparepartUsageRecordDto>();
    }

    private void CreateMapForAssetSparepartUsageRecordCreateUpdateDto()
    {
        // Uses source-side validation in the same way as the QR code template map.
        CreateMap<CreateUpdateAssetSparepartUsageRecordDto, AssetSparepartUsageRecord>(MemberList.Source);
    }
}
