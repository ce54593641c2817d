// Stand-in for Volo.Abp (Volo.Abp): exceptions, remote-service marker, name/value pairs, soft delete.
using Microsoft.Extensions.Logging;

namespace Volo.Abp;

public class AbpException(string? message = null, Exception? innerException = null) : Exception(message, innerException);

public class UserFriendlyException(string message, string? code = null, string? details = null, Exception? innerException = null, LogLevel logLevel = LogLevel.Warning)
    : AbpException(message, innerException)
{
    public string? Code { get; set; } = code;
    public string? Details { get; set; } = details;
    public LogLevel LogLevel { get; set; } = logLevel;
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method, AllowMultiple = true)]
public class RemoteServiceAttribute(bool isEnabled = true) : Attribute
{
    public bool IsEnabled { get; set; } = isEnabled;
}

public class NameValue<T>
{
    public string Name { get; set; } = default!;
    public T Value { get; set; } = default!;
    public NameValue() { }
    public NameValue(string name, T value) { Name = name; Value = value; }
}

public class NameValue : NameValue<string>
{
    public NameValue() { }
    public NameValue(string name, string value) : base(name, value) { }
}

public interface ISoftDelete
{
    bool IsDeleted { get; }
}

internal sealed class DisposeAction(Action action) : IDisposable
{
    public void Dispose() => action();
}
