namespace Quadabex.Library.Extended.Helpers;
using Ionic.Zip;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using ICSharpCode.SharpZipLib.BZip2;

using ZipFile = Ionic.Zip.ZipFile;

/// <summary>
/// Output folders are named after the archive without its extension and sit beside it; any existing
/// folder of that name is deleted first.
/// </summary>
public class IoHelperExtended
{
    /// <summary>
    /// Does a recursive compression on a given path to a specified zip file.
    /// </summary>
    /// <param name="sourceFolder">Folder path to compress</param>
    /// <param name="zipFilePath">Path to .zip file to create.</param>
    /// <param name="password">password to encrypt</param>
    public static void CompressFolder( string sourceFolder, string zipFilePath, string password)
    {
        // With no password the plain IoHelper compression is used, giving an unencrypted zip.
        if (password.IsEmpty())
        {
            IoHelper.CompressFolder(sourceFolder, zipFilePath);
            return;
        }
        PjUtility.Runtime.Logger.Log($"Compressing {sourceFolder} to {zipFilePath}");
        using ZipFile zip = new();
        // AES-256 instead of the default legacy zip encryption, which is easily broken.
        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
        zip.Password = password;
        // Favours speed over size.
        zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed;
        zip.AddDirectory(sourceFolder);
        zip.Save(zipFilePath);
    }

    public static IEnumerable<string> CompressedFileEntries( string zipFilePath)
    {
        // A missing file, or an extension without "zip" in it (in any case), gives an empty list
        // instead of an exception.
        if (!File.Exists(zipFilePath)) return Enumerable.Empty<string>();
        if (!Path.GetExtension(zipFilePath).Contains("zip", StringComparison.OrdinalIgnoreCase)) return Enumerable.Empty<string>();
        using var zip = ZipFile.Read(zipFilePath);
        return zip.EntryFileNames;
    }

    public static string DeCompress( string zipfile, string password)
    {
        // For example, C:\in\data.zip extracts to C:\in\data.
        var outFolder = Path.Combine(Path.GetDirectoryName(zipfile), Path.GetFileNameWithoutExtension(zipfile));

        // Removes earlier output so that files left from a previous run do not mix with the new
        // ones.
        IoHelper.RecursiveDeleteFolder(outFolder);
        PjUtility.Runtime.Logger.Log("Extracting zip contents " + zipfile + " to " + outFolder);
        using ( var zip = ZipFile.Read(zipfile))
        {
            zip.Password = password;
            // Files already at the target are overwritten without asking.
            zip.ExtractAll(outFolder, ExtractExistingFileAction.OverwriteSilently);
        }

        return outFolder;
    }

    /// <summary>
    /// The single decompressed stream is written to a file at the outFolder path, not into a
    /// folder.
    /// </summary>
    public static string DeCompressFileBz2( string zipfile)
    {
        var outFolder = Path.Combine(Path.GetDirectoryName(zipfile), Path.GetFileNameWithoutExtension(zipfile));
        IoHelper.RecursiveDeleteFolder(outFolder);

        using FileStream fs = new(zipfile, FileMode.Open);
        using FileStream outfile = new(outFolder, FileMode.Create);
        try
        {
            // Decompression errors are logged and rethrown, so no incomplete output is returned as
            // a result.
            BZip2.Decompress(fs, outfile, isStreamOwner: true);

        }
        catch (Exception ex) { PjUtility.Log(ex.Message); throw; }
        return outFolder;
    }

    public static string DeCompressFileGz( string zipfile)
    {
        var outFolder = Path.Combine(Path.GetDirectoryName(zipfile), Path.GetFileNameWithoutExtension(zipfile));
        IoHelper.RecursiveDeleteFolder(outFolder);

        PjUtility.Runtime.Logger.Log("Extracting zip contents " + zipfile + " to " + outFolder);

        using FileStream inStream = new(zipfile, FileMode.Open);
        using GZipStream gzStream = new(inStream, CompressionMode.Decompress);
        using FileStream outFile = new(outFolder, FileMode.Create);
        // Like bz2, the result is a single file named after the archive without .gz.
        gzStream.CopyTo(outFile); // .NET 4 or higher only
        return outFolder;
    }

    public static string DeCompress( string zipfile)
    {
        // The extension check ignores case, so .GZ and .Bz2 also route to the stream
        // decompressors.
        if (Path.GetExtension(zipfile).EqualsIgnoreCase(".gz"))
            return DeCompressFileGz(zipfile);
        else if (Path.GetExtension(zipfile).EqualsIgnoreCase(".bz2"))
            return DeCompressFileBz2(zipfile);

        var outFolder = Path.Combine(Path.GetDirectoryName(zipfile), Path.GetFileNameWithoutExtension(zipfile));

        IoHelper.RecursiveDeleteFolder(outFolder);
        PjUtility.Runtime.Logger.Log("Extracting zip contents " + zipfile + " to " + outFolder);
        // Any other extension is treated as a zip; extraction throws if a target file already
        // exists.
        System.IO.Compression.ZipFile.ExtractToDirectory(zipfile, outFolder);
        return outFolder;
    }
}
