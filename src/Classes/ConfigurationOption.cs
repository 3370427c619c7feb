/*
 * Keys for stored settings: two notification suppression flags and a first-run marker.
 */
namespace BackupManager.Classes
{
    internal enum ConfigurationOption
    {
        SuppressUploadNotifications = 0,
        SuppressLowSpaceNotifications = 1,
        FirstRunCompleted = 2
    }
}
