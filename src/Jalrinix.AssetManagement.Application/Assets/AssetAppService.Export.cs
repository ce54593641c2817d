/*
 * Builds an Excel export of the assets matched by a query, starting from a workbook template and
 * adding reference sheets for positions, departments and asset adscriptions.
 * ExportExcelAssetDataAsync does the work in order: it loads the assets, checks that the template
 * exists, and reserves a Guid-named file in a temp folder. It then loads the positions (a
 * base-data tree flattened by GetBaseDataDtosByCategoryAsync) and the adscriptions once, and hands
 * each list both to the asset sheet and to its own sheet. It saves the workbook and returns its
 * server path. On any failure the file is deleted and the exception rethrown.
 */
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.AssetLinks;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.Basals.BaseDatas.Dtos;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Jalrinix.ValueTaker;
using OfficeOpenXml.Style;
using Volo.Abp.Application.Services;
using Volo.Abp.IO;
using Volo.Abp.Uow;

namespace Jalrinix.AssetManagement.Assets;

public partial class AssetAppService : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>,
    IAssetAppService
{
    /// <summary>
    /// Writes a departments sheet with every unit the lookup service returns for a null filter. Row
    /// 1 is a merged title over columns 1 to 4, row 2 holds bold headers, and each unit gets one
    /// row from row 3 on.
    /// </summary>
    private async Task SetOrganizationUnitsToExcel(ExcelPackage package)
    {
        //部门数据Sheet
        var organizationUnits = await LazyServiceProvider.LazyGetRequiredService<IHdOrganizationUnitLookupAppService>().GetListAllAsync(null)
            .ConfigureAwait(false);

        var organizationUnitsSheet = package.Workbook.Worksheets.Add("部门数据");
        organizationUnitsSheet.Cells[1, 1, 1, 4].Merge = true;
        organizationUnitsSheet.Cells[1, 1, 1, 4].Value = "部门信息";
        organizationUnitsSheet.Cells[1, 1, 1, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        organizationUnitsSheet.Cells[2, 1, 2, 4].Style.Font.Bold = true;
        organizationUnitsSheet.Cells[2, 1].Value = "ID";
        organizationUnitsSheet.Cells[2, 2].Value = "部门名称";
        organizationUnitsSheet.Cells[2, 3].Value = "部门编码";
        organizationUnitsSheet.Cells[2, 4].Value = "上级部门";
        for (int j = 0; j < organizationUnits.Items.Count; j++)
        {
            var organizationUnit = organizationUnits.Items[j];
            // 2 + j + 1 puts the first unit (j = 0) on row 3, just under the headers.
            organizationUnitsSheet.Cells[2 + j + 1, 1].Value = organizationUnit.Id.ToString();
            organizationUnitsSheet.Cells[2 + j + 1, 2].Value = organizationUnit.DisplayName.ToString();
            organizationUnitsSheet.Cells[2 + j + 1, 3].Value = organizationUnit.Code.ToString();
            // Column 4 starts as an empty string, so a unit with no ParentId shows an empty
            // parent.
            organizationUnitsSheet.Cells[2 + j + 1, 4].Value = "";
            if (organizationUnit.ParentId is not null)
            {
                // The parent is searched for only in the same returned list, with one scan per
                // row. A ParentId that is not in the list leaves the cell null, which shows as
                // empty.
                var parent = organizationUnits.Items.FirstOrDefault(x => x.Id == organizationUnit.ParentId.Value);
                organizationUnitsSheet.Cells[2 + j + 1, 4].Value = parent?.DisplayName;
            }
        }
    }


    /// <summary>
    /// Uses the same layout as the departments sheet: a merged title, bold headers in row 2, and
    /// one position per row from row 3 with its id, code, name and full name. The positions arrive
    /// already flattened and sorted by code.
    /// </summary>
    private static void SetPositionsToExcel(ExcelPackage package, List<BaseDataDto> positions)
    {
        var sheet = package.Workbook.Worksheets.Add("位置数据");
        sheet.Name = "位置数据";
        sheet.Cells[1, 1, 1, 4].Merge = true;
        sheet.Cells[1, 1, 1, 4].Value = "位置数据";
        sheet.Cells[1, 1, 1, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        sheet.Cells[2, 1, 2, 4].Style.Font.Bold = true;
        sheet.Cells[2, 1].Value = "ID";
        sheet.Cells[2, 2].Value = "位置编码";
        sheet.Cells[2, 3].Value = "位置名称";
        sheet.Cells[2, 4].Value = "位置全称";
        for (int j = 0; j < positions.Count; j++)
        {
            var position = positions[j];
            sheet.Cells[2 + j + 1, 1].Value = position.Id.ToString();
            sheet.Cells[2 + j + 1, 2].Value = position.Code;
            sheet.Cells[2 + j + 1, 3].Value = position.Name;
            sheet.Cells[2 + j + 1, 4].Value = position.FullName;
        }
    }


    /// <summary>
    /// Fetches the category as a tree and returns every node in one flat list, then applies
    /// Distinct (which uses BaseDataDto's own Equals) and orders by Code. Example: a root with code
    /// "02" and a child with code "01" flatten to [02, 01] and come back as [01, 02].
    /// </summary>
    private async Task<List<BaseDataDto>> GetBaseDataDtosByCategoryAsync(string category)
    {
        var resultDtos = await LazyServiceProvider.LazyGetRequiredService<IBaseDataAppService>()
            .GetListByCategoryAsync(new GetListByCategoryInput()
            {
                Category = category
            }).ConfigureAwait(false);
        var result = new List<BaseDataDto>();
        GetBaseDataDtos(resultDtos.Items.ToList(), result);
        result = result.Distinct().OrderBy(x => x.Code).ToList();
        return result;
    }

    /// <summary>
    /// Appends a whole level to the shared outList before descending, then recurses into each node
    /// whose Children is neither null nor empty. Recursion depth equals tree depth.
    /// </summary>
    private void GetBaseDataDtos(List<BaseDataDto> resultDtos, List<BaseDataDto> outList)
    {
        outList.AddRange(resultDtos);
        foreach (var resultDto in resultDtos)
        {
            if (!resultDto.Children.IsNullOrEmpty())
            {
                GetBaseDataDtos(resultDto.Children, outList);
            }
        }
    }

    /// <summary>
    /// Transactional unit of work with a timeout of 2 * 60 * 1000 = 120000 ms, which is two
    /// minutes.
    /// </summary>
    [UnitOfWork(true, IsolationLevel.Unspecified, 2 * 60 * 1000)]
    public async Task<FileDto> ExportExcelAssetDataAsync(GetListAllAssetRequestDto input)
    {
        var assetResult = await GetListAllAsync(input).ConfigureAwait(false);
        // An empty query result is reported to the user, and no workbook is produced.
        if (assetResult.Items.Count == 0)
        {
            throw new UserFriendlyException("当前查询无数据！");
        }

        // Both the template and the temp folder are resolved against the process's current
        // directory, not the application's base directory.
        var path = Environment.CurrentDirectory;
        var templatePath = Path.Combine(path, AssetTemplateFileName);
        if (!File.Exists(templatePath))
        {
            throw new UserFriendlyException("资产数据导入模板不存在！");
        }

        var tempFolder = Path.Combine(path, "temp");
        DirectoryHelper.CreateIfNotExists(tempFolder);

        // The file name is a new Guid with no extension. The MIME type in the result marks the
        // file as xlsx.
        var targetFile = Path.Combine(tempFolder, GuidGenerator.Create().ToString());

        try
        {
            File.Copy(templatePath, targetFile);

            // Positions and adscriptions are each loaded once and used twice: once by the asset
            // sheet and once by their own sheet.
            var positions = await GetBaseDataDtosByCategoryAsync("positions")
                .ConfigureAwait(false);

            var assetAdscriptions = await _assetAdscriptionRepository.GetListAllAsync(null, null, false)
                .ConfigureAwait(false);

            // The package reads the template itself, and SaveAs writes the result to targetFile,
            // replacing the copy made above. The template on disk is left unchanged.
            // Worksheets.Add appends, so the three reference sheets follow the template's sheets
            // in the order positions, departments, adscriptions. If the template already has a
            // sheet with one of their names, Add throws.
            using var package = new ExcelPackage(new FileInfo(templatePath));
            //资产数据Sheet处理
            await SetAssetDataToExcel(package, assetResult.Items.ToList(), Options.StartIdx, positions, assetAdscriptions)
                .ConfigureAwait(false);
            //位置数据Sheet处理
            SetPositionsToExcel(package, positions);

            //部门数据Sheet处理
            await SetOrganizationUnitsToExcel(package).ConfigureAwait(false);

            //责任中心数据Sheet处理
            SetAdscriptionsToExcel(package, assetAdscriptions);

            package.SaveAs(new FileInfo(targetFile));
        }
        catch (Exception e)
        {
            // Removes the partly written file so a failed export leaves nothing in temp. The error
            // is then logged and rethrown unchanged.
            FileHelper.DeleteIfExists(targetFile);
            Logger.LogException(e);
            throw;
        }


        // Returns the file's server path. This method does not delete the file afterwards.
        return new FileDto
        {
            FilePath = targetFile,
            FileName = Path.GetFileName(targetFile),
            FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
    }
}
