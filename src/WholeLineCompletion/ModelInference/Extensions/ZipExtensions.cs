namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference.Extensions
{
    using System;
    using System.IO;
    using System.IO.Compression;

    public static class ZipExtensions
    {
        public static void ExtractZipWithOverwrite(this ZipArchive archive, string outputPath)
        {
            var resolvedDestinationPath = Path.GetFullPath(outputPath + Path.DirectorySeparatorChar);
            foreach (var entry in archive.Entries)
            {
                // Every entry is checked first, so an entry resolving outside the output folder
                // aborts before any file is written.
                if (!Path.GetFullPath(Path.Combine(outputPath, entry.FullName)).StartsWith(resolvedDestinationPath, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("destinationPath does not start with the outputPath");
                }
            }

            foreach (var entry in archive.Entries)
            {
                var destinationPath = Path.GetFullPath(Path.Combine(outputPath, entry.FullName));
                // Existing files are overwritten. A folder entry (one with no file name) is
                // created as a folder, and each file's folder is created before it is written.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destinationPath);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                entry.ExtractToFile(destinationPath, true);
            }
        }
    }
}
