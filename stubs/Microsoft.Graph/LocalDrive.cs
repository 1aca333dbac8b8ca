// Stand-in for the Microsoft.Graph 3.x client library: the drive that its requests work on, a
// local folder named by the environment variable GRAPH_DRIVE_FOLDER. An item's id is its path from
// that folder ("root" for the folder itself). Errors are thrown as the service's answers are: 404
// for a missing item, 409 for a name in use, 400 for a request it cannot carry out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Microsoft.Graph
{
    internal static class LocalDrive
    {
        internal const string RootId = "root";
        private const string RootPath = "/drive/root:";

        private static string DriveFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("GRAPH_DRIVE_FOLDER");
                if (string.IsNullOrEmpty(folder)) throw new InvalidOperationException("GRAPH_DRIVE_FOLDER must name the folder that stands for the drive");
                return folder;
            }
        }

        internal static string ToRelative(string id) => id == RootId ? string.Empty : id;

        internal static string ToId(string relative) => relative.Length == 0 ? RootId : relative;

        internal static string Combine(string relative, string path)
            => string.Join("/", (relative + "/" + path).Split('/', StringSplitOptions.RemoveEmptyEntries));

        private static string Parent(string relative)
        {
            var slash = relative.LastIndexOf('/');
            return slash < 0 ? string.Empty : relative.Substring(0, slash);
        }

        private static string Full(string relative) => Path.Combine(DriveFolder, relative.Replace('/', Path.DirectorySeparatorChar));

        private static HttpRequestException Error(HttpStatusCode status, string message) => new HttpRequestException(message, null, status);

        private static string Existing(string id)
        {
            var relative = ToRelative(id);
            var full = Full(relative);
            if (!File.Exists(full) && !Directory.Exists(full))
                throw Error(HttpStatusCode.NotFound, $"Code: itemNotFound. The resource could not be found: /{relative}");
            return relative;
        }

        private static string ExistingFolder(string id)
        {
            var relative = Existing(id);
            if (!Directory.Exists(Full(relative))) throw Error(HttpStatusCode.BadRequest, $"Code: invalidRequest. Not a folder: /{relative}");
            return relative;
        }

        private static void EnsureFree(string relative)
        {
            if (File.Exists(Full(relative)) || Directory.Exists(Full(relative)))
                throw Error(HttpStatusCode.Conflict, $"Code: nameAlreadyExists. The name is already in use: /{relative}");
        }

        /// <summary>
        /// expand as Graph takes it, e.g. "thumbnails,children($expand=thumbnails)".
        /// </summary>
        internal static DriveItem Get(string id, string expand)
        {
            const string childThumbnails = "children($expand=thumbnails)";
            return ToItem(Existing(id), expand.Contains("children"), expand.Contains(childThumbnails), expand.Replace(childThumbnails, "").Contains("thumbnails"));
        }

        private static DriveItem ToItem(string relative, bool children = false, bool childThumbnails = false, bool thumbnails = false)
        {
            var full = Full(relative);
            var isFolder = Directory.Exists(full);
            var parent = Parent(relative);
            var item = new DriveItem
            {
                Id = ToId(relative),
                Name = relative.Length == 0 ? RootId : Path.GetFileName(full),
                Folder = isFolder ? new Folder() : null,
                ParentReference = relative.Length == 0 ? null : new ItemReference { Id = ToId(parent), Path = RootPath + (parent.Length == 0 ? "" : "/" + parent) }
            };
            if (children && isFolder)
            {
                // Every entry goes into CurrentPage with no next page, whereas the Graph service
                // splits a long listing of children into pages.
                item.Children = new DriveItemChildrenCollectionPage
                {
                    CurrentPage = Directory.EnumerateFileSystemEntries(full).Order()
                        .Select(entry => ToItem(Combine(relative, Path.GetFileName(entry)), thumbnails: childThumbnails)).ToList()
                };
            }
            if (thumbnails) item.Thumbnails = Thumbnails(item.Id);
            return item;
        }

        internal static DriveItem Update(string id, DriveItem changes)
        {
            var relative = Existing(id);
            var parent = changes.ParentReference?.Id != null ? ExistingFolder(changes.ParentReference.Id) : Parent(relative);
            var target = Combine(parent, changes.Name ?? Path.GetFileName(Full(relative)));
            if (target != relative)
            {
                EnsureFree(target);
                if (Directory.Exists(Full(relative))) Directory.Move(Full(relative), Full(target));
                else File.Move(Full(relative), Full(target));
            }
            return ToItem(target);
        }

        internal static DriveItem Copy(string id, string name, ItemReference parentReference)
        {
            var relative = Existing(id);
            var parent = parentReference?.Id != null ? ExistingFolder(parentReference.Id) : Parent(relative);
            var target = Combine(parent, name ?? Path.GetFileName(Full(relative)));
            EnsureFree(target);
            // The copy is made at once and the new item returned; the service instead copies in
            // the background and answers 202 Accepted with a URL to watch.
            CopyEntry(Full(relative), Full(target));
            return ToItem(target);
        }

        private static void CopyEntry(string source, string target)
        {
            if (File.Exists(source))
            {
                File.Copy(source, target);
                return;
            }
            Directory.CreateDirectory(target);
            foreach (var entry in Directory.GetFileSystemEntries(source)) CopyEntry(entry, Path.Combine(target, Path.GetFileName(entry)));
        }

        internal static void Delete(string id)
        {
            var full = Full(Existing(id));
            if (Directory.Exists(full)) Directory.Delete(full, true);
            else File.Delete(full);
        }

        internal static Stream Read(string id)
        {
            var full = Full(Existing(id));
            if (Directory.Exists(full)) throw Error(HttpStatusCode.BadRequest, "Code: invalidRequest. A folder has no content");
            return File.OpenRead(full);
        }

        internal static DriveItem Write(string id, Stream content)
        {
            var relative = ToRelative(id);
            ExistingFolder(ToId(Parent(relative)));
            if (relative.Length == 0 || Directory.Exists(Full(relative)))
                throw Error(HttpStatusCode.Conflict, $"Code: nameAlreadyExists. A folder has that name: /{relative}");
            using (var file = File.Create(Full(relative)))
            {
                content.CopyTo(file);
            }
            return ToItem(relative);
        }

        internal static DriveItem AddFolder(string id, DriveItem folder)
        {
            var parent = ExistingFolder(id);
            if (folder.Folder == null || string.IsNullOrEmpty(folder.Name))
                throw Error(HttpStatusCode.BadRequest, "Code: invalidRequest. Only a folder with a name can be added");
            var relative = Combine(parent, folder.Name);
            EnsureFree(relative);
            Directory.CreateDirectory(Full(relative));
            return ToItem(relative);
        }

        internal static Permission CreateLink(string id, string type, string scope, DateTimeOffset? expirationDateTime)
        {
            var relative = Existing(id);
            if (type != "view" && type != "edit" && type != "embed")
                throw Error(HttpStatusCode.BadRequest, $"Code: invalidRequest. Unknown link type: {type}");
            // WebUrl is a file URI of the local path, where the service gives a web link to the
            // item.
            var webUrl = new Uri(Full(relative)).AbsoluteUri;
            return new Permission
            {
                Id = Guid.NewGuid().ToString("N"),
                // The shares API's form of a sharing URL: "u!" and the URL in unpadded base64url.
                ShareId = "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(webUrl)).TrimEnd('=').Replace('/', '_').Replace('+', '-'),
                Roles = new[] { type == "edit" ? "write" : "read" },
                ExpirationDateTime = expirationDateTime,
                Link = new SharingLink { Type = type, Scope = scope ?? "anonymous", WebUrl = webUrl }
            };
        }

        /// <summary>
        /// For a file one set, each size pointing at the file itself; a folder has none.
        /// </summary>
        internal static IList<ThumbnailSet> Thumbnails(string id)
        {
            var full = Full(Existing(id));
            if (Directory.Exists(full)) return new List<ThumbnailSet>();
            var url = new Uri(full).AbsoluteUri;
            // Every size carries the file's own URL with Height and Width left null, whereas the
            // service gives generated images along with their dimensions.
            return new List<ThumbnailSet> { new ThumbnailSet { Id = "0", Large = new Thumbnail { Url = url }, Medium = new Thumbnail { Url = url }, Small = new Thumbnail { Url = url } } };
        }
    }
}
