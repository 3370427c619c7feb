using System;

namespace BackupManager.API
{
    public class UserMetadataQuotaSetup
    {
        public System.Int64 free
        {
            get;
            set;
        }

        public System.Int64 used
        {
            get;
            set;
        }

        public System.Int64 total
        {
            get;
            set;
        }

        public System.Int64 relative
        {
            get;
            set;
        }

        public System.Int64 quota
        {
            get;
            set;
        }
    }

    public class UserMetadataResponseData
    {
        public System.String displayname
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
