namespace BelsaRix.Maintain.Backup
{
    /// <summary>
    /// Kinds of data the cleaner can archive and purge. Each name is the prefix of its Backuper
    /// class (Alert -> AlertBackuper) and, upper-cased, of its label key (ST_BACKUPER_ALERT).
    /// </summary>
    public enum BackuperType
    {
        Log,
        Alert,
        EgsLog,
        TraceLog,
        TaskStatus,
        Tr069Status
    }
}
