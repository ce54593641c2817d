/*
 * Settings for asset import; when not configured, StartIdx is 3 and BeginColIdx is 26.
 */
namespace Jalrinix.AssetManagement.Assets.Options;

public class ImportAssetOptions
{
    public int StartIdx { get; set; } = 3;
    public int BeginColIdx { get; set; } = 26;
}
