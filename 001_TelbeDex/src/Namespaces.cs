// Namespaces that files of the setup program import although they use no type from them.

namespace CydaNia.Configuration.Properties
{
}

namespace CydaNia.Data.ClientTypes.Configuration
{
}

namespace CydaNia.DirectoryServices.ActiveDirectory
{
}
