using System;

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
        public System.String login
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
        public System.String server
        {
            get;
            set;
        }

        public System.String loginName
        {
            get;
            set;
        }

        public System.String appPassword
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
