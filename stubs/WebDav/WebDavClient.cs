// Stand-in for the WebDav.Client package (not served by the registry): only the members that
// BackupManager calls, doing real WebDAV over HTTP with Basic authentication on every request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace WebDav
{
    public class WebDavClientParams
    {
        public Uri BaseAddress { get; set; }
        public ICredentials Credentials { get; set; }
    }

    public class WebDavResponse
    {
        public int StatusCode { get; set; }
        public bool IsSuccessful => StatusCode >= 200 && StatusCode <= 299;
    }

    public class WebDavStreamResponse : WebDavResponse
    {
        public Stream Stream { get; set; }
    }

    public class PropfindResponse : WebDavResponse
    {
        public IReadOnlyCollection<WebDavResource> Resources { get; set; }
    }

    public class WebDavResource
    {
        public string Uri { get; set; }
        public bool IsCollection { get; set; }
        public long? ContentLength { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public string ContentType { get; set; }
    }

    public interface IWebDavClient
    {
        Task<WebDavResponse> Mkcol(string requestUri);
        Task<PropfindResponse> Propfind(string requestUri);
        Task<WebDavResponse> Delete(string requestUri);
        Task<WebDavStreamResponse> GetProcessedFile(string requestUri);
        Task<WebDavResponse> PutFile(string requestUri, Stream stream);
    }

    public class WebDavClient : IWebDavClient
    {
        private static readonly XNamespace DAV = "DAV:";
        private const string PROPFIND_BODY = "<?xml version=\"1.0\" encoding=\"utf-8\"?><propfind xmlns=\"DAV:\"><allprop/></propfind>";

        private readonly HttpClient httpClient = new HttpClient();
        private readonly Uri baseAddress;
        private readonly AuthenticationHeaderValue authorization;

        public WebDavClient(WebDavClientParams parameters)
        {
            baseAddress = parameters.BaseAddress;
            var credential = parameters.Credentials?.GetCredential(baseAddress, "Basic");
            if (credential != null)
            {
                string pair = credential.UserName + ":" + credential.Password;
                authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
            }
        }

        /// <summary>
        /// An http(s) address is taken as given; anything else is a path under the base address.
        /// </summary>
        private Uri Resolve(string requestUri)
        {
            if (Uri.TryCreate(requestUri, UriKind.Absolute, out Uri absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                return absolute;
            return new Uri(baseAddress.AbsoluteUri.TrimEnd('/') + "/" + requestUri.TrimStart('/'));
        }

        private Task<HttpResponseMessage> Send(string method, string requestUri, HttpContent content = null, string depth = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Resolve(requestUri)) { Content = content };
            request.Headers.Authorization = authorization;
            if (depth != null)
                request.Headers.Add("Depth", depth);
            return httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        private static WebDavResponse ToResponse(HttpResponseMessage message)
        {
            using (message)
                return new WebDavResponse { StatusCode = (int)message.StatusCode };
        }

        public async Task<WebDavResponse> Mkcol(string requestUri) => ToResponse(await Send("MKCOL", requestUri));

        public async Task<WebDavResponse> Delete(string requestUri) => ToResponse(await Send("DELETE", requestUri));

        public async Task<WebDavResponse> PutFile(string requestUri, Stream stream) => ToResponse(await Send("PUT", requestUri, new StreamContent(stream)));

        public async Task<WebDavStreamResponse> GetProcessedFile(string requestUri)
        {
            var message = await Send("GET", requestUri);
            return new WebDavStreamResponse
            {
                StatusCode = (int)message.StatusCode,
                Stream = message.IsSuccessStatusCode ? await message.Content.ReadAsStreamAsync() : Stream.Null
            };
        }

        public async Task<PropfindResponse> Propfind(string requestUri)
        {
            using (var message = await Send("PROPFIND", requestUri, new StringContent(PROPFIND_BODY, Encoding.UTF8, "application/xml"), "1"))
            {
                var response = new PropfindResponse { StatusCode = (int)message.StatusCode, Resources = new List<WebDavResource>() };
                if ((int)message.StatusCode == 207)
                {
                    var document = XDocument.Parse(await message.Content.ReadAsStringAsync());
                    response.Resources = document.Descendants(DAV + "response").Select(ParseResource).ToList();
                }
                return response;
            }
        }

        private static WebDavResource ParseResource(XElement element)
        {
            // Only the properties of a propstat whose status is 2xx (or that gives none) count.
            var props = element.Elements(DAV + "propstat")
                .Where(p => ((string)p.Element(DAV + "status") ?? " 200").Split(' ').ElementAtOrDefault(1)?.StartsWith("2") == true)
                .SelectMany(p => p.Elements(DAV + "prop").Elements())
                .ToList();
            string Prop(string name) => (string)props.FirstOrDefault(p => p.Name == DAV + name);

            var resource = new WebDavResource
            {
                Uri = ((string)element.Element(DAV + "href"))?.Trim(),
                IsCollection = props.Any(p => p.Name == DAV + "resourcetype" && p.Element(DAV + "collection") != null),
                ContentType = Prop("getcontenttype")
            };
            if (long.TryParse(Prop("getcontentlength"), out long length))
                resource.ContentLength = length;
            if (DateTime.TryParse(Prop("getlastmodified"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime modified))
                resource.LastModifiedDate = modified;
            return resource;
        }
    }
}
