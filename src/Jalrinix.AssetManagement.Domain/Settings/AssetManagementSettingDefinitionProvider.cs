using Volo.Abp.Settings;

namespace Jalrinix.AssetManagement.Settings;

public class AssetManagementSettingDefinitionProvider : SettingDefinitionProvider
{
    public const string CurrentExtendPropertyTemplateId = "AssetManagement.CurrentExtendPropertyTemplateId";

    // The code reads this default as "no template set yet".
    public override void Define(ISettingDefinitionContext context)
        => context.Add(new SettingDefinition(CurrentExtendPropertyTemplateId, "扩展属性模板"));
}
