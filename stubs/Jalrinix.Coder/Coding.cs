// Stand-in for Jalrinix.Coder: successive codes per BusinessName + Key, counters kept in an in-memory repository.
using Jalrinix.Coder.Coding.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.Coder.Coding
{
    public class CodeSequence : AggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual string BusinessName { get; protected set; }
        public virtual string Key { get; protected set; }
        public virtual long Value { get; set; }

        protected CodeSequence() { }

        public CodeSequence(Guid id, string businessName, string key) : base(id)
        {
            BusinessName = businessName;
            Key = key;
        }
    }

    public interface ICodeGeneratorAppService : IApplicationService
    {
        Task<string> GetNextCodeAsync(GetCodeRequestDto input);
        Task<ListResultDto<string>> GetNextCodesAsync(GetCodeRequestDto input);
    }

    // Code = Key + the counter zero-padded to 6 digits ("000001", "000002", …; Key "A" gives "A000001").
    public class CodeGeneratorAppService(IRepository<CodeSequence, Guid> repository) : ApplicationService, ICodeGeneratorAppService
    {
        private static readonly SemaphoreSlim Lock = new(1, 1);

        public async Task<string> GetNextCodeAsync(GetCodeRequestDto input) => (await NextAsync(input, 1))[0];

        public async Task<ListResultDto<string>> GetNextCodesAsync(GetCodeRequestDto input) =>
            new(await NextAsync(input, Math.Max(input.Count, 0)));

        private async Task<List<string>> NextAsync(GetCodeRequestDto input, int count)
        {
            var key = input.Key ?? "";
            await Lock.WaitAsync();
            try
            {
                var sequence = await repository.FirstOrDefaultAsync(x => x.BusinessName == input.BusinessName && x.Key == key)
                    ?? await repository.InsertAsync(new CodeSequence(GuidGenerator.Create(), input.BusinessName, key));
                var codes = Enumerable.Range(1, count).Select(i => key + (sequence.Value + i).ToString("D6")).ToList();
                sequence.Value += count;
                await repository.UpdateAsync(sequence);
                return codes;
            }
            finally
            {
                Lock.Release();
            }
        }
    }
}

namespace Jalrinix.Coder.Coding.Dtos
{
    public class GetCodeRequestDto
    {
        public string BusinessName { get; set; }
        public string Key { get; set; } = "";
        public int Count { get; set; } = 1;
    }
}

namespace Jalrinix.Coder
{
    public class CoderModule : AbpModule { }
}
