/*
 * Provides create, read, update, delete and paged listing of QR code templates on top of ABP's
 * CrudAppService. It adds list filtering by text and category, and checks on create that a name is
 * unique within its category. RemoteService(IsEnabled = false) keeps ABP from exposing the service
 * as an automatic HTTP API.
 */
using Jalrinix.AssetManagement.QRCodes.Dtos;
using Jalrinix.AttachmentManagement;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace Jalrinix.AssetManagement.QRCodes
{
    /// <summary>
    /// 二维码模板服务实现。
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public class QRCodeTemplateAppService :
        CrudAppService<
            QRCodeTemplate,
            QRCodeTemplateDto,
            System.Guid,
            QRCodeTemplateGetListInput,
            CreateUpdateQRCodeTemplateDto,
            CreateUpdateQRCodeTemplateDto
        >,
     IQRCodeTemplateAppService
    {
        private readonly IQRCodeTemplateRepository _repository;
        /// <summary>
        /// 初始化 <see cref="QRCodeTemplateAppService"/> 的新实例。
        /// </summary>
        public QRCodeTemplateAppService(
            IQRCodeTemplateRepository repository
            ) : base(repository)
        {
            _repository = repository;
        }

        /// <inheritdoc/>
        protected override async Task<IQueryable<QRCodeTemplate>> CreateFilteredQueryAsync(QRCodeTemplateGetListInput input)
        {
            // Each WhereIf applies only when its input is not blank. Filter matches templates
            // whose Name or Description contains it, and Category must match exactly. When both
            // are blank, the base query is returned unchanged.
            var query = await base.CreateFilteredQueryAsync(input).ConfigureAwait(false);

            return query
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter) || x.Description.Contains(input.Filter))
                .WhereIf(!input.Category.IsNullOrWhiteSpace(), x => x.Category == input.Category);
        }

        /// <inheritdoc/>
        public override async Task<QRCodeTemplateDto> CreateAsync(CreateUpdateQRCodeTemplateDto input)
        {
            // If a template with the same Category and Name is already stored, creation stops with
            // a user-facing error. The same Name under a different Category is allowed.
            var existingTemplate = await _repository.FirstOrDefaultAsync(x => x.Category == input.Category && x.Name == input.Name).ConfigureAwait(false);
            if (existingTemplate != null)
            {
                throw new UserFriendlyException("相同的类别下名称要保持唯一！");
            }
            return await base.CreateAsync(input).ConfigureAwait(false);
        }
    }
}
