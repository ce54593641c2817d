// Stand-in for Jalrinix.ValueTaker: only its module is referenced.
using Volo.Abp.Modularity;

namespace Jalrinix.ValueTaker;

public class ValueTakerApplicationModule : AbpModule { }
