// Stand-in for DataPipeline: users (the host and tests fill IRepository<User, Guid>) and their lookup service.
using DataPipeline.Users;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace DataPipeline.Users
{
    public class User : Entity<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string UserName { get; set; }
        public virtual string? Name { get; set; }
        public virtual string? Surname { get; set; }

        protected User() { }

        public User(Guid id, string userName, string? name = null, string? surname = null) : base(id)
        {
            UserName = userName;
            Name = name;
            Surname = surname;
        }
    }
}

namespace DataPipeline.Application.Contracts.Users
{
    public class HdUserDto : EntityDto<Guid>
    {
        public string UserName { get; set; }
        public string? Name { get; set; }
        public string? Surname { get; set; }
    }

    public interface IHdUserAppService : IApplicationService
    {
        Task<ListResultDto<HdUserDto>> GetListAllAsync();
    }

    public class HdUserAppService(IRepository<User, Guid> repository) : ApplicationService, IHdUserAppService
    {
        public async Task<ListResultDto<HdUserDto>> GetListAllAsync() =>
            new((await repository.GetListAsync()).OrderBy(x => x.UserName)
                .Select(x => new HdUserDto { Id = x.Id, UserName = x.UserName, Name = x.Name, Surname = x.Surname }).ToList());
    }
}
