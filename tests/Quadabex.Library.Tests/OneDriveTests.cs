/*
 * Exercises OneDriveApiService against a drive that lives in a temporary folder. The constructor
 * builds a small tree with folders a and d and the file a/b.txt, and points GRAPH_DRIVE_FOLDER at
 * it. It also initialises the auth model and writes a token file that is valid for an hour. Each
 * test signs in first, so the service picks up that token, then checks its drive operations by
 * looking at the folder directly. Dispose removes the token file and the whole temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Quadabex.Library.Tests
{
    /// <summary>
    /// The OneDrive service on the Graph stand-in, whose drive is a folder of the test's own. Sign-in
    /// starts behind the identity platform, from the token file an earlier sign-in leaves.
    /// </summary>
    public class OneDriveTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own drive folder and
        /// Dispose removes only that one.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));
        private readonly string _drive;
        private readonly OneDriveApiService _service = new OneDriveApiService();

        public OneDriveTests()
        {
            _drive = Path.Combine(_folder, "drive");
            Directory.CreateDirectory(Path.Combine(_drive, "a"));
            Directory.CreateDirectory(Path.Combine(_drive, "d"));
            File.WriteAllText(Path.Combine(_drive, "a", "b.txt"), "bee");
            // Uploads made by the tests are read back from this folder, which shows the service
            // works on the tree built above.
            Environment.SetEnvironmentVariable("GRAPH_DRIVE_FOLDER", _drive);
            // The token file path used below and in Dispose comes from
            // OneDriveAuthService.AccessTokenFile, after this setup call.
            OneDriveAuthService.InitializeOneDriveModel("00000000-0000-0000-0000-000000000001", new[] { "Files.ReadWrite.All" },
                OneDriveAuthService.ClientTypes.Consumer, null, true);
            // An expiry one hour ahead lets SignIn in each test restore "token-1" without
            // contacting the identity platform; one test overwrites the file with an expired
            // token.
            WriteTokenFile("token-1", DateTimeOffset.Now.AddHours(1));
        }

        public void Dispose()
        {
            // The token file path does not depend on _folder, so the file is deleted on its own
            // before the folder.
            File.Delete(OneDriveAuthService.AccessTokenFile);
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The :O format writes a round-trip timestamp with its offset, and the doubled braces in
        /// the interpolated string produce literal JSON braces.
        /// </summary>
        private static void WriteTokenFile(string token, DateTimeOffset expiration) =>
            File.WriteAllText(OneDriveAuthService.AccessTokenFile, $"{{\"TokenForUser\":\"{token}\",\"Expiration\":\"{expiration:O}\"}}");

        /// <summary>
        /// Maps a drive-relative path to its place in the temporary folder, so results can be
        /// checked on disk.
        /// </summary>
        private string Drive(string path) => Path.Combine(_drive, path);

        [Fact]
        public void SignInRestoresTheTokenFileAndSignOutClearsIt()
        {
            _service.SignIn().Wait();

            Assert.Equal("token-1", _service.AccessToken);
            // The display name reported for the signed-in user is the local account name.
            Assert.Equal(Environment.UserName, _service.GetUserInfoAsync().Result.DisplayName);

            _service.SignOut().Wait();
            Assert.False(File.Exists(OneDriveAuthService.AccessTokenFile));
            // With no token the request goes to the identity platform, which cannot be reached here.
            Assert.ThrowsAny<Exception>(() => _service.GetUserInfoAsync().Result);
        }

        [Fact]
        public void SignInWithoutAValidTokenFileGoesToTheIdentityPlatform()
        {
            // An expiry one minute in the past makes the token invalid, so SignIn falls through to
            // the identity platform and fails. Deleting the file gives the same failure.
            WriteTokenFile("old", DateTimeOffset.Now.AddMinutes(-1));
            Assert.ThrowsAny<Exception>(() => _service.SignIn().Wait());

            File.Delete(OneDriveAuthService.AccessTokenFile);
            Assert.ThrowsAny<Exception>(() => _service.SignIn().Wait());
        }

        [Fact]
        public void ItemsByPathAndById()
        {
            _service.SignIn().Wait();

            // Both null and the empty string resolve to the root item, whose Id is "root".
            Assert.Equal("root", _service.GetPath(null).Id);
            Assert.Equal("root", _service.GetPathAsync("").Result.Id);
            var file = _service.GetPath("a/b.txt");
            // GetParentPath gives "/a" for a file inside folder a and "" for an item directly
            // under the root.
            Assert.Equal(("b.txt", "/a", false), (file.Name, file.GetParentPath(), file.IsFolder()));
            Assert.Equal("", _service.GetPath("a").GetParentPath());
            Assert.True(_service.Exists("a"));
            Assert.False(_service.ExistsAsync("a/none.txt").Result);

            // GetPathExpanded fills Children. The root lists a and then d, and the first child
            // carries thumbnails.
            var root = _service.GetPathExpanded(null);
            Assert.Equal(new[] { "a", "d" }, root.Children.CurrentPage.Select(c => c.Name));
            Assert.NotNull(root.Children.CurrentPage[0].Thumbnails);
            // A child's Id can be passed back to GetFolderFromId; folder a has children because it
            // holds b.txt.
            var folder = _service.GetFolderFromId(root.Children.CurrentPage[0].Id);
            Assert.True(folder.HasChildren());
            Assert.Equal("b.txt", _service.GetPathExpandedAsync("a").Result.Children.CurrentPage.Single().Name);

            // The search ignores case, since "B.TXT" finds b.txt. Item Ids are drive-relative
            // paths such as "a/b.txt".
            Assert.Equal(new[] { "a/b.txt" }, _service.SearchAsync("B.TXT").Result.Select(i => i.Id));
            Assert.Empty(_service.SearchAsync("missing").Result);
        }

        [Fact]
        public void UploadAndDownload()
        {
            _service.SignIn().Wait();
            var local = Path.Combine(_folder, "local.txt");
            File.WriteAllText(local, "from a file");

            // Uploads work from a local path or from a stream, and each result is then read
            // straight from the backing folder.
            Assert.True(_service.UploadFile("a/up.txt", local).Success);
            Assert.True(_service.UploadFileAsync("d/stream.txt", new MemoryStream(Encoding.UTF8.GetBytes("from a stream"))).Result.Success);
            Assert.Equal("from a file", File.ReadAllText(Drive("a/up.txt")));
            Assert.Equal("from a stream", File.ReadAllText(Drive("d/stream.txt")));

            var downloaded = Path.Combine(_folder, "down.txt");
            Assert.True(_service.DownloadFile("a/b.txt", downloaded).Success);
            Assert.Equal("bee", File.ReadAllText(downloaded));

            // A missing local source file gives a result with Error set and a message, rather than
            // an exception.
            var missing = _service.UploadFile("a/x.txt", Path.Combine(_folder, "none.txt"));
            Assert.True(missing.Error);
            Assert.NotNull(missing.ErrorMessage);
            // A null DriveItem is rejected with exactly this message.
            Assert.Equal("The file to download to empty", _service.DownloadFileAsync((Microsoft.Graph.DriveItem)null, downloaded).Result.ErrorMessage);
        }

        [Fact]
        public void FoldersAreCreatedOneOrAlongAPath()
        {
            _service.SignIn().Wait();

            // Creating the same folder a second time gives a result with Error set.
            Assert.True(_service.CreateFolder("a", "new").Success);
            Assert.True(Directory.Exists(Drive("a/new")));
            Assert.True(_service.CreateFolderAsync("a", "new").Result.Error);

            // For x/y/z.txt the folders x and y are created but no folder named z.txt. A later
            // call on x/y, which already exists, reports a message starting "Folder is available".
            Assert.True(_service.CreateFolderPath("x/y/z.txt").Success);
            Assert.True(Directory.Exists(Drive("x/y")));
            Assert.False(Directory.Exists(Drive("x/y/z.txt")));
            Assert.StartsWith("Folder is available", _service.CreateFolderPathAsync("x/y").Result.Message);
        }

        [Fact]
        public void RenameMoveCopyAndDelete()
        {
            _service.SignIn().Wait();

            // Each step works on the item left by the step before: b.txt is renamed to c.txt,
            // moved into d, then copied back into a as copy.txt.
            Assert.True(_service.RenameItem("a/b.txt", "c.txt", true).Success);
            Assert.True(File.Exists(Drive("a/c.txt")));
            Assert.True(_service.MoveItemAsync("a/c.txt", "d", true).Result.Success);
            Assert.True(File.Exists(Drive("d/c.txt")));
            Assert.True(_service.CopyItem("d/c.txt", "a", "copy.txt", true).Success);
            // Copying folder d into a copies its contents too, which gives a/d/c.txt.
            Assert.True(_service.CopyItemAsync("d", "a").Result.Success);
            Assert.Equal("bee", File.ReadAllText(Drive("a/copy.txt")));
            Assert.Equal("bee", File.ReadAllText(Drive("a/d/c.txt")));

            // Deleting a folder that still holds a file removes it together with its contents.
            Assert.True(_service.Delete("d").Success);
            Assert.False(Directory.Exists(Drive("d")));
            // A missing item or a null item makes rename, move and delete report Error instead of
            // throwing.
            Assert.True(_service.RenameItemAsync("a/none.txt", "n.txt").Result.Error);
            Assert.True(_service.MoveItem("a/none.txt", "a").Error);
            Assert.True(_service.DeleteAsync((Microsoft.Graph.DriveItem)null).Result.Error);
        }

        [Fact]
        public void ShareLinksAndThumbnails()
        {
            _service.SignIn().Wait();
            // Both share-link WebUrl and the large thumbnail Url are the file URI of the backing
            // file.
            var fileUri = new Uri(Drive("a/b.txt")).AbsoluteUri;

            // With no options the link is a view link with anonymous scope and a single read role.
            var view = _service.CreateShareLink("a/b.txt").Result;
            Assert.Equal(("view", "anonymous", fileUri, "read"), (view.Type, view.Scope, view.WebUrl, view.Roles.Single()));
            var expires = DateTimeOffset.Now.AddDays(1);
            // An edit link gets the single role write and keeps the scope and expiration it was
            // given.
            var edit = _service.CreateShareLink("a/b.txt", "edit", "organization", expires).Result;
            Assert.Equal(("edit", "organization", "write", expires), (edit.Type, edit.Scope, edit.Roles.Single(), edit.ExpirationDate));

            Assert.Equal(fileUri, _service.GetThumbnails("a/b.txt").Large.Url);
            // A folder still returns a thumbnail set, but its Small Url is null.
            Assert.Null(_service.GetThumbnails("a").Small.Url);
        }
    }
}
