/*
 * Gets asset codes from the code generator application service under the "Coder.AssetCode"
 * business name, either one at a time or as a batch.
 */
using Jalrinix.Coder.Coding;
using Jalrinix.Coder.Coding.Dtos;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.AssetManagement.Assets;

public class RemoteAssetCodeGenerator(ICodeGeneratorAppService codeGeneratorAppService) : IAssetCodeGenerator, ITransientDependency
{
    readonly ICodeGeneratorAppService _codeGeneratorAppService = codeGeneratorAppService;

    public async Task<string> CreateAsync(Asset asset)
    {
        return
            await _codeGeneratorAppService.GetNextCodeAsync(new GetCodeRequestDto()
            {
                BusinessName = "Coder.AssetCode",
                Key = ""
            }).ConfigureAwait(false);
    }
    /// <summary>
    /// Passes count straight to the service and returns the items it gives back as a new list. With
    /// the default, a single code is requested.
    /// </summary>
    public async Task<List<string>> CreateManyAsync(int count = 1)
    {
        return
            (await _codeGeneratorAppService.GetNextCodesAsync(new GetCodeRequestDto()
            {
                BusinessName = "Coder.AssetCode",
                Key = "",
                Count = count
            }).ConfigureAwait(false)).Items.ToList()!;
    }
}
