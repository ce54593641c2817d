// Stand-in for Volo.Abp (Volo.Abp): exceptions, remote-service marker, name/value pairs, soft delete.
using Microsoft.Extensions.Logging;

namespace Volo.Abp;

public class AbpException(string? message = null, Exception? innerException = null) : Exception(message, innerException);

public class UserFriendlyException : AbpException
{
    /// <summary>
    /// The code, details and logLevel arguments are dropped here, while ABP keeps them on the
    /// exception as properties.
    /// </summary>
    public UserFriendlyException(string message, string? code = null, string? details = null, Exception? innerException = null, LogLevel logLevel = LogLevel.Warning)
        : base(message, innerException) { }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method, AllowMultiple = true)]
public class RemoteServiceAttribute(bool isEnabled = true) : Attribute
{
    public bool IsEnabled { get; set; } = isEnabled;
}

public class NameValue<T>(string name, T value)
{
    public string Name { get; set; } = name;
    public T Value { get; set; } = value;
}

public class NameValue(string name, string value) : NameValue<string>(name, value);

public interface ISoftDelete
{
    bool IsDeleted { get; }
}

internal sealed class DisposeAction(Action action) : IDisposable
{
    public void Dispose() => action();
}
