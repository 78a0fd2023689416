/*
 * Runs FileOps end to end against real files for each feature: templated bulk rename with undo,
 * folder sync planning and applying, PDF merge, split and recompress, zip and 7z archives, image
 * recompression and metadata. The helpers write text files, PDFs with chosen page widths and
 * coloured PNGs of a given size into a temporary folder. PageWidths reads the pages back so that
 * order and identity can be checked by width. xUnit makes a new instance for each test, so each
 * test gets its own folder, which Dispose deletes.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;

namespace QuavoNor.Tests;

// One class, so the tests run one at a time: the rename undo file is shared.
public sealed class FileOpsTests : IDisposable
{
    /// <summary>
    /// The random suffix after the prefix keeps instances from sharing a folder.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("quavonor-").FullName;

    /// <summary>
    /// A recursive delete also removes the subfolders the tests create, such as out, split and
    /// dst/sub.
    /// </summary>
    public void Dispose() => Directory.Delete(_temp, recursive: true);

    private string Write(string relative, string text)
    {
        string path = Path.Combine(_temp, relative);
        // Creates any missing parent folders, so nested paths like in/sub/b.txt can be written
        // directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private string Pdf(string name, params double[] pageWidths)
    {
        string path = Path.Combine(_temp, name);
        using var doc = new PdfDocument();
        // Each width becomes one page, so Pdf("x.pdf", 100, 200) has two pages, 100 and 200 points
        // wide.
        foreach (var w in pageWidths) doc.AddPage().Width = XUnit.FromPoint(w);
        doc.Save(path);
        return path;
    }

    private static double[] PageWidths(string pdf)
    {
        using var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        // Rounding absorbs any fractional drift in the unit conversion, so results compare equal
        // to whole numbers like 100.
        return Enumerable.Range(0, doc.PageCount).Select(i => Math.Round(doc.Pages[i].Width.Point)).ToArray();
    }

    private string Png(string name, int width, int height)
    {
        string path = Path.Combine(_temp, name);
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Coral);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void BulkRename_TemplateExpandsTokensInAnyCaseAndKeepsTheExtension()
    {
        string file = Write(Path.Combine("Photos", "Report.pdf"), "x");
        var when = new DateTime(2026, 11, 24);
        // Tracing the first case: {DATE} gives 20261124, {N} with 2 becomes 002 and {Name} gives
        // Report without its extension, and the .pdf extension is then kept.
        Assert.Equal("20261124_002_Report.pdf", FileOps.ExpandTemplate("{DATE}_{N}_{Name}", file, 2, when));
        // {parent} gives the containing folder, Photos. With {EXT} written explicitly the result
        // still ends in a single .pdf.
        Assert.Equal("Photos-Report.pdf", FileOps.ExpandTemplate("{parent}-{name}{EXT}", file, 1, when));
        // A template that expands to just "._" for a file with no extension must be refused.
        Assert.Throws<IOException>(() => FileOps.ExpandTemplate("._", Write("plain", "x"), 1, when));
    }

    [Fact]
    public void BulkRename_UndoRestoresOnceAndSkipsATakenName()
    {
        string from = Write("a.txt", "a"), to = Path.Combine(_temp, "b.txt");
        File.Move(from, to);
        // Each pair is (original path, current path), and UndoLast moves the current file back to
        // the original.
        FileOps.SaveUndo([(from, to)]);
        Assert.StartsWith("Restored 1 of 1", FileOps.UndoLast());
        Assert.True(File.Exists(from));
        Assert.False(File.Exists(to));
        // The saved undo is used up after one restore, so a second call has nothing to do.
        Assert.Equal("Nothing to undo.", FileOps.UndoLast());

        string taken = Write("c.txt", "c"), renamed = Write("d.txt", "d");
        // Both names exist here, so restoring would overwrite c.txt, and the undo must skip it and
        // leave d.txt as it is.
        FileOps.SaveUndo([(taken, renamed)]);
        Assert.Contains("Original name is taken, skipped", FileOps.UndoLast());
        Assert.Equal("d", File.ReadAllText(renamed));
    }

    [Fact]
    public void FolderSync_PlansNewAndChangedFilesAndCopiesThemIntoSubfolders()
    {
        string src = Path.Combine(_temp, "src"), dst = Path.Combine(_temp, "dst");
        Write("dst/same.txt", "same"); Write("dst/changed.txt", "old"); Write("dst/extra.txt", "extra");
        Write("src/same.txt", "same"); Write("src/changed.txt", "newer"); Write("src/sub/new.txt", "new");
        // Matching the write time makes same.txt look up to date, while changed.txt differs in
        // content and length.
        File.SetLastWriteTimeUtc(Path.Combine(src, "same.txt"), File.GetLastWriteTimeUtc(Path.Combine(dst, "same.txt")));

        var copies = FileOps.PlanSync(src, dst, removeExtras: false);
        Assert.Equal(["changed.txt", Path.Combine("sub", "new.txt")], copies.Select(c => c.Relative).Order());
        Assert.All(copies, c => Assert.Equal("copy", c.Action));
        // Only removeExtras adds a delete entry, here for the one file missing from the source.
        var delete = Assert.Single(FileOps.PlanSync(src, dst, removeExtras: true), c => c.Action == "delete");
        Assert.Equal("extra.txt", delete.Relative);

        // Copying sub/new.txt requires creating the sub folder in the destination.
        Assert.StartsWith("Copied: 2", FileOps.ApplySync(copies));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "sub", "new.txt")));
        Assert.Equal("newer", File.ReadAllText(Path.Combine(dst, "changed.txt")));
        // After applying, the destination matches, so a new plan is empty.
        Assert.Empty(FileOps.PlanSync(src, dst, removeExtras: false));
    }

    [Fact]
    public void FolderSync_RefusesTheSameFolderAndNestedFolders()
    {
        string src = Directory.CreateDirectory(Path.Combine(_temp, "src", "inner")).Parent!.FullName;
        string inner = Path.Combine(src, "inner");
        // A trailing separator must still count as the same folder.
        Assert.Contains("same folder", Assert.Throws<IOException>(() => FileOps.PlanSync(src, src + Path.DirectorySeparatorChar, false)).Message);
        Assert.Contains("inside", Assert.Throws<IOException>(() => FileOps.PlanSync(src, inner, false)).Message);
        // Nesting is refused in both directions.
        Assert.Contains("inside", Assert.Throws<IOException>(() => FileOps.PlanSync(inner, src, false)).Message);
    }

    [Fact]
    public void PdfTools_MergeSplitAndRecompressKeepThePages()
    {
        string first = Pdf("first.pdf", 100, 200), second = Pdf("second.pdf", 300);
        string merged = Path.Combine(_temp, "out", "merged.pdf");
        FileOps.MergePdf([first, second], merged);
        // The pages come out in input order, first file before second.
        Assert.Equal([100, 200, 300], PageWidths(merged));

        string split = Directory.CreateDirectory(Path.Combine(_temp, "split")).FullName;
        // One file is written per page, numbered with three digits.
        Assert.Equal(3, FileOps.SplitPdf(merged, split));
        Assert.Equal([200], PageWidths(Path.Combine(split, "merged_p002.pdf")));
        Assert.Equal(3, Directory.GetFiles(split).Length);

        var result = FileOps.CompressPdf(merged, _temp);
        // The output goes to the given folder as the name plus _compressed, with both sizes
        // reported in bytes.
        Assert.Equal(Path.Combine(_temp, "merged_compressed.pdf"), result.Dest);
        Assert.Equal(new FileInfo(merged).Length, result.Before);
        Assert.Equal(new FileInfo(result.Dest).Length, result.After);
        Assert.Equal([100, 200, 300], PageWidths(result.Dest));
        // An existing output is not overwritten; the next run adds _1.
        Assert.Equal(Path.Combine(_temp, "merged_compressed_1.pdf"), FileOps.CompressPdf(merged, _temp).Dest);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Archives_CreateListAndExtractGiveTheFilesBack(bool sevenZip)
    {
        string a = Write("in/a.txt", "alpha"), b = Write("in/sub/b.txt", "bravo");
        string archive = Path.Combine(_temp, sevenZip ? "x.7z" : "x.zip");
        FileOps.CreateArchive([a, b], archive, sevenZip);

        string listing = FileOps.ListArchive(archive);
        Assert.Contains("a.txt", listing);
        Assert.Contains("b.txt", listing);

        string outDir = Path.Combine(_temp, "out");
        // Both files come out at the top of outDir, so the sub folder of b.txt is not kept in the
        // archive.
        Assert.Equal(2, FileOps.ExtractArchive(archive, outDir));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(outDir, "a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(outDir, "b.txt")));
        // Extracting again into the same folder must fail instead of overwriting.
        Assert.StartsWith("Refusing to overwrite", Assert.Throws<IOException>(() => FileOps.ExtractArchive(archive, outDir)).Message);
    }

    [Fact]
    public void Archives_SafeJoinRefusesAnEntryThatEscapes()
    {
        Assert.Equal(Path.Combine(_temp, "sub", "x.txt"), FileOps.SafeJoin(_temp, Path.Combine("sub", "x.txt")));
        Assert.Throws<IOException>(() => FileOps.SafeJoin(_temp, Path.Combine("..", "x.txt")));
        // This climbs out to a sibling folder whose name starts with the temp folder's name, so a
        // plain string-prefix check would wrongly accept it.
        Assert.Throws<IOException>(() => FileOps.SafeJoin(_temp, Path.Combine("sub", "..", "..", Path.GetFileName(_temp) + "2", "x.txt")));
    }

    [Theory]
    [InlineData(false, ".jpg", SKEncodedImageFormat.Jpeg)]
    [InlineData(true, ".webp", SKEncodedImageFormat.Webp)]
    public void ImageCompress_WritesADecodableCopyOfTheSameSize(bool webp, string ext, SKEncodedImageFormat format)
    {
        // Quality 60 is applied. The flag picks WebP or JPEG, and the output keeps the base name
        // with the new extension.
        var result = FileOps.CompressImage(Png("photo.png", 40, 30), _temp, webp, 60);
        Assert.Equal(Path.Combine(_temp, "photo" + ext), result.Dest);
        Assert.Equal(new FileInfo(result.Dest).Length, result.After);
        using var back = SKCodec.Create(result.Dest);
        Assert.Equal(format, back.EncodedFormat);
        // Recompression must not resize the image.
        Assert.Equal((40, 30), (back.Info.Width, back.Info.Height));
    }

    [Fact]
    public void ImageCompress_RefusesABadQualityAndAFileThatIsNotAnImage()
    {
        string png = Png("photo.png", 4, 4);
        Assert.Throws<ArgumentException>(() => FileOps.CompressImage(png, _temp, false, 0));
        // Quality is accepted only within 1 to 100, so 0 and 101 both throw.
        Assert.Throws<ArgumentException>(() => FileOps.CompressImage(png, _temp, false, 101));
        // The file is judged by its content, not its .png extension.
        var error = Assert.Throws<IOException>(() => FileOps.CompressImage(Write("notes.png", "text"), _temp, false, 75));
        Assert.Equal("This file is not a supported image.", error.Message);
    }

    [Fact]
    public void FileMetadata_ReportsPdfPagesAndImageSize()
    {
        Assert.Contains("PDF pages: 2", FileOps.Metadata(Pdf("doc.pdf", 100, 100)));
        Assert.Contains("Image: 40 x 30 px", FileOps.Metadata(Png("pic.png", 40, 30)));
        string text = FileOps.Metadata(Write("notes.txt", "hello"));
        Assert.Contains("Size: 5 bytes", text);
        // A plain text file gets only the general lines, with no PDF or image section.
        Assert.DoesNotContain("PDF pages", text);
        Assert.DoesNotContain("Image:", text);
    }
}
