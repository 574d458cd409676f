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
                // Existing files are overwritten; the target folders must already exist, since
                // ExtractToFile creates none.
                entry.ExtractToFile(destinationPath, true);
            }
        }
    }
}
