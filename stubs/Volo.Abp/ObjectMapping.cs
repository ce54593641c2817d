// Stand-in for Volo.Abp (ObjectMapping, AutoMapper): an AutoMapper-backed IObjectMapper with per-profile validation.
using System.Linq.Expressions;
using System.Reflection;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Volo.Abp.AutoMapper;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public Dictionary<Assembly, bool> Assemblies { get; } = new();
        public void AddMaps<TModule>(bool validate = false) => Assemblies[typeof(TModule).Assembly] = validate || Assemblies.GetValueOrDefault(typeof(TModule).Assembly);
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options, IServiceProvider serviceProvider)
        {
            // Only public, parameterless, non-abstract Profile subclasses are instantiated;
            // attribute-based maps such as [AutoMap], which AutoMapper's assembly scanning also
            // reads, are not picked up.
            var profiles = options.Value.Assemblies.SelectMany(a => a.Key.GetTypes()
                .Where(t => typeof(Profile).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (Profile: (Profile)Activator.CreateInstance(t)!, Validate: a.Value))).ToList();
            var configuration = new MapperConfiguration(cfg => profiles.ForEach(p => cfg.AddProfile(p.Profile)));
            foreach (var (profile, _) in profiles.Where(p => p.Validate))
                ((global::AutoMapper.Internal.IGlobalConfiguration)configuration).AssertConfigurationIsValid(profile.ProfileName);
            _mapper = configuration.CreateMapper(serviceProvider.GetService);
        }

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);
        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => _mapper.Map(source, destination);
    }

    public static class AbpAutoMapperExtensions
    {
        private static readonly string[] FullAuditedMembers =
            ["CreationTime", "CreatorId", "LastModificationTime", "LastModifierId", "IsDeleted", "DeleterId", "DeletionTime"];

        public static IMappingExpression<TSource, TDestination> Ignore<TSource, TDestination, TMember>(
            this IMappingExpression<TSource, TDestination> mappingExpression, Expression<Func<TDestination, TMember>> destinationMember)
            => mappingExpression.ForMember(destinationMember, o => o.Ignore());

        public static IMappingExpression<TSource, TDestination> IgnoreFullAuditedObjectProperties<TSource, TDestination>(
            this IMappingExpression<TSource, TDestination> mappingExpression)
        {
            foreach (var name in FullAuditedMembers.Where(n => typeof(TDestination).GetProperty(n) != null))
                mappingExpression.ForMember(name, o => o.Ignore());
            return mappingExpression;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        /// <summary>
        /// TContext is ignored and one shared IObjectMapper is registered, unlike ABP, which sets
        /// up mapping for that context.
        /// </summary>
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            services.TryAddSingleton<IObjectMapper, AutoMapperObjectMapper>();
            return services;
        }
    }
}
