/*
 * Keeps the sign-in state for the cloud server. Credentials and cached account details live in a
 * session file in the app data folder, and the shared RestClient gets basic authentication from
 * them. A new sign-in opens the server's login page in the browser and polls until an app password
 * arrives. RefreshMetadata then loads the display name and quota, raises MetadataUpdated and
 * rewrites the session file. When the network comes back, Login runs, which is RefreshMetadata
 * reporting success as a bool.
 */
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.API;
using BackupManager.API.OCS;
using Newtonsoft.Json;

namespace BackupManager.Classes
{
    public class SessionManager
    {
        private static readonly string LOG_DOMAIN = "SessionManager";
        private static readonly string SESSION_FILE_NAME = "session";

        /// <summary>
        /// These come from the session file or the sign-in poll, and empty strings mean no stored
        /// sign-in. They also build the WebDAV base address and the NetworkCredential handed out to
        /// callers.
        /// </summary>
        private string username;
        private string password;
        private RestClient RestClient;

        public event EventHandler<MetadataUpdatedEventArgs> MetadataUpdated;

        /// <summary>
        /// True only after a user details request has succeeded or a poll has returned success.
        /// Unlike IsSignedIn, it reflects the server's answer rather than the stored credentials.
        /// </summary>
        public bool IsLoggedIn { get; private set; } = false;
        public string CloudEndpoint { get; private set; }
        public string DisplayName { get; private set; }
        public double QuotaTotal { get; private set; }
        public double QuotaUsed { get; private set; }
        public double QuotaFree { get; private set; }

        /// <summary>
        /// Setup runs only if the mutex can be taken at once, since a zero timeout never blocks;
        /// otherwise nothing else is set up. Stored credentials are attached to the client only
        /// when both parts are non-empty. The network monitor subscription makes a later
        /// reconnection sign in again.
        /// </summary>
        public SessionManager(Mutex mutex, RestClient client, string cloudEndpoint)
        {
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                try
                {
                    RestClient = client;
                    username = "";
                    password = "";
                    CloudEndpoint = cloudEndpoint;
                    DisplayName = "";
                    QuotaFree = 0;
                    QuotaTotal = 0;
                    QuotaUsed = 0;
                    LoadCredentials();
                    if (username.Length > 0 && password.Length > 0)
                    {
                        client.Authenticator = new HttpBasicAuthenticator(username, password);
                    }
                    Program.NetworkMonitor.AvailabilityChanged += OnNetworkAvailabilityChanged;
                }
                catch (Exception exception)
                {
                    Program.LogManager.Error(LOG_DOMAIN, exception.Message);
                    // The error is logged and rethrown, so a failed credential load also fails
                    // construction.
                    throw;
                }
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. Login catches its own exceptions, so
        /// none escape from here.
        /// </summary>
        private async void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityChangedEventArgs e)
        {
            if (e.IsAvailable)
            {
                await Login();
            }
        }

        public string WebDavEndpoint
        {
            get
            {
                return this.CloudEndpoint + "/remote.php/dav/files";
            }
        }

        public bool IsSignedIn => this.username.Length > 0 && this.password.Length > 0;

        /// <summary>
        /// Reads the "key = value" lines that SaveCredentials writes. User, password and name are
        /// passed through StringCipher.Decrypt, and the quotas are parsed as numbers. Unknown lines
        /// are ignored, a missing file leaves the defaults, and an unparsable number makes
        /// Double.Parse throw.
        /// </summary>
        private void LoadCredentials()
        {
            string sessionFilePath = Path.Combine(Program.APP_DATA_PATH, SESSION_FILE_NAME);
            if (!File.Exists(sessionFilePath))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(sessionFilePath))
            {
                if (line.StartsWith("user = "))
                {
                    this.username = StringCipher.Decrypt(line.Replace("user = ", ""));
                }
                if (line.StartsWith("pass = "))
                {
                    this.password = StringCipher.Decrypt(line.Replace("pass = ", ""));
                }
                if (line.StartsWith("name = "))
                {
                    this.DisplayName = StringCipher.Decrypt(line.Replace("name = ", ""));
                }
                if (line.StartsWith("total = "))
                {
                    this.QuotaTotal = Double.Parse(line.Replace("total = ", ""));
                }
                if (line.StartsWith("free = "))
                {
                    this.QuotaFree = Double.Parse(line.Replace("free = ", ""));
                }
                if (line.StartsWith("used = "))
                {
                    this.QuotaUsed = Double.Parse(line.Replace("used = ", ""));
                }
            }
        }

