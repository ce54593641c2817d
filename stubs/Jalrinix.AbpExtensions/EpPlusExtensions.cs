// Stand-in for Jalrinix.AbpExtensions: an uploaded workbook as base64, read into typed rows (row 3 = property names, data from row 4).
using System.Collections;
using System.Reflection;
using Jalrinix.AbpExtensions.EpPlus;
using OfficeOpenXml;

namespace Jalrinix.AbpExtensions.EpPlusExtensions;

public class Base64Dto
{
    public string FileName { get; set; }
    public string Base64 { get; set; }

    // Headers naming a settable simple property of T fill it; any other header becomes a {FieldName, Value} item of T.ExtraProperties.
    public List<T> ConvertFromBase64<T>() where T : new()
    {
        var data = Base64.Contains("base64,") ? Base64[(Base64.IndexOf("base64,") + 7)..] : Base64;
        using var package = new ExcelPackage(new MemoryStream(Convert.FromBase64String(data)));
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
        var names = properties.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var extras = typeof(T).GetProperty("ExtraProperties");
        var itemType = extras?.PropertyType.GetGenericArguments().FirstOrDefault();
        var rows = FileExtensionService.ReadRows<T>(package.Workbook.Worksheets[0], 3, 1,
            h => properties.FirstOrDefault(p => FileExtensionService.IsSimple(p.PropertyType) && p.Name.Equals(h, StringComparison.OrdinalIgnoreCase)),
            (item, header, text) =>
            {
                if (itemType == null || names.Contains(header)) return;
                var extra = Activator.CreateInstance(itemType)!;
                itemType.GetProperty("FieldName")!.SetValue(extra, header);
                itemType.GetProperty("Value")!.SetValue(extra, text);
                ExtrasOf(item).Add(extra);
            });
        if (itemType != null) rows.ForEach(x => ExtrasOf(x));
        return rows;

        IList ExtrasOf(T item)
        {
            if (extras!.GetValue(item) is not IList list)
            {
                extras.SetValue(item, list = (IList)Activator.CreateInstance(extras.PropertyType)!);
            }
            return list;
        }
    }
}
