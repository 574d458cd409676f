/*
 * Checks ExtractZipWithOverwrite on archives built in memory. An entry whose path leads out of the
 * output folder makes the whole extraction fail before anything is written, while folder entries
 * and nested paths create their folders.
 */
namespace ModelInferenceLib.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference.Extensions;
    using Xunit;

    public class ZipExtensionsTests
    {
        [Fact]
        public void EntryIntoASiblingFolderIsRefused()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var output = Directory.CreateDirectory(Path.Combine(folder, "model")).FullName;
            using var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the writer is disposed; disposing the
            // writer completes the archive so it can be read back.
            using (var writer = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                writer.CreateEntry("inside.txt");
                // This entry resolves to model-evil.txt beside the output folder named model. Its
                // full path begins with the same characters as the output path, yet it must still
                // be refused.
                writer.CreateEntry("../model-evil.txt");
            }
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

            Assert.Throws<InvalidOperationException>(() => archive.ExtractZipWithOverwrite(output));

            Assert.False(File.Exists(Path.Combine(folder, "model-evil.txt")));
            // inside.txt comes first in the archive, yet it is not written either.
            Assert.Empty(Directory.GetFileSystemEntries(output));
        }

        [Fact]
        public void FoldersInTheArchiveAreCreated()
        {
            var output = Directory.CreateTempSubdirectory().FullName;
            using var stream = new MemoryStream();
            using (var writer = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                writer.CreateEntry("empty/");
                using var entry = new StreamWriter(writer.CreateEntry("models/vocab.txt").Open());
                entry.Write("a\t0");
            }
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

            archive.ExtractZipWithOverwrite(output);

            Assert.True(Directory.Exists(Path.Combine(output, "empty")));
            Assert.Equal("a\t0", File.ReadAllText(Path.Combine(output, "models", "vocab.txt")));
        }
    }
}
