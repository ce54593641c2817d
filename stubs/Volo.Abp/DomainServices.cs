// Stand-in for Volo.Abp (Domain.Services): the domain service base.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;

namespace Volo.Abp.Domain.Services;

public interface IDomainService;

public abstract class DomainService : IDomainService
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
    /// <summary>
    /// Throws when no IGuidGenerator is registered, unlike ABP, which falls back to
    /// SimpleGuidGenerator.
    /// </summary>
    protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
}
