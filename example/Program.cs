// Example: an app database, names and a setting, export and import with the id map, encryption, and
// an upload to OneDrive on the Graph stand-in. Usage: dotnet run --project example -- [work folder]
using System;
using System.IO;
using System.Linq;
using Quadabex.Library;
using Quadabex.Library.Mobile.DeviceDependency;
using Quadabex.Library.Mobile.Model;
using Quadabex.Library.Mobile.Sqlite;

var work = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "quadabex-example"));
Directory.CreateDirectory(work);
Directory.SetCurrentDirectory(work);
Console.WriteLine($"Working in {work}");

// The platform's part: Xamarin.Forms started, and the app's database helper registered.
Xamarin.Forms.Device.PlatformServices = new Xamarin.Forms.StandIn.PlatformServices();
Xamarin.Forms.DependencyService.RegisterSingleton<ISqlitHelper>(new FileDatabase(Path.Combine(work, "app.db")));
var app = new ExampleApp();
app.InitializeDatabase();
Console.WriteLine($"App database started: {app.Settings.GetValue("DatabaseVersion")} is its schema version");

foreach (var name in new[] { "Oslo", "Lima", "Kyoto" })
    Console.WriteLine($"Name {name} has id {app.Names.Add(name)}");
app.Settings.Add("Theme", "dark");
Console.WriteLine($"Setting Theme = {app.Settings.GetValue("Theme")}; names read back: {string.Join(", ", app.Names.GetAll().Select(n => $"{n.Id}:{n.Name}"))}");

app.Names.Export(work);
Console.WriteLine($"Exported the names table to {Path.Combine(work, "Names.zip")}");
var second = new ExampleApp(new FileDatabase(Path.Combine(work, "second.db")));
second.InitializeDatabase();
var imported = new NameIdRepository(second._dbHelper, "Names");
imported.Add("Kyoto");
imported.Import(work);
imported.CustomEntityMapperBuilder(work, true);
Console.WriteLine($"Imported into second.db; exported id -> local id: {string.Join(", ", imported._entityMapperBetweenServer.OrderBy(m => m.Key).Select(m => $"{m.Key} -> {m.Value}"))}");

var secret = CryptoHelper.Encrypt("a value to keep");
Console.WriteLine($"Encrypted \"a value to keep\" to {secret}; decrypted: {CryptoHelper.Decrypt(secret)}");

// OneDrive: the drive is the Graph stand-in's folder, and the token file is what an earlier sign-in
// leaves (the identity platform cannot be reached here; the stand-in takes any bearer token).
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GRAPH_DRIVE_FOLDER")))
    Environment.SetEnvironmentVariable("GRAPH_DRIVE_FOLDER", Directory.CreateDirectory(Path.Combine(work, "drive")).FullName);
File.WriteAllText(OneDriveAuthService.AccessTokenFile, $"{{\"TokenForUser\":\"example-token\",\"Expiration\":\"{DateTimeOffset.Now.AddHours(1):O}\"}}");
OneDriveAuthService.InitializeOneDriveModel("00000000-0000-0000-0000-000000000001", new[] { "Files.ReadWrite.All" }, OneDriveAuthService.ClientTypes.Consumer, null, true);
var oneDrive = new OneDriveApiService();
await oneDrive.SignIn();
Console.WriteLine($"Signed in to OneDrive as {(await oneDrive.GetUserInfoAsync()).UserPrincipalName}");
Console.WriteLine((await oneDrive.CreateFolderPathAsync("Backups/Names.zip")).Message);
Console.WriteLine((await oneDrive.UploadFileAsync("Backups/Names.zip", Path.Combine(work, "Names.zip"))).Message);
Console.WriteLine($"Backups/Names.zip exists on the drive: {await oneDrive.ExistsAsync("Backups/Names.zip")} " +
    $"({Path.Combine(Environment.GetEnvironmentVariable("GRAPH_DRIVE_FOLDER"), "Backups", "Names.zip")})");

/// <summary>
/// The example's platform helper: the database is a plain file, not copied from an asset.
/// </summary>
class FileDatabase : ISqlitHelper
{
    public FileDatabase(string path) => PlatformDatabasePath = path;
    public string PlatformDatabasePath { get; }
    public bool IsDatabaseOnCopyMode => false;
    public long DatabaseFileLength => new FileInfo(PlatformDatabasePath).Length;
    public long DatabaseFileAssetLength => 0;
    public bool ForceCopy { get; set; }
    public bool HasSettingsTable => true;
    public int CurrentVersion => 1;
    public void CopyDatabase() { }
}

/// <summary>
/// The app's database: its settings and a names table.
/// </summary>
class ExampleApp : AppSqliteRepository
{
    public ExampleApp() => Names = Collect();
    public ExampleApp(ISqlitHelper helper) : base(helper) => Names = Collect();

    public NameIdSqliteRepository Names { get; }
    public SettingsSqliteRepository Settings => SettingsRepository;

    private NameIdSqliteRepository Collect()
    {
        var names = new NameIdSqliteRepository(_dbHelper, "Names");
        CollectRepository(names);
        return names;
    }
}
