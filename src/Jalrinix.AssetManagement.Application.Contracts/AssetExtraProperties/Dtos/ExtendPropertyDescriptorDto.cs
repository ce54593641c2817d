/*
 * Pairs one extra-property field name with its string value.
 */
namespace Jalrinix.AssetManagement.AssetExtraProperties.Dtos;

public class ExtendPropertyDescriptorDto
{
    public string FieldName { get; set; }
    public string Value { get; set; }
}
