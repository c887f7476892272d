namespace SsmsVirtualFolders
{
    /// <summary>How objects are grouped under a container.</summary>
    public enum FolderGrouping
    {
        VirtualFolders
    }

    /// <summary>How objects that fit no folder are grouped.</summary>
    public enum FolderTypeFallBack
    {
        Schema
    }
}
