// Stand-in for Jalrinix.Basals: base-data DTOs.
using Volo.Abp.Application.Dtos;

namespace Jalrinix.Basals.BaseDatas.Dtos;

public class BaseDataDto : EntityDto<Guid>
{
    public string Category { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string FullName { get; set; }
    public Guid? ParentId { get; set; }
    public List<BaseDataDto> Children { get; set; } = new();
}

public class GetListByCategoryInput
{
    public string Category { get; set; }
}

public class GetByFullNameInput
{
    public string Category { get; set; }
    public string FullName { get; set; }
}
