/*
 * Static helpers behind a file toolbox: template-based renaming with a one-batch undo record, a
 * two-phase one-way folder sync, PDF page copying, archive listing, packing and extraction, image
 * re-encoding, and a text report of file details. For renaming, ExpandTemplate builds each new
 * name, SaveUndo writes the changed pairs to a JSON file under AppData, and UndoLast replays that
 * file backwards once and then deletes it. For sync, PlanSync only inspects both trees and returns
 * SyncChange entries, which Describe turns into a preview and ApplySync executes. Split, compress
 * and image outputs go through UniquePath so an existing file is not replaced, and extraction
 * routes every entry through SafeJoin.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Writers;
using SkiaSharp;

namespace QuavoNor;

/// <summary>
/// Undoable rename, recycle-bin delete, one-way sync,
/// PDF merge/split/compress, archive in and out, image compress, file details.
/// </summary>
static class FileOps
{
    /// <summary>
    /// Action is "copy" or "delete"; for a delete, Source is empty and Dest is the destination file
    /// to recycle.
    /// </summary>
    public sealed record SyncChange(string Relative, string Action, string Source, string Dest);

    /// <summary>
    /// Shape of each element in the undo JSON file; From is the name before the rename and To the
    /// name after it.
    /// </summary>
    private sealed record RenameStep(string From, string To);

    /// <summary>
    /// Per-user location of the undo record; only one batch is ever stored there.
    /// </summary>
    public static readonly string UndoPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuavoNor", "rename-undo.json");

    // ---------- batch rename pattern ----------

    /// <summary>{name} {ext} {n} {date} {parent}. Invalid characters in the result become '_'.</summary>
    public static string ExpandTemplate(string template, string file, int number, DateTime when)
    {
        string name = Path.GetFileNameWithoutExtension(file);
        string ext = Path.GetExtension(file);
        // Takes the last folder name of the file's full path, so "C:\docs\Report.pdf" gives
        // "docs"; a file at a drive root gives an empty string.
        string parent = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(file)) ?? "") ?? "";
        // Checked before replacing, because the replacement removes the {ext} token and the test
        // would then always fail.
        bool userHasExt = template.Contains("{ext}", StringComparison.OrdinalIgnoreCase);

        string output = template
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{ext}", ext, StringComparison.OrdinalIgnoreCase)
            .Replace("{n}", number.ToString("D3"), StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", when.ToString("yyyyMMdd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{parent}", parent, StringComparison.OrdinalIgnoreCase);

        // The invalid characters include the path separators, so neither the template nor the
        // substituted name can push the result into another folder.
        foreach (char bad in Path.GetInvalidFileNameChars())
            output = output.Replace(bad, '_');

        if (!userHasExt) output += ext; // keep the extension even if the user forgot it
        // For example, the template "__" on a file with no extension trims to nothing and is
        // rejected.
        if (string.IsNullOrWhiteSpace(output.Trim('.', '_')))
            throw new IOException("Template produced an empty file name.");
        return output;
    }

    /// <summary>Save one step so it can be undone later, on this machine.</summary>
    public static void SaveUndo(IEnumerable<(string From, string To)> plan)
    {
        // Pairs whose names match case-insensitively are dropped, so a rename that only changes
        // letter case is not recorded.
        var steps = plan.Where(p => !string.Equals(p.From, p.To, StringComparison.OrdinalIgnoreCase))
                        .Select(p => new RenameStep(p.From, p.To)).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(UndoPath)!);
        // Overwrites any earlier record, so only the most recent batch can be undone.
        File.WriteAllText(UndoPath, JsonSerializer.Serialize(steps));
    }

    /// <summary>Reverse the last rename step. The original name must be free.</summary>
    public static string UndoLast()
    {
        if (!File.Exists(UndoPath)) return "Nothing to undo.";
        // A file holding JSON null yields an empty list, and the method then reports "Restored 0
        // of 0".
        var steps = JsonSerializer.Deserialize<List<RenameStep>>(File.ReadAllText(UndoPath)) ?? [];
        var log = new StringBuilder();
        int done = 0;
        foreach (var s in steps)
        {
            try
            {
                // Each step needs its renamed file still present and its old name still free;
                // failing either skips only that step.
                if (!File.Exists(s.To)) { log.AppendLine($"Missing, skipped: {s.To}"); continue; }
                if (File.Exists(s.From)) { log.AppendLine($"Original name is taken, skipped: {s.From}"); continue; }
                File.Move(s.To, s.From);
                log.AppendLine($"{Path.GetFileName(s.To)}  →  {Path.GetFileName(s.From)}");
                done++;
            }
            catch (Exception ex) { log.AppendLine($"FAILED {s.To}: {ex.Message}"); }
        }
        // The record is removed even when some steps were skipped or failed, so calling again
        // returns "Nothing to undo.".
        File.Delete(UndoPath);
        // The summary is inserted at the top only after the loop, once the success count is known.
        log.Insert(0, $"Restored {done} of {steps.Count} file name(s).{Environment.NewLine}");
        return log.ToString();
    }

    // ---------- recycle bin ----------

    /// <summary>Send a file to the Recycle Bin instead of deleting it.</summary>
    public static void Recycle(string path)
    {
        // Errors surface as exceptions to the caller, which ApplySync catches and logs per change.
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
            path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
    }

    // ---------- one-way sync ----------

    /// <summary>Plan copies (new or newer files) and optional Recycle Bin moves.</summary>
    public static List<SyncChange> PlanSync(string source, string dest, bool removeExtras)
    {
        // Trailing separators are trimmed so that "C:\a\" and "C:\a" compare equal in the checks
        // below.
        string src = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        string dst = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar);
        if (src.Equals(dst, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Source and destination are the same folder.");
        // A nested pair would make one folder's file walk include the other folder's files.
        if (IsInside(src, dst) || IsInside(dst, src))
            throw new IOException("One folder is inside the other.");

        // Both maps are keyed by relative path, case-insensitively, which lets a source file be
        // matched with its destination copy.
        var srcFiles = FilesUnder(src);
        var dstFiles = FilesUnder(dst);
        var plan = new List<SyncChange>();

        foreach (var (rel, path) in srcFiles)
        {
            string target = Path.Combine(dst, rel);
            if (!dstFiles.TryGetValue(rel, out string? existing))
                plan.Add(new SyncChange(rel, "copy", path, target));
            else
            {
                var s = new FileInfo(path);
                var d = new FileInfo(existing);
                // copy when sizes differ, or the source is newer (2 s FAT time error)
                if (s.Length != d.Length ||
                    s.LastWriteTimeUtc > d.LastWriteTimeUtc.AddSeconds(2))
                    plan.Add(new SyncChange(rel, "copy", path, target));
            }
        }

        // Extras are destination files whose relative path has no source counterpart; they are
        // only planned when removeExtras is set.
        if (removeExtras)
            foreach (var (rel, path) in dstFiles)
                if (!srcFiles.ContainsKey(rel))
                    plan.Add(new SyncChange(rel, "delete", "", path)); // Dest holds the path to recycle

        return plan;
    }

    /// <summary>
    /// Executes a plan from PlanSync in order; each change runs on its own, so one failure is
    /// logged and the rest still proceed.
    /// </summary>
    public static string ApplySync(IReadOnlyList<SyncChange> plan)
    {
        int copied = 0, removed = 0;
        var log = new StringBuilder();
        foreach (var c in plan)
        {
            try
            {
                // Any action other than "copy" is treated as a recycle of Dest.
                if (c.Action == "copy")
                {
                    // A new relative subfolder from the source may not exist yet in the
                    // destination.
                    Directory.CreateDirectory(Path.GetDirectoryName(c.Dest)!);
                    // Overwrite is needed because PlanSync also plans copies over existing, older
                    // or different-sized files.
                    File.Copy(c.Source, c.Dest, overwrite: true);
                    copied++;
                    log.AppendLine($"COPY {c.Relative}");
                }
                else
                {
                    Recycle(c.Dest);
                    removed++;
                    log.AppendLine($"RECYCLE {c.Relative}");
                }
            }
            catch (Exception ex) { log.AppendLine($"FAILED {c.Relative}: {ex.Message}"); }
        }
        log.Insert(0, $"Copied: {copied}{Environment.NewLine}Sent to Recycle Bin: {removed}{Environment.NewLine}{Environment.NewLine}");
        return log.ToString();
    }

    /// <summary>
    /// Builds the preview text for a plan: the total count first, then one line per change, without
    /// touching the disk.
    /// </summary>
    public static string Describe(IReadOnlyList<SyncChange> plan)
    {
        var sb = new StringBuilder($"Changes: {plan.Count}{Environment.NewLine}{Environment.NewLine}");
        foreach (var c in plan)
            sb.AppendLine($"{c.Action.ToUpperInvariant()}  {c.Relative}");
        if (plan.Count == 0) sb.AppendLine("The destination already matches the source.");
        return sb.ToString();
    }

    // ---------- PDF ----------

    /// <summary>Merge PDFs in the listed order.</summary>
    public static void MergePdf(IReadOnlyList<string> files, string dest)
    {
        using var output = new PdfDocument();
        foreach (var f in files)
        {
            // PDFsharp only lets pages be added to another document when their source was opened
            // in Import mode.
            using var input = PdfReader.Open(f, PdfDocumentOpenMode.Import);
            for (int i = 0; i < input.PageCount; i++)
                output.AddPage(input.Pages[i]);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        output.Save(dest);
    }

    /// <summary>One PDF per page, named name_p001.pdf … in the output folder.</summary>
    public static int SplitPdf(string file, string outDir)
    {
        // Each page is copied alone into a fresh document; if a name is taken, UniquePath adds a
        // suffix, e.g. "scan_p001.pdf" becomes "scan_p001_1.pdf".
        using var input = PdfReader.Open(file, PdfDocumentOpenMode.Import);
        string baseName = Path.GetFileNameWithoutExtension(file);
        for (int i = 0; i < input.PageCount; i++)
        {
            using var one = new PdfDocument();
            one.AddPage(input.Pages[i]);
            one.Save(UniquePath(outDir, $"{baseName}_p{i + 1:D3}.pdf"));
        }
        return input.PageCount;
    }

    /// <summary>
    /// Rebuild the PDF; PDFsharp re-compresses streams on save.
    /// Returns original size, new size and the new file. Scanned pages
    /// are mostly images, so the saving may be small.
    /// </summary>
    public static (long Before, long After, string Dest) CompressPdf(string file, string outDir)
    {
        // The size is read before any output is written, because dest may sit in the same folder
        // as the source.
        long before = new FileInfo(file).Length;
        string dest = UniquePath(outDir, Path.GetFileNameWithoutExtension(file) + "_compressed.pdf");
        using var input = PdfReader.Open(file, PdfDocumentOpenMode.Import);
        using var doc = new PdfDocument();
        for (int i = 0; i < input.PageCount; i++) doc.AddPage(input.Pages[i]);
        doc.Save(dest);
        return (before, new FileInfo(dest).Length, dest);
    }

    // ---------- zip / 7z ----------

    public static string ListArchive(string archive)
    {
        // Each entry line shows its Key, which is the entry's path inside the archive, and a size
        // only for files.
        using var a = ArchiveFactory.OpenArchive(archive);
        var sb = new StringBuilder();
        foreach (var e in a.Entries)
            sb.AppendLine($"{(e.IsDirectory ? "DIR " : "FILE")}  {e.Key}  {(e.IsDirectory ? "" : e.Size.ToString("N0") + " bytes")}");
        return sb.Length == 0 ? "The archive is empty." : sb.ToString();
    }

    /// <summary>
    /// Extract with Zip Slip protection: every entry must stay inside the
    /// output folder. Existing files are never overwritten.
    /// </summary>
    public static int ExtractArchive(string archive, string dest)
    {
        Directory.CreateDirectory(dest);
        int extracted = 0;
        using var a = ArchiveFactory.OpenArchive(archive);
        foreach (var e in a.Entries)
        {
            if (e.IsDirectory) continue;
            // Archive keys use '/', which is converted first; SafeJoin then throws on an escaping
            // entry and ends extraction, leaving files already written in place.
            string target = SafeJoin(dest, (e.Key ?? "").Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A name collision also aborts the rest of the extraction rather than skipping the
            // entry.
            if (File.Exists(target))
                throw new IOException("Refusing to overwrite: " + target);
            using var input = e.OpenEntryStream();
            using var output = File.Create(target);
            input.CopyTo(output);
            extracted++;
        }
        return extracted;
    }

    /// <summary>Pack files into zip or 7z.</summary>
    public static void CreateArchive(IReadOnlyList<string> files, string dest, bool sevenZip)
    {
        // GetFullPath makes sure a bare file name still yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
        var type = sevenZip ? ArchiveType.SevenZip : ArchiveType.Zip;
        var comp = sevenZip ? CompressionType.LZMA : CompressionType.Deflate;
        using var stream = File.Create(dest);
        // The writer is declared after the stream, so it is disposed first and finishes the
        // archive before the file is closed.
        using var writer = WriterFactory.OpenWriter(stream, type,
            new WriterOptions(comp));
        foreach (var f in files)
        {
            using var input = File.OpenRead(f);
            // Entries are named by file name alone, so any folder structure of the inputs is
            // flattened.
            writer.Write(Path.GetFileName(f), input);
        }
    }

    // ---------- image compress ----------

    /// <summary>Re-encode as jpeg or webp at the chosen quality.</summary>
    public static (long Before, long After, string Dest) CompressImage(string file, string outDir, bool webp, int quality)
    {
        // The accepted range is 1 to 100 inclusive.
        if (quality is < 1 or > 100)
            throw new ArgumentException("Quality must be from 1 to 100.");
        using var bitmap = SKBitmap.Decode(file)
            ?? throw new IOException("This file is not a supported image.");
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(
            webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg, quality);
        string ext = webp ? ".webp" : ".jpg";
        // For example, re-encoding "photo.jpg" as JPEG into its own folder gives "photo_1.jpg",
        // since "photo.jpg" already exists.
        string dest = UniquePath(outDir, Path.GetFileNameWithoutExtension(file) + ext);
        using (var output = File.Create(dest)) data.SaveTo(output);
        return (new FileInfo(file).Length, new FileInfo(dest).Length, dest);
    }

    // ---------- metadata ----------

    public static string Metadata(string file)
    {
        var fi = new FileInfo(file);
        var sb = new StringBuilder();
        sb.AppendLine($"Name: {fi.Name}");
        sb.AppendLine($"Path: {fi.FullName}");
        sb.AppendLine($"Size: {fi.Length:N0} bytes");
        sb.AppendLine($"Extension: {(fi.Extension == "" ? "(none)" : fi.Extension)}");
        // Times are shown in local time in a fixed year-first format.
        sb.AppendLine($"Created: {fi.CreationTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Modified: {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Accessed: {fi.LastAccessTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Attributes: {fi.Attributes}");
        // The page count is attempted only for a .pdf extension, and an open failure is written
        // into the report instead of being thrown.
        if (fi.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var doc = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                sb.AppendLine($"PDF pages: {doc.PageCount}");
            }
            catch (Exception ex) { sb.AppendLine($"PDF: {ex.Message}"); }
        }
        try
        {
            // Decoding is tried on every file; a null bitmap means the data is not an image
            // SkiaSharp can read.
            using var bitmap = SKBitmap.Decode(file);
            if (bitmap is not null)
                sb.AppendLine($"Image: {bitmap.Width} x {bitmap.Height} px");
        }
        catch { /* not an image */ }
        return sb.ToString();
    }

    // ---------- helpers ----------

    public static string UniquePath(string folder, string name)
    {
        // Returns the plain name when free, otherwise tries "report_1.pdf", "report_2.pdf" and so
        // on until an unused one is found.
        string target = Path.Combine(folder, name);
        if (!File.Exists(target)) return target;
        string baseName = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        for (int i = 1; ; i++)
        {
            target = Path.Combine(folder, $"{baseName}_{i}{ext}");
            if (!File.Exists(target)) return target;
        }
    }

    /// <summary>Join and refuse anything that escapes the root folder (Zip Slip).</summary>
    public static string SafeJoin(string root, string relative)
    {
        string rootFull = Path.GetFullPath(root);
        // Path.Combine returns the second path when it is rooted, so an absolute entry name is
        // also caught by the check below.
        string candidate = Path.GetFullPath(Path.Combine(rootFull, relative));
        // For example, root "C:\out" and "..\secret.txt" resolve to "C:\secret.txt", which is
        // outside, so it is rejected; the root itself is allowed.
        if (!IsInside(rootFull, candidate) && !candidate.Equals(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Archive entry escapes the output folder: " + relative);
        return candidate;
    }

    static bool IsInside(string root, string path)
    {
        // The appended separator stops a sibling such as "C:\out2" from counting as inside
        // "C:\out".
        string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps every file below root, by its path relative to root, to its full path.
    /// </summary>
    static Dictionary<string, string> FilesUnder(string root)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // skip reparse-point (junction/symlink) entries
            if (new FileInfo(f).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            // Keys are relative paths, so the same file in source and destination gets the same
            // key.
            map[Path.GetRelativePath(root, f)] = f;
        }
        return map;
    }
    /// <summary>Quick checks of the core helpers.</summary>
    public static void SelfCheck()
    {
        // template
        string t = ExpandTemplate("{date}_{n}_{name}", @"C:\docs\Report.pdf", 2,
                                  new DateTime(2026, 11, 24));
        // With no {ext} in the template, the extension is appended, so Report.pdf with number 2
        // ends in "_002_Report.pdf".
        if (t != "20261124_002_Report.pdf") throw new InvalidOperationException("Template check failed: " + t);

        // path traversal guard
        bool blocked = false;
        // The ".." entry resolves outside "C:\out", so SafeJoin has to throw IOException for this
        // check to pass.
        try { SafeJoin(@"C:\out", @"..\secret.txt"); }
        catch (IOException) { blocked = true; }
        if (!blocked) throw new InvalidOperationException("Path check failed.");

        // sync plan and zip round trip
        string temp = Path.Combine(Path.GetTempPath(), "lt-sync-" + Guid.NewGuid().ToString("N"));
        // Each run uses its own temporary folder, which the finally block removes recursively.
        string src = Path.Combine(temp, "src");
        string dst = Path.Combine(temp, "dst");
        Directory.CreateDirectory(src);
        Directory.CreateDirectory(dst);
        try
        {
            string one = Path.Combine(src, "a.txt");
            File.WriteAllText(one, "hello");
            // With one file in the source and an empty destination, the plan must hold exactly one
            // copy.
            var plan = PlanSync(src, dst, removeExtras: true);
            if (plan.Count != 1 || plan[0].Action != "copy")
                throw new InvalidOperationException("Sync plan check failed.");

            string archive = Path.Combine(temp, "a.zip");
            CreateArchive(new[] { one }, archive, sevenZip: false);
            string outDir = Path.Combine(temp, "out");
            // Extraction is into a new folder, so the overwrite refusal cannot be triggered here.
            int n = ExtractArchive(archive, outDir);
            if (n != 1 || File.ReadAllText(Path.Combine(outDir, "a.txt")) != "hello")
                throw new InvalidOperationException("Zip round-trip check failed.");

            // tiny PDF: create then merge
            string pdf = Path.Combine(temp, "a.pdf");
            using (var doc = new PdfDocument()) { doc.AddPage(); doc.Save(pdf); }
            string merged = Path.Combine(temp, "m.pdf");
            // Merging the same one-page file twice must give two pages.
            MergePdf(new[] { pdf, pdf }, merged);
            using (var back = PdfReader.Open(merged, PdfDocumentOpenMode.Import))
                if (back.PageCount != 2) throw new InvalidOperationException("PDF merge check failed.");

            // image encode
            using var bitmap = new SKBitmap(2, 2);
            using var image = SKImage.FromBitmap(bitmap);
            using var blob = image.Encode(SKEncodedImageFormat.Webp, 80);
            // Only checks that WebP encoding returns a blob of some size; no file is written.
            if (blob is null || blob.Size < 8) throw new InvalidOperationException("WebP encode check failed.");
        }
        finally { Directory.Delete(temp, recursive: true); }
    }
}
