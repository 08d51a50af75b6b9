namespace OBDEREN.Controls.Resources
{
    /// <summary>
    /// The GUI imports this namespace but uses nothing from it; a namespace reaches another
    /// assembly only through a type declared in it.
    /// </summary>
    internal static class ResourcesNamespace
    {
    }
}
