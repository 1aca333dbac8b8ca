using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Quadabex.Library
{
    /// <summary>
    /// OneDrive Service
    /// </summary>
    public class OneDriveApiService : OneDriveAuthService
    {
        /// <summary>
        /// Gets the user information.
        /// </summary>
        /// <returns></returns>
        public async Task<UserInformationModel> GetUserInfoAsync()
        {
            // Only the listed profile fields are copied into the returned model.
            var user = await GraphClient.Me.Request().GetAsync();

            var model = new UserInformationModel()
            {
                Id = user.Id,
                DisplayName = user.DisplayName,
                GivenName = user.GivenName,
                Surname = user.Surname,
                UserPrincipalName = user.UserPrincipalName,
                MobileNumber = user.MobilePhone
            };

            return model;
        }
        /// <summary>
        /// Gets the expanded path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public DriveItem GetPathExpanded(string path)
        {
            // This blocks on the async call. Failures arrive wrapped in an AggregateException
            // rather than as the original exception.
            return GetPathExpandedAsync(path).Result;
        }


        /// <summary>
        /// Gets the expanded path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public async Task<DriveItem> GetPathExpandedAsync(string path)
        {
            // Consumer drives also expand the thumbnails of each child, while business drives
            // expand only the children.
            var expand = ClientType == ClientTypes.Consumer ? "thumbnails,children($expand=thumbnails)" : "thumbnails,children";

            // Null means the drive root. An empty string is not null and goes to ItemWithPath("/")
            // instead.
            if (path == null)
                return await GraphClient.Drive.Root.Request().Expand(expand).GetAsync();

            // A leading slash is prepended here, whereas GetPathAsync passes the path unchanged.
            return await GraphClient.Drive.Root.ItemWithPath('/' + path).Request().Expand(expand).GetAsync();
        }

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public DriveItem GetPath(string path)
        {
            return GetPathAsync(path).Result;
        }
        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public async Task<DriveItem> GetPathAsync(string path)
        {
            // Both null and empty resolve to the drive root.
            if (path == null || StringEx.IsEmpty(path))
                return await GraphClient.Drive.Root.Request().GetAsync();

            return await GraphClient.Drive.Root.ItemWithPath(path).Request().GetAsync();
        }

        /// <summary>
        /// Creates the share link.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="shareType">Type of the share. View (default) or Edit</param>
        /// <param name="scope">Scope available for sharing  - anonymous {default}, organization </param>
        /// <param name="expirationDateTime">Link expires in</param>
        /// <param name="password">Only available for personal accounts - https://docs.microsoft.com/en-us/graph/api/driveitem-createlink?view=graph-rest-1.0&tabs=http#permissions</param>
        /// <returns></returns>
        public async Task<FilePermission> CreateShareLink(string path, string shareType = "view", string scope = null, DateTimeOffset? expirationDateTime = null, string password = null)
        {
            // shareType is "view" or "edit". A null scope or expiration leaves the choice to the
            // service.
            var permission = await GraphClient.Drive.Root.ItemWithPath(path).CreateLink(shareType, scope, expirationDateTime, password).Request().PostAsync();

            // The code reads permission.Link directly, so it relies on a link being returned for a
            // create-link call.
            var model = new FilePermission()
            {
                Id = permission.Id,
                ShareId = permission.ShareId,
                Roles = permission.Roles,
                ExpirationDate = permission.ExpirationDateTime,
                Scope = permission.Link.Scope,
                Type = permission.Link.Type,
                WebUrl = permission.Link.WebUrl
            };

            return model;
        }

        /// <summary>
        /// Online permission to access a file
        /// </summary>
        public class FilePermission
        {
            public string Id { get; set; }
            /// <summary>
            /// A unique token that can be used to access this shared item via the shares API.
            /// </summary>
            public string ShareId { get; set; }
            /// <summary>
            /// 	For link type permissions, the roles that are available for someone who uses this link. Possible selections are View or Edit
            /// </summary>
            public IEnumerable<string> Roles { get; set; }
            /// <summary>
            /// Indicates the expiration time of the permission
            /// </summary>
            public DateTimeOffset? ExpirationDate { get; set; }

            /// <summary>
            /// For link type permissions, the scope of the link represented by this permission. Either anonymous or organization
            /// </summary>
            public string Scope { get; set; }
            /// <summary>
            /// For link type permissions, the type of the link represented by this permission. e.g. view, edit
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// For link type permissions, the actual URL of the link.
            /// </summary>
            public string WebUrl { get; set; }
        }
        /// <summary>
        /// Thumbnails for this item
        /// </summary>
        public class Thumbnails
        {

            public Thumbnail Large { get; set; }
            public Thumbnail Medium { get; set; }
            public Thumbnail Small { get; set; }
        }
        /// <summary>
        /// Size of the thumbnails
        /// </summary>
        public class Thumbnail
        {

            public int? Height { get; set; }
            public int? Width { get; set; }
            public string Url { get; set; }
        }

        /// <summary>
        /// Returns the list of thumbnail for a path - this represents preview image - please <a href=" https://docs.microsoft.com/en-us/graph/api/driveitem-list-thumbnails?view=graph-rest-1.0&tabs=http">check</a>
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public Thumbnails GetThumbnails(string path)
        {
            // This blocks on the request. Only the first thumbnail set is used; an item with no
            // thumbnails, or without one of the sizes, gives empty sizes.
            var items = GraphClient.Drive.Root.ItemWithPath(path).Thumbnails.Request().GetAsync().Result;

            var model = new Thumbnails()
            {
                Large = new Thumbnail()
                {
                    Height = items?.FirstOrDefault()?.Large?.Height,
                    Width = items?.FirstOrDefault()?.Large?.Width,
                    Url = items?.FirstOrDefault()?.Large?.Url
                },
                Medium = new Thumbnail()
                {
                    Height = items?.FirstOrDefault()?.Medium?.Height,
                    Width = items?.FirstOrDefault()?.Medium?.Width,
                    Url = items?.FirstOrDefault()?.Medium?.Url
                },
                Small = new Thumbnail()
                {
                    Height = items?.FirstOrDefault()?.Small?.Height,
                    Width = items?.FirstOrDefault()?.Small?.Width,
                    Url = items?.FirstOrDefault()?.Small?.Url
                },
            };

            return model;
        }



        /// <summary>
        /// Gets the path by ID instead the path of path - useful when using filters or search queries
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public DriveItem GetFolderFromId(string id)
        {
            return GetFolderFromIdAsync(id).Result;
        }

        /// <summary>
        /// Ges the item from the identifier asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<DriveItem> GetFolderFromIdAsync(string id)
        {
            // The expand rule matches GetPathExpandedAsync, so results have the same shape whether
            // fetched by path or by id.
            var expand = ClientType == ClientTypes.Consumer ? "thumbnails,children($expand=thumbnails)" : "thumbnails,children";
            return await GraphClient.Drive.Items[id].Request().Expand(expand).GetAsync();
        }

        /// <summary>
        /// Indicates if the sharepoint's item exists
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public bool Exists(string path)
        {
            return ExistsAsync(path).Result;
        }

        /// <summary>
        /// Indicates if the sharepoint's item exists
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public async Task<bool> ExistsAsync(string path)
        {
            try
            {
                // Any exception counts as not existing, including authentication and network
                // failures, not only a missing item.
                var item = await GetPathAsync(path);

                return item != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Download a file from onedrive in a specified location
        /// </summary>
        /// <param name="path"> current path in Onedrive</param>
        /// <param name="localPath">path to download file</param>
        /// <returns></returns>
        public CloudReponseMessage DownloadFile(string path, string localPath)
        {
            return DownloadFileAsync(path, localPath).Result;
        }
        /// <summary>
        /// Download a file from onedrive in a specified location
        /// </summary>
        /// <param name="path"> current path in Onedrive</param>
        /// <param name="localPath">path to download file</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> DownloadFileAsync(string path, string localPath)
        {
            var item = await GetPathAsync(path);

            return await DownloadFileAsync(item, localPath);
        }

        /// <summary>
        /// Download a file from onedrive in a specified location
        /// </summary>
        /// <param name="file">current path in Onedrive</param>
        /// <param name="localPath">path to download file</param>
        public async Task<CloudReponseMessage> DownloadFileAsync(DriveItem file, string localPath)
        {
            // A null item returns an error response instead of throwing.
            if (file == null)
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = "The file to download to empty"
                };

            try
            {
                // Content is fetched by item id, so the path has already been resolved to an item.
                using (var stream = await GraphClient.Drive.Items[file.Id].Content.Request().GetAsync())
                {
                    // FileMode.Create overwrites any existing local file at localPath.
                    using (var outputStream = new FileStream(localPath, FileMode.Create))
                    {
                        await stream.CopyToAsync(outputStream);
                    }
                }

                return new CloudReponseMessage()
                {
                    Success = true,
                    Message = "Downloaded " + file.Name + " to " + localPath
                };
            }
            catch (Exception e)
            {
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }

        }

        /// <summary>
        /// Upload a new file to OneDrive
        /// </summary>
        /// <param name="pathInServer">Path + filename where file will be copied to.</param>
        /// <param name="localPath">The local path where the file should be searched.</param>
        /// <returns></returns>
        public CloudReponseMessage UploadFile(string pathInServer, string localPath)
        {
            return UploadFileAsync(pathInServer, localPath).Result;
        }
        /// <summary>
        /// Upload a new file to OneDrive
        /// </summary>
        /// <param name="pathInServer">Path + filename where file will be copied to.</param>
        /// <param name="localPath">The local path where the file should be searched.</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> UploadFileAsync(string pathInServer, string localPath)
        {
            try
            {
                // A missing or locked local file is reported as an error response. The stream is
                // also disposed by the overload it is passed to.
                using (var readStream = new FileStream(localPath, FileMode.Open))
                {
                    return await UploadFileAsync(pathInServer, readStream);
                }
            }
            catch (Exception e)
            {
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }
        }
        /// <summary>
        /// Upload a new file to OneDrive
        /// </summary>
        /// <param name="pathInServer">Path + filename where file will be copied to.</param>
        /// <param name="contentStream">The content to upload.</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> UploadFileAsync(string pathInServer, Stream contentStream)
        {
            try
            {
                // The caller's stream is disposed here once the upload ends, whether it succeeds
                // or fails.
                using (contentStream)
                {

                    // The whole stream is sent in one PUT. UploadChunkSize is not used on this
                    // path.
                    await GraphClient.Drive.Root.ItemWithPath(pathInServer)
                                    .Content.Request()
                                    .PutAsync<DriveItem>(contentStream);


                    return new CloudReponseMessage()
                    {
                        Success = true,
                        Message = "Content uploaded to path " + pathInServer
                    };
                }
            }
            catch (Exception e)
            {
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }
        }

        /// <summary>
        /// Moves the item - file or folder
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="newParentFolderPath">The new parent folder path.</param>
        /// <param name="waitToComplete">if set to <c>true</c> [wait to complete].</param>
        /// <returns></returns>
        public CloudReponseMessage MoveItem(string currentPath, string newParentFolderPath, bool waitToComplete = false)
        {
            return MoveItemAsync(currentPath, newParentFolderPath, waitToComplete).Result;
        }

        /// <summary>
        /// Moves the item - file or folder
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="newParentFolderPath">The new parent folder path.</param>
        /// <param name="waitToComplete">if set to <c>true</c> [wait to complete].</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> MoveItemAsync(string currentPath, string newParentFolderPath, bool waitToComplete = false)
        {
            try
            {
                // Both paths are resolved first. A missing item makes GetPathAsync throw, which
                // becomes an error response.
                var currentItem = await GetPathAsync(currentPath);
                var parentFolder = await GetPathAsync(newParentFolderPath);

                // Only the parent reference is sent, so the item keeps its name.
                var updateItem = new DriveItem
                {
                    ParentReference = new ItemReference
                    {
                        Id = parentFolder.Id
                    }
                };
                await GraphClient.Drive.Items[currentItem.Id].Request().UpdateAsync(updateItem);

                if (waitToComplete)
                {
                    // This polls every 100 ms with no upper limit, until the moved item is found
                    // under its new parent. Thread.Sleep blocks the thread between checks.
                    while (!await ExistsAsync(newParentFolderPath + "/" + currentItem.Name))
                    {
                        Thread.Sleep(100);
                    }
                }

                return new CloudReponseMessage()
                {
                    Success = true,
                    Message = currentPath + " is successfully moved to " + newParentFolderPath
                };
            }
            catch (Exception e)
            {
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }
        }

        /// <summary>
        /// Rename the item - file or folder
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="newName">The new name.</param>
        /// <param name="waitToComplete">if set to <c>true</c> [wait to complete].</param>
        /// <returns></returns>
        public CloudReponseMessage RenameItem(string currentPath, string newName, bool waitToComplete = false)
        {
            return RenameItemAsync(currentPath, newName, waitToComplete).Result;
        }

        /// <summary>
        /// Rename the item - file or folder
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="newName">The new name.</param>
        /// <param name="waitToComplete">if set to <c>true</c> [wait to complete].</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> RenameItemAsync(string currentPath, string newName, bool waitToComplete = false)
        {
            try
            {
                var currentItem = await GetPathAsync(currentPath);

                // Only the name is sent, so the item stays in the same folder.
                var updateItem = new DriveItem
                {
                    Name = newName,
                };

                await GraphClient.Drive.Items[currentItem.Id].Request().UpdateAsync(updateItem);

                if (waitToComplete)
                {
                    // The check is built from the item's parent path plus the new name. It polls
                    // every 100 ms with no limit.
                    while (!await ExistsAsync(currentItem.GetParentPath() + "/" + updateItem.Name))
                    {
                        Thread.Sleep(100);
                    }
                }

                return new CloudReponseMessage()
                {
                    Success = true,
                    Message = currentPath + " is successfully renamed to " + newName
                };
            }
            catch (Exception e)
            {
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }
        }

        /// <summary>
        /// Copy item in a specific location - folder
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="newLocation">The new location.</param>
        /// <param name="newFileName">New name of file or if empty will be the same.</param>
        /// <param name="waitToComplete">if set to <c>true</c> [wait to complete].</param>
        /// <returns></returns>
        public CloudReponseMessage CopyItem(string currentPath, string newLocation, string newFileName = null, bool waitToComplete = false)
        {
            return CopyItemAsync(currentPath, newLocation, newFileName, waitToComplete).Result;
        }

        /// <summary>
        /// Copy item in a specific location - folder
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="newLocation">The new location.</param>
        /// <param name="newFileName">New name of file or if empty will be the same.</param>
        /// <param name="waitToComplete">if set to <c>true</c> [wait to complete].</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> CopyItemAsync(string currentPath, string newLocation, string newFileName = null, bool waitToComplete = false)
        {
            try
            {
                var currentItem = await GetPathAsync(currentPath);
                var newLocationPath = await GetPathAsync(newLocation);

                // A null newFileName keeps the original name for the copy.
                await GraphClient.Drive.Items[currentItem.Id].Copy(newFileName, new ItemReference { Id = newLocationPath.Id }).Request().PostAsync();

                if (waitToComplete)
                {
                    // The check is built from newLocation plus the copy's name and loops every 100 ms
                    // until the item exists.
                    while (!await ExistsAsync(newLocation + "/" + (newFileName ?? currentItem.Name)))
                    {
                        Thread.Sleep(100);
                    }
                }

                return new CloudReponseMessage()
                {
                    Success = true,
                    Message = currentPath + " is successfully copied to " + newLocation + "\\" + newFileName
                };
            }
            catch (Exception e)
            {

                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }

        }

        /// <summary>
        /// Delete the specified item from given path
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public CloudReponseMessage Delete(string path)
        {
            return DeleteAsync(path).Result;
        }

        /// <summary>
        /// Delete the specified item from given path
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> DeleteAsync(string path)
        {
            // Failure to resolve the path is not caught here, so it throws, unlike the item
            // overload, which returns an error response.
            var item = await GetPathAsync(path);

            return await DeleteAsync(item);
        }

        /// <summary>
        /// Delete the specified item from given path
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> DeleteAsync(DriveItem item)
        {
            try
            {
                // The item is deleted by id. A null item throws inside the try and is returned as
                // an error.
                await GraphClient.Drive.Items[item.Id].Request().DeleteAsync();

                return new CloudReponseMessage()
                {
                    Success = true,
                    Message = "Item deleted " + item.Name
                };
            }
            catch (Exception e)
            {
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }
        }

        /// <summary>
        /// Creates a new folder based on a path
        /// </summary>
        /// <param name="pathToParent">The path to parent.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <returns></returns>
        public CloudReponseMessage CreateFolder(string pathToParent, string folderName)
        {
            return CreateFolderAsync(pathToParent, folderName).Result;
        }

        /// <summary>
        /// Creates a new folder based on a path
        /// </summary>
        /// <param name="pathToParent">The path to parent.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> CreateFolderAsync(string pathToParent, string folderName)
        {
            // As with delete, a path that cannot be resolved throws instead of returning an error
            // response.
            var item = await GetPathAsync(pathToParent);

            return await CreateFolderAsync(item, folderName);
        }


        /// <summary>
        /// Creates a new folder based on a path
        /// </summary>
        /// <param name="item">Current item</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> CreateFolderAsync(DriveItem item, string folderName)
        {
            var driveItem = new DriveItem
            {
                Name = folderName,
                Folder = new Folder()
            };

            try
            {
                // The folder is added as a child of the resolved item. A name conflict surfaces as
                // an error response.
                await GraphClient.Drive.Items[item.Id].Children.Request().AddAsync(driveItem);

                return new CloudReponseMessage()
                {
                    Success = true,
                    Message = "New folder created " + item.Name + '/' + folderName
                };
            }
            catch (Exception e)
            {
                return new CloudReponseMessage()
                {
                    Error = true,
                    ErrorMessage = e.Message,
                    ErrorInformation = e
                };
            }
        }

        /// <summary>
        /// Creates the folder path if not exists.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public CloudReponseMessage CreateFolderPath(string path)
        {
            return CreateFolderPathAsync(path).Result;
        }
        /// <summary>
        /// Creates the folder path if not exists.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public async Task<CloudReponseMessage> CreateFolderPathAsync(string path)
        {
            // The path is split on '/' only. For example, "a/b/c.txt" gives "a", "b" and "c.txt".
            var folders = path.Split('/');

            // An extension on the last segment marks it as a file, so that segment is not created
            // as a folder.
            bool endsWithFile = Path.HasExtension(path);

            // If the full path already exists, nothing is created.
            if (await ExistsAsync(path))
                return new CloudReponseMessage()
                {
                    Success = true,
                    Message = "Folder is available in Onedrive: " + path
                };

            var generatePath = "";
            var parentPath = "";
            for (int i = 0; i < folders.Length; i++)
            {
                // parentPath lags one segment behind. On the first pass it is "", which resolves
                // to the root. For example, with "a/b", "b" is created under "a".
                parentPath = generatePath;
                generatePath += StringEx.HasValue(generatePath) ? "/" : "";
                generatePath += folders[i];

                if (endsWithFile && i == folders.Length - 1)
                    continue;

                if (! await ExistsAsync(generatePath))
                {
                    // A failed step is returned as it is, with no success message.
                    var created = await CreateFolderAsync(parentPath, folders[i]);
                    if (created.Error) return created;
                }
            }

            return new CloudReponseMessage()
            {
                Success = true,
                Message = "Folder is created in Onedrive: " + path
            };
        }

        /// <summary>
        /// Search for a specific file or folder
        /// </summary>
        /// <param name="toFind">Text to find in the names of the drive's files and folders, in any case</param>
        /// <returns>The items whose name holds the text</returns>
        public async Task<IEnumerable<DriveItem>> SearchAsync(string toFind)
        {
            // Search recursively for this folder's contents and its children
            List<MyFiles> fileStructure = new List<MyFiles>();
            // The walk starts at the root; the items whose name holds toFind, in any case, are
            // the result.
            await GetStructureAsync(null, fileStructure);
            return fileStructure.Select(f => f.Item).Where(i => i.Name.Contains(toFind, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Backup the structure of all files from a specific source
        /// </summary>
        /// <param name="path">Source path, send it null to get all files</param>
        /// <param name="content">Structure</param>
        /// <returns></returns>
        private async Task GetStructureAsync(string path, List<MyFiles> content)
        {
            DriveItem items;

            // Null starts from the expanded root. Any other value is looked up as an item id, not
            // a path.
            if (path == null)
                items = await GetPathExpandedAsync(path);
            else
                items = await GetFolderFromIdAsync(path);

            if (items.IsFolder())
            {
                //check the folder for children
                if (items.HasChildren())
                {
                    // Only the first page of children that came back with the expanded item is
                    // walked.
                    foreach (var child in items.Children.CurrentPage)
                    {
                        await GetStructureAsync(child.Id, content);
                    }
                }
            }

            // Each item is added after its children, so the list is in post-order with the
            // starting item last.
            content.Add(new MyFiles() { Item = items });
        }


        private class MyFiles
        {
            public DriveItem Item { get; set; }
            public string Path { get; set; }
        }
    }
}
