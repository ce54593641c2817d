// Stand-in for Jalrinix.AbpExtensions: EPPlus (4.5.3.3) helpers — a file descriptor and reading typed rows from a worksheet.
using System.Globalization;
using System.Reflection;
using OfficeOpenXml;
using Volo.Abp;

namespace Jalrinix.AbpExtensions.EpPlus;

public class FileDto
{
    public string FilePath { get; set; }
    public string FileName { get; set; }
    public string FileType { get; set; }
}

public class FileExtensionService
{
    // Header row `headerRow` (1-based) from column `firstCol`; every later row becomes one T; propertyToHeader maps T property → header text.
    public Task<List<T>> LoadFromExcel<T>(string path, Dictionary<string, string> propertyToHeader, int headerRow, int firstCol, int sheetIndex)
        where T : new()
    {
        if (!Path.IsPathRooted(path) && !File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, path);
        using var package = new ExcelPackage(new FileInfo(path));
        var sheet = package.Workbook.Worksheets[sheetIndex];
        var headers = propertyToHeader.ToDictionary(x => x.Value.Trim(), x => typeof(T).GetProperty(x.Key)!);
        return Task.FromResult(ReadRows<T>(sheet, headerRow, firstCol, h => headers.GetValueOrDefault(h), null));
    }

    internal static List<T> ReadRows<T>(ExcelWorksheet sheet, int headerRow, int firstCol, Func<string, PropertyInfo?> propertyOf, Action<T, string, string>? other)
        where T : new()
    {
        var result = new List<T>();
        if (sheet.Dimension == null)
        {
            return result;
        }
        var lastCol = sheet.Dimension.End.Column;
        var lastRow = sheet.Dimension.End.Row;
        bool IsEmpty(int row) => Enumerable.Range(firstCol, lastCol - firstCol + 1).All(c => string.IsNullOrWhiteSpace(sheet.Cells[row, c].Text));
        while (lastRow > headerRow && IsEmpty(lastRow))
        {
            lastRow--;
        }
        var columns = Enumerable.Range(firstCol, lastCol - firstCol + 1)
            .Select(c => (Col: c, Header: sheet.Cells[headerRow, c].Text.Trim()))
            .Where(x => x.Header != "").Select(x => (x.Col, x.Header, Property: propertyOf(x.Header))).ToList();
        for (var row = headerRow + 1; row <= lastRow; row++)
        {
            var item = new T();
            foreach (var (col, header, property) in columns)
            {
                var value = sheet.Cells[row, col].Value;
                if (property != null)
                {
                    try
                    {
                        var converted = ConvertCell(value, property.PropertyType);
                        if (converted != null) property.SetValue(item, converted);
                    }
                    catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
                    {
                        throw new UserFriendlyException($"第{row}行【{header}】的值【{value}】格式不正确！");
                    }
                }
                else if (other != null && ConvertCell(value, typeof(string)) is string text)
                {
                    other(item, header, text);
                }
            }
            result.Add(item);
        }
        return result;
    }

    internal static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTime);
    }

    private static object? ConvertCell(object? value, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        var text = value is DateTime d
            ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss")
            : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return text is "是" or "1" || (text is not "否" and not "0" && bool.Parse(text));
        if (type == typeof(Guid)) return Guid.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(DateTime)) return value is double oa ? DateTime.FromOADate(oa) : value as DateTime? ?? DateTime.Parse(text, CultureInfo.InvariantCulture);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
