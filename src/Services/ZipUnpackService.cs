/*
 * Extracts either one ZIP file or every ZIP file directly inside a folder into a single output
 * folder, creating it first. Existing files are replaced, so equal entry paths in different
 * archives overwrite each other and the archive extracted later wins. Every entry's target path is
 * resolved and must lie inside the output folder.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace RechnungsManager_V2.Services;

public class ZipUnpackService
{
    public void UnpackZipFile(string inputPath, string outputPath)
    {
        Directory.CreateDirectory(outputPath);

        if (File.Exists(inputPath))
        {
            ExtractZipOverwrite(inputPath, outputPath);
            return;
        }

        if (Directory.Exists(inputPath))
        {
            // Only the top level of the folder is searched; ZIP files in subfolders are ignored.
            foreach (var zipFilePath in Directory.GetFiles(inputPath, "*.zip"))
            {
                ExtractZipOverwrite(zipFilePath, outputPath);
            }
            return;
        }

        // The output folder has already been created when this is thrown.
        throw new FileNotFoundException("Input-Pfad wurde nicht gefunden: " + inputPath);
    }

    private static void ExtractZipOverwrite(string zipFilePath, string outputPath)
    {
        using var archive = ZipFile.OpenRead(zipFilePath);

        foreach (var entry in archive.Entries)
        {
            var destinationPath = Path.GetFullPath(Path.Combine(outputPath, entry.FullName));

            // Zip-Slip-Schutz gegen manipulierte Archive
            var basePath = Path.GetFullPath(outputPath) + Path.DirectorySeparatorChar;
            // The trailing separator keeps a sibling such as "C:\out2\x" from passing a base of
            // "C:\out".
            if (!destinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Ungueltiger ZIP-Eintrag: " + entry.FullName);
            }

            // An entry with an empty name is a directory entry, so only the folder is created.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            var destinationDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destinationDir))
                Directory.CreateDirectory(destinationDir);

            // overwrite: true entscheidet hier, ob gleichnamige Dateien ersetzt statt uebersprungen werden.
            entry.ExtractToFile(destinationPath, overwrite: true);
        }
    }
}
