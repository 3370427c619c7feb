/*
 * Models the OCS reply envelope, which arrives as {"ocs": {"meta": ..., "data": ...}}. Callers
 * deserialize into OCSJsonResponse<T> and read data only when meta.status is "ok"; otherwise
 * meta.message serves as the error text.
 */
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

    /// <summary>
    /// Used for calls whose reply has no data part, such as the app password deletion on sign-out.
    /// </summary>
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
        public string status
        {
            get;
            set;
        }

        public int statuscode
        {
            get;
            set;
        }

        public string message
        {
            get;
            set;
        }
    }
    
    public class ShareInformation
    {
        public string url
        {
            get;
            set;
        }

        public string token
        {
            get;
            set;
        }
    }
}
