// Stand-in for Volo.Abp (Modularity): modules, [DependsOn] and the framework module classes the code names.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Volo.Abp.Modularity
{
    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
    {
        public Type[] DependedTypes { get; } = dependedTypes;
    }

    public abstract class AbpModule
    {
        /// <summary>
        /// ABP throws an AbpException when this is read outside the configure phase; here it is
        /// null unless set, so Configure throws a NullReferenceException.
        /// </summary>
        internal ServiceConfigurationContext ConfigurationContext { get; set; } = default!;

        public virtual void PreConfigureServices(ServiceConfigurationContext context) { }
        public virtual void ConfigureServices(ServiceConfigurationContext context) { }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
            => ConfigurationContext.Services.Configure(configureOptions);

        protected void Configure<TOptions>(IConfiguration configuration) where TOptions : class
            => ConfigurationContext.Services.Configure<TOptions>(configuration);
    }
}

namespace Volo.Abp.Domain { public class AbpDddDomainModule : Modularity.AbpModule; }
namespace Volo.Abp.Application { public class AbpDddApplicationModule : Modularity.AbpModule; }
namespace Volo.Abp.AutoMapper { public class AbpAutoMapperModule : Modularity.AbpModule; }
namespace Volo.Abp.Http { public class AbpHttpAbstractionsModule : Modularity.AbpModule; }
