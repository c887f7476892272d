namespace SsmsVirtualFolders
{
    /// <summary>
    /// The Object Explorer extender, as the package knows it. Nothing is called through the
    /// interface itself.
    /// </summary>
    public interface IObjectExplorerExtender
    {
    }
}
