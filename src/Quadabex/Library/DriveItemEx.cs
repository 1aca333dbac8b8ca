using System.Linq;
using Microsoft.Graph;

namespace Quadabex.Library
{
    public static class DriveItemEx
    {
        private const string RootPath = "/drive/root:";

        public static bool IsFolder(this DriveItem item) => item.Folder != null;

        public static bool HasChildren(this DriveItem item) => item.Children?.CurrentPage?.Any() == true;

        /// <summary>
        /// The parent's path from the drive's root: "" for an item in the root, "/a/b" below it.
        /// </summary>
        public static string GetParentPath(this DriveItem item)
        {
            var path = item.ParentReference?.Path ?? string.Empty;
            return path.StartsWith(RootPath) ? path.Substring(RootPath.Length) : path;
        }
    }
}
