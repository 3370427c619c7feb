/*
 * Turns WebDAV listing entries into flat records. The name is the unescaped last URI segment, and
 * sizes are kept both as bytes and as megabytes. Folders get zero sizes and an empty type.
 */
using System;
using WebDav;

namespace BackupManager.API
{
    public class BackupFileEntry
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public bool IsDirectory { get; set; }
        public string Type { get; set; }
        public double FileSize { get; set; }
        public long ContentLength { get; set; }
        public string FileUri { get; set; }

        /// <summary>
        /// Drops one trailing slash first so that a folder yields its own name: "/u/Docs/" gives
        /// "Docs" and "/u/a.txt" gives "a.txt". Text without a slash comes back whole, and any
        /// exception, such as on a null URI, gives an empty string.
        /// </summary>
        public static string GetResourceNameFromUri(string uri)
        {
            try
            {
                if (uri.EndsWith("/"))
                {
                    string trimmed = uri.Substring(0, uri.Length - 1);
                    return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
                }
                else
                {
                    return uri.Substring(uri.LastIndexOf('/') + 1);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static BackupFileEntry FromWebDavResource(WebDavResource resource)
        {
            // FileSize is the byte count divided by 1024 twice and rounded to two decimals, so
            // 1572864 bytes gives 1.5. Escaped names are decoded, so "My%20File.txt" becomes "My
            // File.txt".
            return new BackupFileEntry()
            {
                FileUri = resource.Uri,
                Name = Uri.UnescapeDataString(GetResourceNameFromUri(resource.Uri)),
                IsDirectory = resource.IsCollection,
                FileSize = resource.IsCollection ? 0 : Math.Round(resource.ContentLength.Value / 1024.0 / 1024.0, 2),
                ContentLength = resource.IsCollection ? 0 : resource.ContentLength.Value,
                Date = resource.LastModifiedDate.Value,
                Type = resource.IsCollection ? "": resource.ContentType
            };
        }
    }
}
