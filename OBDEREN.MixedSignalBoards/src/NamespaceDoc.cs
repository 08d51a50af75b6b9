namespace OBDEREN.MixedSignalBoards
{
    /// <summary>
    /// Embedded systems (e.g. demo boards) and their commandline communication.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
