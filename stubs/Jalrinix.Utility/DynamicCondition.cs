// Stand-in for Jalrinix.Utility: a dynamic filter condition "<Name> <Exp> <Value>" applied with System.Linq.Dynamic.Core.
using System.Globalization;
using System.Linq.Dynamic.Core;
using System.Reflection;
using Volo.Abp;

namespace Jalrinix.Utility.Linqs;

public class DynamicCondition
{
    public string Name { get; set; }
    public string Exp { get; set; }
    public string? Value { get; set; }
}

public static class DynamicConditionQueryableExtensions
{
    private static readonly string[] Operators = ["==", "!=", ">", ">=", "<", "<="];
    private static readonly string[] Methods = ["Contains", "StartsWith", "EndsWith"];

    public static IQueryable<T> WhereDynamic<T>(this IQueryable<T> query, IEnumerable<DynamicCondition>? conditions)
    {
        foreach (var c in conditions ?? [])
        {
            var property = typeof(T).GetProperty(c.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new UserFriendlyException($"Unknown field: {c.Name}");
            var exp = c.Exp.Trim() switch { "=" => "==", "<>" => "!=", var e => e };
            var method = Methods.FirstOrDefault(m => m.Equals(exp, StringComparison.OrdinalIgnoreCase));
            if (method != null)
            {
                query = query.Where($"{property.Name} != null && {property.Name}.{method}(@0)", c.Value ?? "");
                continue;
            }
            if (!Operators.Contains(exp))
            {
                throw new UserFriendlyException($"Unknown expression: {c.Exp}");
            }
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object? value = string.IsNullOrEmpty(c.Value) && type != typeof(string) ? null
                : type.IsEnum ? Enum.Parse(type, c.Value!, true)
                : type == typeof(Guid) ? Guid.Parse(c.Value!)
                : Convert.ChangeType(c.Value, type, CultureInfo.InvariantCulture);
            query = query.Where($"{property.Name} {exp} @0", value);
        }
        return query;
    }
}
