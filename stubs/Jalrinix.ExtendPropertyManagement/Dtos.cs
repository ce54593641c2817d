// Stand-in for Jalrinix.ExtendPropertyManagement: DTOs of extend properties and their templates.
using Volo.Abp.Application.Dtos;

namespace Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;

public class ExtendPropertyDto : ExtensibleEntityDto<Guid>
{
    public string EntityTypeName { get; set; }
    public string? EntityId { get; set; }
    public string FieldName { get; set; }
    public string Code { get; set; }
    public string DisplayName { get; set; }
    public string? Description { get; set; }
    public string DataType { get; set; }
    public string? DataTypeId { get; set; }
    public string? ListId { get; set; }
    public string? Value { get; set; }
    public int Sort { get; set; }
    public bool Editabled { get; set; }
    public bool Required { get; set; }
    public int? MaxLimit { get; set; }
    public int? MinLimit { get; set; }
}

public class CreateUpdateExtendPropertyDto
{
    public string EntityTypeName { get; set; }
    public string? EntityId { get; set; }
    public string FieldName { get; set; }
    public string DisplayName { get; set; }
    public string? Description { get; set; }
    public string DataType { get; set; }
    public string? DataTypeId { get; set; }
    public string? ListId { get; set; }
    public string? Value { get; set; }
    public int Sort { get; set; }
    public bool Editabled { get; set; }
    public bool Required { get; set; }
    public int? MaxLimit { get; set; }
    public int? MinLimit { get; set; }
}

public class GetExtendPropertyRequestDto : PagedAndSortedResultRequestDto
{
    public string? EntityTypeName { get; set; }
    public string? EntityId { get; set; }
}

public class ExtendPropertyTemplateDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public string EntityTypeName { get; set; }
    public List<Guid> Properties { get; set; } = new();
}

public class CreateExtendPropertyTemplateDto
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public string EntityTypeName { get; set; }
    public List<Guid> Properties { get; set; } = new();
}

public class UpdateExtendPropertyTemplateDto : CreateExtendPropertyTemplateDto { }

public class GetExtendPropertyTemplateInput : PagedAndSortedResultRequestDto
{
    public string? EntityTypeName { get; set; }
    public string? Filter { get; set; }
}
