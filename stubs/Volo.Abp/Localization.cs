// Stand-in for Volo.Abp (Localization): resources whose texts come from embedded ABP-format JSON files.
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Localization;

[AttributeUsage(AttributeTargets.Class)]
public class LocalizationResourceNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

public class LocalizationResource(Type resourceType, string? defaultCultureName)
{
    public string ResourceName { get; } = resourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name ?? resourceType.FullName!;
    public Dictionary<string, string> Texts { get; private set; } = new();

    public LocalizationResource AddVirtualJson(string virtualPath)
    {
        var assembly = resourceType.Assembly;
        var prefix = virtualPath.Trim('/').Replace('/', '.') + ".";
        var files = assembly.GetManifestResourceNames().Where(n => n.Contains(prefix) && n.EndsWith(".json")).Select(name =>
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            return JsonSerializer.Deserialize<JsonFile>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        }).ToList();
        // Only one culture's file is kept, the default culture's or else the first one found, and
        // the current UI culture is never consulted; ABP loads every culture's file and picks
        // texts by the current culture.
        var file = files.FirstOrDefault(f => string.Equals(f.Culture, defaultCultureName, StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault();
        Texts = file?.Texts ?? new();
        return this;
    }

    private sealed record JsonFile(string? Culture, Dictionary<string, string>? Texts);
}

public class LocalizationResourceDictionary : Dictionary<Type, LocalizationResource>
{
    public LocalizationResource Add<TResource>(string? defaultCultureName = null) => this[typeof(TResource)] = new(typeof(TResource), defaultCultureName);
}

public class AbpLocalizationOptions
{
    public LocalizationResourceDictionary Resources { get; } = new();
}

public class JsonStringLocalizer(IReadOnlyDictionary<string, string> texts) : IStringLocalizer
{
    public LocalizedString this[string name] => texts.TryGetValue(name, out var value) ? new(name, value) : new(name, name, resourceNotFound: true);
    public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(this[name].Value, arguments), !texts.ContainsKey(name));
    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => texts.Select(t => new LocalizedString(t.Key, t.Value));
}

public class JsonStringLocalizerFactory(IOptions<AbpLocalizationOptions> options) : IStringLocalizerFactory, ISingletonDependency
{
    public IStringLocalizer Create(Type resourceSource)
        => new JsonStringLocalizer(options.Value.Resources.TryGetValue(resourceSource, out var resource) ? resource.Texts : new());
    public IStringLocalizer Create(string baseName, string location)
        => new JsonStringLocalizer(options.Value.Resources.Values.FirstOrDefault(r => r.ResourceName == baseName)?.Texts ?? new());
}
