// Stand-in for namespaces of the platform that MasterMigration imports but takes nothing from. A namespace with no
// type is not seen from another assembly, so MasterMigration.csproj compiles this file too.
namespace Fenlalio.CommonLibrary.Caching
{
}

namespace Fenlalio.CommonLibrary.Entities.AppProfiles
{
}

namespace AlneDex.Entities.Marketplace.Company
{
}

namespace AlneDex.Entities.Marketplace.Shared
{
}

namespace AlneDex.Services.Community.Contracts.Companies.Generated
{
}
