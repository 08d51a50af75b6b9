// FormMain.cs and FormMainControls.cs import these namespaces but use nothing from them.
namespace OBDEREN.Common.Measures
{
}

namespace OBDEREN.Observables.Values
{
}