        /// <summary>
        /// Empty values leave the client's current authenticator unchanged. The session file is
        /// rewritten in either case.
        /// </summary>
        private void SetCredentials(string username, string password)
        {
            this.username = username;
            this.password = password;
            if (username.Length > 0 && password.Length > 0)
            {
                this.RestClient.Authenticator = new HttpBasicAuthenticator(username, password);
            }
            this.SaveCredentials();
        }

        /// <summary>
        /// Deletes and rewrites the whole file, so every value must already be in the fields. User,
        /// password and display name go through StringCipher.Encrypt; the quotas are written as
        /// plain numbers.
        /// </summary>
        private void SaveCredentials()
        {
            Directory.CreateDirectory(Program.APP_DATA_PATH);
            string sessionFilePath = Path.Combine(Program.APP_DATA_PATH, SESSION_FILE_NAME);
            if (File.Exists(sessionFilePath))
            {
                File.Delete(sessionFilePath);
            }
            List<string> contents = new List<string>();
            contents.Add("user = " + StringCipher.Encrypt(this.username));
            contents.Add("pass = " + StringCipher.Encrypt(this.password));
            contents.Add("name = " + StringCipher.Encrypt(this.DisplayName));
            contents.Add($"total = {this.QuotaTotal}");
            contents.Add($"free = {this.QuotaFree}");
            contents.Add($"used = {this.QuotaUsed}");
            File.WriteAllLines(sessionFilePath, contents.ToArray());
        }

        /// <summary>
        /// POSTs to the login endpoint and returns the login address and poll details. When the
        /// request fails, the transport error in ErrorException is thrown.
        /// </summary>
        private async Task<LoginResponse> GetLoginToken()
        {
            var request = new RestRequest("index.php/login/v2", Method.POST, DataFormat.Json);
            var response = await this.RestClient.ExecuteAsync<LoginResponse>(request);
            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.ErrorException;
        }

        /// <summary>
        /// The poll endpoint arrives as a full address, so removing CloudEndpoint leaves a path
        /// relative to the server. In the returned tuple, Item1 says whether the request succeeded
        /// and Item2 holds the parsed body.
        /// </summary>
        private async Task<Tuple<bool, LoginPollResponse>> PollLoginStatus(string endpoint, string loginToken)
        {
            string resource = endpoint.Replace(this.CloudEndpoint, "");
            var request = new RestRequest(resource, Method.POST, DataFormat.Json);
            request.AddJsonBody(new LoginPollRequest()
            {
                token = loginToken
            });
            var response = await this.RestClient.ExecuteAsync<LoginPollResponse>(request);
            return new Tuple<bool, LoginPollResponse>(response.IsSuccessful, response.Data);
        }

        /// <summary>
        /// The login token is fetched before anything is cleared, so if that request throws, the
        /// old credentials stay. After that, the stored credentials are emptied and IsLoggedIn is
        /// set to false. Polling repeats until one poll succeeds, and the returned login name and
        /// app password become the new credentials before RefreshMetadata loads the account
        /// details.
        /// </summary>
        public async Task PerformSignInFlow()
        {
            var loginResponse = await this.GetLoginToken();
            SetCredentials("", "");
            IsLoggedIn = false;
            try
            {
                Process.Start(loginResponse.login);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Mono on Linux cannot open an address this way.
                Process.Start("xdg-open", loginResponse.login);
            }
            while (!IsLoggedIn)
            {
                var pollResponse = await this.PollLoginStatus(loginResponse.poll.endpoint, loginResponse.poll.token);
                if (pollResponse.Item1)
                {
                    SetCredentials(pollResponse.Item2.loginName, pollResponse.Item2.appPassword);
                }
                this.IsLoggedIn = pollResponse.Item1;
            }
            await this.RefreshMetadata();
        }

