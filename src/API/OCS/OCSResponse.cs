using System;

namespace BackupManager.API.OCS
{
    public class OCSResponse<T>
    {
        public OCSResponseMetadata meta
        {
            get;
            set;
        }

        public T data
        {
            get;
            set;
        }
    }

    public class OCSResponseWithoutData
    {
        public OCSResponseMetadata meta
        {
            get;
            set;
        }
    }
    public class OCSJsonResponse<T>
    {
        public OCSResponse<T> ocs
        {
            get;
            set;
        }
    }
    
    public class OCSResponseMetadata
    {
        public System.String status
        {
            get;
            set;
        }

        public System.Int32 statuscode
        {
            get;
            set;
        }

        public System.String message
        {
            get;
            set;
        }
    }
    
    public class ShareInformation
    {

        public ShareInformation()
        {
        }

        public System.String url
        {
            get;
            set;
        }

        public System.String token
        {
            get;
            set;
        }
    }
}
