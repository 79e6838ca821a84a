/*
 * Turns user-supplied paths into PreparedSendFile entries: existing files pass through as they
 * are, folders are zipped into the temp directory as temporary files, and any other path is
 * skipped. Each Prepare call first deletes ZIPs in the temp directory unmodified for over two
 * days, ignoring any errors. Returned temporary entries own their archives, so the caller disposes
 * them to remove the ZIPs; if zipping fails midway, the archives made so far are disposed before
 * the exception propagates.
 */
using System.IO.Compression;
using ZendeLia.Sender.Core.Models;

namespace ZendeLia.Sender.Core.Services;

public sealed class FilePreparationService
{
    private readonly AppPaths _paths;

    public FilePreparationService(AppPaths paths)
    {
        _paths = paths;
    }

    public IReadOnlyList<PreparedSendFile> Prepare(IEnumerable<string> paths)
    {
        CleanupOldTempFiles();
        var prepared = new List<PreparedSendFile>();
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            // Strips surrounding whitespace, then double quotes, so a pasted "report.pdf" becomes
            // report.pdf; whitespace inside the quotes remains.
            var normalizedPath = path.Trim().Trim('"');
            if (File.Exists(normalizedPath))
            {
                prepared.Add(new PreparedSendFile
                {
                    Path = normalizedPath,
                    DisplayName = Path.GetFileName(normalizedPath),
                    Size = new FileInfo(normalizedPath).Length
                });
                continue;
            }

            if (Directory.Exists(normalizedPath))
            {
                var folderName = new DirectoryInfo(normalizedPath).Name;
                // The name is the sanitized folder name plus a UTC timestamp to the second, so a
                // folder Docs gives Docs-yyyyMMddHHmmss.zip.
                var zipName = $"{SanitizeName(folderName)}-{DateTime.UtcNow:yyyyMMddHHmmss}";
                var zipPath = Path.Combine(_paths.TempDirectory, $"{zipName}.zip");
                // A folder of the same name prepared earlier in this call keeps its archive; this
                // one gets a numbered name.
                for (var number = 2; prepared.Any(file => file.Path == zipPath); number++)
                {
                    zipPath = Path.Combine(_paths.TempDirectory, $"{zipName}-{number}.zip");
                }

                // A leftover archive with the same name, such as one from an earlier call in the
                // same second, is replaced, because CreateFromDirectory fails when the target
                // exists.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                try
                {
                    // Including the base directory makes every entry start with the folder's own
                    // name.
                    ZipFile.CreateFromDirectory(normalizedPath, zipPath, CompressionLevel.Fastest, includeBaseDirectory: true);
                }
                catch
                {
                    // The caller gets no list, so archives already made in this call are removed.
                    prepared.ForEach(file => file.Dispose());
                    throw;
                }

                prepared.Add(new PreparedSendFile
                {
                    Path = zipPath,
                    DisplayName = Path.GetFileName(zipPath),
                    Size = new FileInfo(zipPath).Length,
                    IsTemporary = true
                });
            }
        }
        return prepared;
    }

    private void CleanupOldTempFiles()
    {
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-2);
            foreach (var file in Directory.EnumerateFiles(_paths.TempDirectory, "*.zip"))
            {
                var info = new FileInfo(file);
                if (info.LastWriteTimeUtc < cutoff)
                {
                    info.Delete();
                }
            }
        }
        catch
        {
            // Temporary ZIP cleanup must never prevent the user from sending files.
        }
    }

    private static string SanitizeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var value = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(value) ? "folder" : value;
    }
}
