/*
 * Kinds of change to tracked metadata: an entry added, changed or removed.
 */
namespace BackupManager.Classes
{
    internal enum MetadataChangeType
    {
        Added = 0,
        Changed = 1,
        Removed = 2
    }
}
