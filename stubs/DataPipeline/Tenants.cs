// Stand-in for DataPipeline: tenants (the host and tests fill IRepository<Tenant, Guid>) listed as name/id pairs; and the module.
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

namespace DataPipeline.Tenants
{
    public class Tenant : Entity<Guid>
    {
        public virtual string Name { get; set; }

        protected Tenant() { }

        public Tenant(Guid id, string name) : base(id) => Name = name;
    }

    public interface IHdTenantAppService : IApplicationService
    {
        Task<ListResultDto<NameValue<Guid>>> GetListAllAsync();
    }

    public class HdTenantAppService(IRepository<Tenant, Guid> repository) : ApplicationService, IHdTenantAppService
    {
        public async Task<ListResultDto<NameValue<Guid>>> GetListAllAsync() =>
            new((await repository.GetListAsync()).OrderBy(x => x.Name).Select(x => new NameValue<Guid>(x.Name, x.Id)).ToList());
    }
}

namespace DataPipeline
{
    public class DataPipelineModule : AbpModule { }
}
