/*
 * Shapes of the JSON exchanged in the browser sign-in flow. The first reply carries the address to
 * open plus a poll token and endpoint, and a successful poll returns the server, login name and
 * app password. Lowercase property names match the JSON field names.
 */
namespace BackupManager.API
{
    public class LoginPollDetails
    {
        public string token
        {
            get;
            set;
        }

        public string endpoint
        {
            get;
            set;
        }
    }

    public class LoginResponse
    {
        public string login
        {
            get;
            set;
        }

        public LoginPollDetails poll
        {
            get;
            set;
        }
    }

    public class LoginPollResponse
    {
        public string server
        {
            get;
            set;
        }

        public string loginName
        {
            get;
            set;
        }

        public string appPassword
        {
            get;
            set;
        }
    }

    public struct LoginPollRequest
    {
        public string token
        {
            get;
            set;
        }
    }
}
