/*
 * An empty interface that declares no members.
 */
namespace Jalrinix.AssetManagement.Devices;

public interface IDeviceDataProvider
{
}