        /// <summary>
        /// Runs on a worker thread. It sends the app password deletion, removes the session,
        /// metadata and config files, and resets the account fields; CloudEndpoint keeps its value.
        /// </summary>
        public async Task SignOut()
        {
            await Task.Run(() =>
            {
                var request = new RestRequest("ocs/v2.php/core/apppassword", Method.DELETE, DataFormat.Json);
                request.AddHeader("OCS-APIRequest", "true");
                this.RestClient.ExecuteAsync<OCSResponseWithoutData>(request);
                File.Delete(Path.Combine(Program.APP_DATA_PATH, SESSION_FILE_NAME));
                File.Delete(DirectoryMetadataManager.METADATA_FILE_PATH);
                File.Delete(ConfigurationManager.CONFIG_FILE_PATH);
                this.QuotaFree = 0;
                this.QuotaTotal = 0;
                this.QuotaUsed = 0;
                this.DisplayName = "";
                this.username = "";
                this.password = "";
                this.IsLoggedIn = false;
                // ExecuteAsync has already signed the revocation above; later requests carry no credentials.
                this.RestClient.Authenticator = null;
            });
        }

        /// <summary>
        /// Returns false instead of throwing. Otherwise it returns IsLoggedIn, which
        /// RefreshMetadata has just set.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                await this.RefreshMetadata();
                return this.IsLoggedIn;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// On success, copies the name and quotas, marks the session as logged in, notifies
        /// subscribers and persists everything to the session file. Any exception, including one
        /// from an event handler or the file write, only sets IsLoggedIn to false.
        /// </summary>
        public async Task RefreshMetadata()
        {
            try
            {
                var metadata = await this.GetUserMetadata();
                this.DisplayName = metadata.displayname;
                this.QuotaFree = metadata.quota.free;
                this.QuotaTotal = metadata.quota.total;
                this.QuotaUsed = metadata.quota.used;
                this.IsLoggedIn = true;
                MetadataUpdated?.Invoke(this, new MetadataUpdatedEventArgs(DisplayName, QuotaTotal, QuotaUsed, QuotaFree));
                this.SaveCredentials();
            }
            catch (Exception)
            {
                this.IsLoggedIn = false;
            }
        }

        /// <summary>
        /// Requests the user record by name with the OCS-APIRequest header. An HTTP failure throws
        /// the transport error, and a reply whose meta.status is not "ok" throws an Exception
        /// carrying meta.message.
        /// </summary>
        private async Task<UserMetadataResponseData> GetUserMetadata()
        {
            var request = new RestRequest($"ocs/v1.php/cloud/users/{this.username}", Method.GET, DataFormat.Json);
            request.AddHeader("OCS-APIRequest", "true");
            var response = await this.RestClient.ExecuteAsync<OCSJsonResponse<UserMetadataResponseData>>(request);
            if (response.IsSuccessful)
            {
                if (response.Data.ocs.meta.status == "ok")
                {
                    return response.Data.ocs.data;
                }
                else
                {
                    throw new Exception(response.Data.ocs.meta.message);
                }
            }
            throw response.ErrorException;
        }

        /// <summary>
        /// Appends the user name to the WebDAV root, which gives the address of the user's own file
        /// tree.
        /// </summary>
        public string GetWebDavBaseAddress()
        {
            return $"{this.WebDavEndpoint}/{this.username}";
        }

        public NetworkCredential GetNetworkCredentials()
        {
            return new NetworkCredential(this.username, this.password);
        }

        /// <summary>
        /// Works like RefreshMetadata but raises no event and writes no file. A failure also erases
        /// the in-memory user name and password, while the session file and the client's
        /// authenticator stay as they were.
        /// </summary>
        public async Task<bool> IsCredentialsValid()
        {
            try
            {
                var metadata = await this.GetUserMetadata();
                this.DisplayName = metadata.displayname;
                this.QuotaFree = metadata.quota.free;
                this.QuotaTotal = metadata.quota.total;
                this.QuotaUsed = metadata.quota.used;
                this.IsLoggedIn = true;
                return true;
            }
            catch (Exception)
            {
                this.username = "";
                this.password = "";
                this.IsLoggedIn = false;
                return false;
            }
        }
    }
}
