/*
 * Converts extra properties between the list form used in DTOs and a dictionary keyed by field
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;

namespace Jalrinix.AssetManagement.AssetExtraProperties;

public static class ExtendPropertyDescriptorExtensions
{
    /// <summary>
    /// A null list yields an empty dictionary, and blank field names are dropped. A repeated name
    /// keeps the last value, so [("a","1"),(" ","x"),("a","2")] gives {a:"2"}.
    /// </summary>
    public static Dictionary<string, string> Convert(this List<ExtendPropertyDescriptorDto>? dtos)
    {
        var dic = new Dictionary<string, string>();
        foreach (var dto in dtos ?? new List<ExtendPropertyDescriptorDto>())
        {
            if (!string.IsNullOrWhiteSpace(dto.FieldName))
            {
                dic[dto.FieldName] = dto.Value;
            }
        }
        return dic;
    }

    public static List<ExtendPropertyDescriptorDto> MapToDtos(this Dictionary<string, string>? dic)
    {
        // A null dictionary yields an empty list instead of null.
        return dic?.Select(x => new ExtendPropertyDescriptorDto { FieldName = x.Key, Value = x.Value }).ToList()
               ?? new List<ExtendPropertyDescriptorDto>();
    }
}
