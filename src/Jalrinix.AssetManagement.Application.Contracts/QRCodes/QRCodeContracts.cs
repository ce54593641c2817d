/*
 * Contracts for the QR code template service. The interface inherits the standard CRUD operations
 * keyed by Guid, reads and writes with the template DTOs, and takes QRCodeTemplateGetListInput for
 * paged, sorted listing. Create and update share one DTO shape.
 */
using System;
using Jalrinix.AssetManagement.QRCodes.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.QRCodes
{
    public interface IQRCodeTemplateAppService : ICrudAppService<QRCodeTemplateDto, Guid, QRCodeTemplateGetListInput, CreateUpdateQRCodeTemplateDto>
    {
    }
}

namespace Jalrinix.AssetManagement.QRCodes.Dtos
{
    public class QRCodeTemplateDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string? Description { get; set; }
        public string? Category { get; set; }
    }

    public class CreateUpdateQRCodeTemplateDto
    {
        public string Name { get; set; }
        public string? Description { get; set; }
        public string? Category { get; set; }
    }

    /// <summary>
    /// Filter and Category narrow the list on top of the inherited paging and sorting fields.
    /// </summary>
    public class QRCodeTemplateGetListInput : PagedAndSortedResultRequestDto
    {
        public string? Filter { get; set; }
        public string? Category { get; set; }
    }
}
