namespace BelsaRix.Maintain.Update
{
    /// <summary>
    /// Where a system upgrade takes its data from: each name is the folder under the site root
    /// (Patch/&lt;mark&gt; for a transferred package, Backup/&lt;mark&gt; for an earlier backup).
    /// </summary>
    public enum UpgradeType
    {
        Patch,
        Backup
    }
}
