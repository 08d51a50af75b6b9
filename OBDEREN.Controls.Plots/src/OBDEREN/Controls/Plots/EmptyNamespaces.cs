// Scope.cs and PlotTable.cs import these namespaces but use nothing from them.
namespace OBDEREN.Common.Misc
{
}

namespace OBDEREN.Controls.Extensions
{
}
