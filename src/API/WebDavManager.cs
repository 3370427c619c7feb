/*
 * Wraps a WebDav client that is bound to one base address and one set of credentials, and offers
 * async calls to create, list, delete, download and upload remote items. The constructor builds
 * the client that every other method uses. Most methods join the base address, a slash and the
 * caller's relative path. Only UploadFile checks the server's answer; the others return the
 * response to the caller unchecked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace BackupManager.API
{




    public class WebDavManager
    {
        private WebDav.IWebDavClient WebDavClient = null;
        public Uri BaseAddress { get; private set; }


        // Constructor
        public WebDavManager(string baseURL, NetworkCredential credentials)
        {

            this.BaseAddress = new Uri(baseURL);
            WebDavClient = new WebDav.WebDavClient(new WebDav.WebDavClientParams
            {
                BaseAddress = this.BaseAddress,
                Credentials = credentials
            });

        }

        // Create Directory
        public async Task<WebDav.WebDavResponse> CreateDirectory(string name)
        {
            // The name is passed as given, not joined to the base address.
            return await WebDavClient.Mkcol(name);
        }

        public async Task<WebDav.PropfindResponse> GetDirectoryContents(string directory)
        {
            return await WebDavClient.Propfind(BaseAddress.AbsoluteUri + "/" + directory);
        }

        public async Task<WebDav.WebDavResponse> DeleteFile(string file)
        {
            return await WebDavClient.Delete(BaseAddress.AbsoluteUri + "/" + file);
        }


        public async Task<WebDav.WebDavStreamResponse> DownloadFile(string path)
        {
            return await WebDavClient.GetProcessedFile(BaseAddress.AbsoluteUri + "/" + path);
        }

        // Throws when the server refuses, so that a refused upload never counts as done.
        public async Task UploadFile(string localPath, string remoteDirectory)
        {
            // Only the file name is escaped, so a local file named "my file.zip" is sent as
            // "my%20file.zip". The remote directory is inserted unchanged.
            string remotePath = BaseAddress.AbsoluteUri + "/" + remoteDirectory + "/" + Uri.EscapeDataString(Path.GetFileName(localPath));
            // The using block closes the file after the PUT finishes, and also when the upload
            // throws.
            using (var stream = File.OpenRead(localPath))
            {
                var response = await WebDavClient.PutFile(remotePath, stream);
                if (!response.IsSuccessful)
                {
                    throw new HttpRequestException($"Uploading '{localPath}' failed with status {response.StatusCode}");
                }
            }
        }


    }
}
