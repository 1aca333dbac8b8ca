// Stand-in for the Microsoft.Graph 3.x client library: the models that the OneDrive service
// reads and writes, with only the members it uses. See GraphServiceClient.cs.
using System;
using System.Collections.Generic;

namespace Microsoft.Graph
{
    public class User
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
        public string MobilePhone { get; set; }
    }

    public class DriveItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Set for folders only.</summary>
        public Folder Folder { get; set; }
        public ItemReference ParentReference { get; set; }
        /// <summary>Only when the request expands children.</summary>
        public DriveItemChildrenCollectionPage Children { get; set; }
        /// <summary>Only when the request expands thumbnails.</summary>
        public IList<ThumbnailSet> Thumbnails { get; set; }
    }

    public class Folder
    {
    }

    public class ItemReference
    {
        public string Id { get; set; }
        /// <summary>Graph's form: "/drive/root:" for the root, "/drive/root:/a/b" below it.</summary>
        public string Path { get; set; }
    }

    public class DriveItemChildrenCollectionPage
    {
        public IList<DriveItem> CurrentPage { get; set; }
    }

    public class ThumbnailSet
    {
        public string Id { get; set; }
        public Thumbnail Large { get; set; }
        public Thumbnail Medium { get; set; }
        public Thumbnail Small { get; set; }
    }

    public class Thumbnail
    {
        public int? Height { get; set; }
        public int? Width { get; set; }
        public string Url { get; set; }
    }

    public class Permission
    {
        public string Id { get; set; }
        public string ShareId { get; set; }
        public IEnumerable<string> Roles { get; set; }
        public DateTimeOffset? ExpirationDateTime { get; set; }
        public SharingLink Link { get; set; }
    }

    public class SharingLink
    {
        public string Type { get; set; }
        public string Scope { get; set; }
        public string WebUrl { get; set; }
    }
}
