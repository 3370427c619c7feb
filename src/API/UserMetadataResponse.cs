/*
 * Deserialization targets for the user details request: a display name and a quota block.
 * SessionManager copies free, used and total from that block into its double properties.
 */
namespace BackupManager.API
{
    public class UserMetadataQuotaSetup
    {
        public long free
        {
            get;
            set;
        }

        public long used
        {
            get;
            set;
        }

        public long total
        {
            get;
            set;
        }

        public long relative
        {
            get;
            set;
        }

        public long quota
        {
            get;
            set;
        }
    }

    public class UserMetadataResponseData
    {
        public string displayname
        {
            get;
            set;
        }

        public UserMetadataQuotaSetup quota
        {
            get;
            set;
        }
    }
}
