// Stand-in for DataPipeline: organization units (the host and tests fill IRepository<OrganizationUnit, Guid>) and their lookup service.
using DataPipeline.OrganizationUnits;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace DataPipeline.OrganizationUnits
{
    public class OrganizationUnit : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string Code { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual Guid? ParentId { get; set; }

        protected OrganizationUnit() { }

        public OrganizationUnit(Guid id, string code, string displayName, Guid? parentId = null) : base(id)
        {
            Code = code;
            DisplayName = displayName;
            ParentId = parentId;
        }
    }
}

namespace DataPipeline.Application.Contracts.OrgaizationUnits
{
    public class HdOrganizationUnitDto : EntityDto<Guid>
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public Guid? ParentId { get; set; }
    }

    public interface IHdOrganizationUnitLookupAppService : IApplicationService
    {
        Task<ListResultDto<HdOrganizationUnitDto>> GetListAllAsync(string? filter = null);
    }

    public class HdOrganizationUnitLookupAppService(IRepository<OrganizationUnit, Guid> repository) : ApplicationService, IHdOrganizationUnitLookupAppService
    {
        public async Task<ListResultDto<HdOrganizationUnitDto>> GetListAllAsync(string? filter = null) =>
            new((await repository.GetListAsync())
                .Where(x => string.IsNullOrEmpty(filter) || x.Code.Contains(filter) || x.DisplayName.Contains(filter))
                .OrderBy(x => x.Code)
                .Select(x => new HdOrganizationUnitDto { Id = x.Id, Code = x.Code, DisplayName = x.DisplayName, ParentId = x.ParentId }).ToList());
    }
}
