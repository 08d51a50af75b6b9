/*
 * Declares an empty internal class with no members, so it has no behaviour or state.
 */
namespace OBDEREN.MixedSignalDevices
{
    internal class NamespaceDoc
    {
    }
}
