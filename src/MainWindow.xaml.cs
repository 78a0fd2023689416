/*
 * The main window of a local file toolkit: a navigation panel switches between a dashboard and
 * tool pages, and each tool page is built in code from labelled text boxes, combo boxes, pickers
 * and action buttons. Those controls are registered under string keys in _fields and _choices, and
 * each action reads them back through Val and Choice. Every action button goes through Run, which
 * turns any exception into an "Error:" line in the status bar. Actions share _selectedFiles,
 * filled from the file dialog or by drag and drop, and _dupGroups, which a duplicate scan fills
 * and recycling consumes. Some work is done here (rename planning, hashing, folder comparison,
 * image resizing and conversion) and the rest is passed to FileOps, with results written to
 * OutputBox and a summary to StatusText.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace QuavoNor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Text boxes of the current tool page, keyed by the names that actions pass to Val, RequireDir
    /// and SetField. Several tools reuse the same keys (folderA, outdir), so the dictionary is
    /// cleared on every page switch.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new();
    /// <summary>
    /// Combo boxes of the current tool page, read by index through Choice. Each action maps that
    /// index back to meaning by the order of the options given in BuildTool.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _choices = new();
    /// <summary>
    /// The file selection used by the current tool. It is replaced by the file dialog, by a drop
    /// (SetFiles) or by the new paths after a rename, and it is cleared when the page changes.
    /// </summary>
    private readonly List<string> _selectedFiles = new();
    /// <summary>
    /// Groups of paths with equal size and SHA-256, each holding at least two files, produced by
    /// FindDuplicates. RecycleDuplicates refuses to run while this is empty, and it is reset after
    /// recycling and on page change so stale results are not acted on.
    /// </summary>
    private List<List<string>> _dupGroups = new();
    /// <summary>
    /// Name of the open page. Window_Drop reads it to decide how dropped paths are used.
    /// </summary>
    private string _tool = "Dashboard";

    public MainWindow()
    {
        // Runs before InitializeComponent, so an exception thrown here stops the window from being
        // built at all.
        FileOps.SelfCheck();
        InitializeComponent();
    }

    /// <summary>
    /// Each navigation button carries its tool name in Tag; that string selects the page title, the
    /// controls built by BuildTool and the drop handling.
    /// </summary>
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tool) return;
        // About opens a separate window and leaves the current page and _tool unchanged.
        if (tool == "About") { OpenAbout(); return; }
        _tool = tool;
        var dashboard = tool == "Dashboard";
        Dashboard.Visibility = dashboard ? Visibility.Visible : Visibility.Collapsed;
        ToolHost.Visibility = dashboard ? Visibility.Collapsed : Visibility.Visible;
        PageTitle.Text = dashboard ? "File Toolkit Dashboard" : tool;
        PageSubtitle.Text = dashboard ? "A practical toolbox for managing, comparing and converting files" : "Local file operations • No cloud upload";
        // The dashboard has no built controls; every other tool page is rebuilt from scratch, so
        // values typed earlier are lost when switching away and back.
        if (!dashboard) BuildTool(tool);
        // Highlights the one button whose Tag equals the chosen tool and resets the rest.
        foreach (var b in NavPanel.Children.OfType<Button>())
        {
            bool active = Equals(b.Tag, tool);
            b.Background = active ? Brushes.DodgerBlue : Brushes.Transparent;
            b.Foreground = active ? Brushes.White : Brushes.Gainsboro;
        }
    }

    /// <summary>
    /// Builds the controls of one tool page. The order of the Add calls is the visual order, and
    /// the option arrays fix the indexes that the action methods test, such as sequence 1 meaning a
    /// prefix number.
    /// </summary>
    private void BuildTool(string name)
    {
        ToolControls.Children.Clear();
        OutputBox.Clear();
        StatusText.Text = "";
        // Clearing all shared state keeps a selection, a field value or duplicate groups from one
        // tool from leaking into another.
        _fields.Clear(); _choices.Clear(); _selectedFiles.Clear(); _dupGroups = new();
        ToolDescription.Text = name switch
        {
            "Bulk Rename" => "Drop files here. Use a template such as {date}_{n}_{name}, or the prefix and suffix fields. Preview, apply, then undo the last apply.",
            "Duplicate Finder" => "Drop a folder here. Files are grouped when their size and SHA-256 match. Extra copies can be sent to the Recycle Bin. One file in each group is kept.",
            "File Hashing" => "Drop files here. Calculate MD5, SHA-1, SHA-256 or SHA-512 checksums.",
            "Folder Compare" => "Drop two folders here. Compare relative paths and sizes, or SHA-256 contents.",
            "Folder Sync" => "Copy new and newer files from the first folder into the second. Removing extras sends them to the Recycle Bin.",
            "Image Resizer" => "Drop images here. Resize to fixed dimensions or a percentage and save PNG copies.",
            "Format Converter" => "Drop images here. Convert between PNG, JPG, BMP, GIF and TIFF. Originals are kept.",
            "Image Compress" => "Drop images here. Save JPEG or WebP copies at the quality you choose and compare file sizes.",
            "PDF Tools" => "Drop PDFs here. Merge them, split one PDF into single pages, or rewrite a PDF and compare the size.",
            "Archives" => "Drop files to archive, or drop a ZIP or 7Z to list and extract. Extraction never writes outside the output folder.",
            "File Metadata" => "Drop a file here. Shows size, dates, attributes, and image or PDF details when available.",
            _ => ""
        };
        switch (name)
        {
            case "Bulk Rename":
                // Single selection mode is passed here, so the dialog returns one file; a drop can
                // still supply several.
                AddBrowseFiles("Select files to rename", false);
                // A non-empty template takes precedence over the prefix, suffix, find and
                // numbering fields in MakeRenamePlan.
                AddInput("template", "Template (optional: {name} {ext} {n} {date} {parent})", 34, "");
                AddInput("prefix", "Prefix", 34); AddInput("suffix", "Suffix (inserted before extension)", 34);
                AddInput("find", "Find text in filename (optional)", 34); AddInput("replace", "Replace with", 34);
                AddChoice("sequence", "Numbering", new[] { "No numbering", "Prefix number (001, 002…)", "Suffix number (001, 002…)" });
                AddInput("start", "Starting number", 34, "1");
                AddAction("Preview rename", PreviewRename); AddAction("Apply rename", ApplyRename);
                AddAction("Undo last rename", () => { OutputBox.Text = FileOps.UndoLast(); StatusText.Text = "Undo finished."; });
                break;
            case "Duplicate Finder":
                AddFolderPicker("folder", "Folder to scan");
                AddAction("Find duplicates", FindDuplicates); AddAction("Recycle extra copies", RecycleDuplicates); break;
            case "File Hashing":
                AddBrowseFiles("Select files to hash", true); AddChoice("algorithm", "Hash algorithm", new[] { "SHA256", "SHA512", "SHA1", "MD5" });
                AddAction("Calculate hashes", HashFiles); break;
            case "Folder Compare":
                AddFolderPicker("folderA", "First folder"); AddFolderPicker("folderB", "Second folder");
                AddChoice("deep", "Comparison mode", new[] { "Compare paths and file sizes", "Compare file contents (SHA-256)" });
                AddAction("Compare folders", CompareFolders); break;
            case "Folder Sync":
                AddFolderPicker("folderA", "Source folder"); AddFolderPicker("folderB", "Destination folder");
                AddChoice("syncMode", "Sync mode", new[] { "Copy new and newer files", "Copy and recycle extras in the destination" });
                AddAction("Preview sync", PreviewSync); AddAction("Apply sync", ApplySync); break;
            case "File Metadata":
                AddBrowseFiles("Select files", true); AddAction("Show metadata", ShowMetadata); break;
            case "Image Resizer":
                AddBrowseFiles("Select images", true); AddFolderPicker("outdir", "Output folder");
                AddChoice("resizeMode", "Resize mode", new[] { "Set width and height", "Percentage" });
                AddInput("width", "Width in pixels", 34, "1280"); AddInput("height", "Height in pixels", 34, "720");
                AddInput("percent", "Scale percentage", 34, "50"); AddChoice("keep", "Aspect ratio", new[] { "Fit inside dimensions (keep ratio)", "Stretch to exact dimensions" });
                AddAction("Resize images", ResizeImages); break;
            case "Format Converter":
                AddBrowseFiles("Select images to convert", true); AddFolderPicker("outdir", "Output folder");
                AddChoice("format", "Output format", new[] { "PNG", "JPG", "BMP", "GIF", "TIFF" });
                AddAction("Convert images", ConvertImages); break;
            case "Image Compress":
                AddBrowseFiles("Select images", true); AddFolderPicker("outdir", "Output folder");
                AddChoice("imgfmt", "Output", new[] { "JPEG", "WebP" }); AddInput("quality", "Quality (1–100)", 34, "75");
                AddAction("Compress images", CompressImages); break;
            case "PDF Tools":
                AddBrowseFiles("Select PDF files", true); AddFolderPicker("outdir", "Output folder");
                AddChoice("pdfop", "Operation", new[] { "Merge into one PDF", "Split into single pages", "Recompress" });
                AddInput("pdfname", "Merged file name", 34, "merged.pdf");
                AddAction("Run PDF tool", RunPdf); break;
            case "Archives":
                AddBrowseFiles("Files to put in a new archive", true); AddArchivePicker(); AddFolderPicker("outdir", "Extract or archive output folder");
                AddChoice("arctype", "New archive type", new[] { "ZIP", "7Z" });
                AddAction("List archive", ListArchive); AddAction("Extract archive", ExtractArchive); AddAction("Create archive", CreateArchive);
                break;
        }
    }

    /// <summary>
    /// Keeps at most one About window open, bringing an existing one to the front instead of
    /// opening a second.
    /// </summary>
    private void OpenAbout()
    {
        var existing = Application.Current.Windows.OfType<AboutWindow>().FirstOrDefault();
        if (existing is not null) { existing.Activate(); return; }
        new AboutWindow { Owner = this }.Show();
    }

    private void AddLabel(string text)
    {
        ToolControls.Children.Add(new TextBlock { Text = text, Foreground = Brushes.LightGray, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 9, 0, 5) });
    }
    /// <summary>
    /// Registers the box under key, replacing any earlier box with that key. AcceptsReturn is only
    /// true above a height of 50, and every call in BuildTool passes 34, so all inputs are
    /// single-line.
    /// </summary>
    private void AddInput(string key, string label, double height, string value = "")
    {
        AddLabel(label); var box = new TextBox { Text = value, Height = height, AcceptsReturn = height > 50, TextWrapping = TextWrapping.Wrap };
        _fields[key] = box; ToolControls.Children.Add(box);
    }
    private void AddChoice(string key, string label, string[] options)
    {
        AddLabel(label); var combo = new ComboBox { ItemsSource = options, SelectedIndex = 0, Height = 34, HorizontalAlignment = HorizontalAlignment.Left };
        _choices[key] = combo; ToolControls.Children.Add(combo);
    }
    /// <summary>
    /// The path box is read-only, so its text only comes from the Browse dialog or from SetField on
    /// a drop. Cancelling the dialog leaves the previous path in place.
    /// </summary>
    private void AddFolderPicker(string key, string label)
    {
        AddLabel(label);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var box = new TextBox { Width = 600, Height = 36, IsReadOnly = true, AcceptsReturn = false };
        var btn = new Button { Content = "Browse…", Background = Brushes.SteelBlue, Foreground = Brushes.White, Margin = new Thickness(8, 0, 0, 0) };
        _fields[key] = box;
        btn.Click += (_, _) => { using var dlg = new System.Windows.Forms.FolderBrowserDialog(); if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) box.Text = dlg.SelectedPath; };
        row.Children.Add(box); row.Children.Add(btn); ToolControls.Children.Add(row);
    }
    /// <summary>
    /// Every tool's file picker shares the "filesDisplay" key, so only a count is shown there; the
    /// actual paths live in _selectedFiles.
    /// </summary>
    private void AddBrowseFiles(string label, bool multiple)
    {
        AddLabel(label);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var box = new TextBox { Width = 600, Height = 36, IsReadOnly = true, AcceptsReturn = false };
        var btn = new Button { Content = "Choose files…", Background = Brushes.SteelBlue, Foreground = Brushes.White, Margin = new Thickness(8, 0, 0, 0) };
        _fields["filesDisplay"] = box;
        btn.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Multiselect = multiple, Title = label, Filter = "All files|*.*" };
            // A cancelled dialog leaves the existing selection untouched; a confirmed one replaces
            // it completely.
            if (dlg.ShowDialog() == true) { _selectedFiles.Clear(); _selectedFiles.AddRange(dlg.FileNames); box.Text = $"{_selectedFiles.Count} file(s) selected"; }
        };
        row.Children.Add(box); row.Children.Add(btn); ToolControls.Children.Add(row);
    }
    private void AddArchivePicker()
    {
        AddLabel("Existing archive to list or extract");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var box = new TextBox { Width = 600, Height = 36, IsReadOnly = true, AcceptsReturn = false };
        var btn = new Button { Content = "Choose archive…", Background = Brushes.SteelBlue, Foreground = Brushes.White, Margin = new Thickness(8, 0, 0, 0) };
        _fields["archive"] = box;
        btn.Click += (_, _) => { var dlg = new OpenFileDialog { Filter = "Archives|*.zip;*.7z;*.rar;*.tar;*.gz|All files|*.*" }; if (dlg.ShowDialog() == true) box.Text = dlg.FileName; };
        row.Children.Add(box); row.Children.Add(btn); ToolControls.Children.Add(row);
    }
    /// <summary>
    /// Wraps the action in Run, so an exception from it ends in the status bar instead of reaching
    /// the dispatcher.
    /// </summary>
    private void AddAction(string text, Action action)
    {
        var btn = new Button { Content = text, Background = Brushes.DodgerBlue, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 8, 0), MinWidth = 145 };
        btn.Click += (_, _) => Run(action); ToolControls.Children.Add(btn);
    }

    /// <summary>
    /// Missing keys read as an empty string, so tests such as Directory.Exists and
    /// IsNullOrWhiteSpace fail cleanly when a field is absent.
    /// </summary>
    private string Val(string key) => _fields.TryGetValue(key, out var box) ? box.Text.Trim() : "";
    /// <summary>
    /// Uses the dictionary indexer, so asking for a key not built on the current page throws
    /// KeyNotFoundException, which Run shows as an error.
    /// </summary>
    private int Choice(string key) => _choices[key].SelectedIndex;
    private void Run(Action action)
    {
        // The status is cleared first so that, when the action sets no message of its own,
        // "Completed." appears. A message set before an exception is overwritten by the error
        // text.
        try { StatusText.Text = ""; action(); if (string.IsNullOrWhiteSpace(StatusText.Text)) StatusText.Text = "Completed."; }
        catch (Exception ex) { StatusText.Text = "Error: " + ex.Message; }
    }

    /// <summary>
    /// Computes the old and new full path for each selected file without touching the disk; both
    /// preview and apply call it, so they always agree for the same inputs.
    /// </summary>
    private List<(string oldPath, string newPath)> MakeRenamePlan()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select one or more files first.");
        // Negative starting numbers are reset to 1.
        int.TryParse(Val("start"), out int start); if (start < 0) start = 1;
        var plan = new List<(string oldPath, string newPath)>();
        for (int i = 0; i < _selectedFiles.Count; i++)
        {
            var path = _selectedFiles[i]; var dir = Path.GetDirectoryName(path)!; string newName;
            // The file's position in the selection is added to the starting number, so with start
            // 5 the third file gets 7.
            if (!string.IsNullOrWhiteSpace(Val("template"))) newName = FileOps.ExpandTemplate(Val("template"), path, start + i, DateTime.Now);
            else
            {
                var ext = Path.GetExtension(path); var baseName = Path.GetFileNameWithoutExtension(path);
                // Find text is matched without regard to case and only inside the name without the
                // extension, so the extension is never altered by the replacement.
                if (!string.IsNullOrEmpty(Val("find"))) baseName = baseName.Replace(Val("find"), Val("replace"), StringComparison.OrdinalIgnoreCase);
                baseName = Val("prefix") + baseName + Val("suffix");
                // D3 pads to at least three digits: 7 becomes "007", while 1234 stays "1234".
                var number = (start + i).ToString("D3");
                if (Choice("sequence") == 1) baseName = number + "_" + baseName;
                if (Choice("sequence") == 2) baseName = baseName + "_" + number;
                newName = baseName + ext;
            }
            // The new name stays in the file's own folder, so renaming never moves a file to
            // another directory.
            plan.Add((path, Path.Combine(dir, newName)));
        }
        return plan;
    }
    private void PreviewRename()
    {
        var plan = MakeRenamePlan(); var lines = new System.Text.StringBuilder("RENAME PREVIEW\n");
        foreach (var p in plan) lines.AppendLine($"{Path.GetFileName(p.oldPath)}  →  {Path.GetFileName(p.newPath)}");
        OutputBox.Text = lines.ToString(); StatusText.Text = "Preview only. Select Apply rename to perform changes.";
    }
    private void ApplyRename()
    {
        var plan = MakeRenamePlan();
        // Checked before any move so a clash inside the plan, compared without regard to case,
        // aborts with nothing renamed.
        if (plan.GroupBy(p => p.newPath, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new IOException("Multiple files would have the same destination name.");
        foreach (var p in plan)
            if (!string.Equals(p.oldPath, p.newPath, StringComparison.OrdinalIgnoreCase) && File.Exists(p.newPath)) throw new IOException("Destination already exists: " + p.newPath);
        int changed = 0;
        try
        {
            foreach (var p in plan)
            {
                // Same-path entries are skipped, so a plan can report more files than it actually
                // renames.
                if (string.Equals(p.oldPath, p.newPath, StringComparison.OrdinalIgnoreCase)) continue;
                File.Move(p.oldPath, p.newPath); changed++;
            }
        }
        // When a move fails partway, the plan is still recorded, so the files already renamed can be
        // undone.
        catch when (changed > 0) { FileOps.SaveUndo(plan); throw; }
        // The undo record is saved only after the moves, covering the whole plan.
        FileOps.SaveUndo(plan);
        OutputBox.Text = $"Rename operation finished.\nFiles renamed: {changed}\n\n" + string.Join(Environment.NewLine, plan.Select(p => Path.GetFileName(p.oldPath) + " → " + Path.GetFileName(p.newPath)));
        StatusText.Text = "Rename completed. Original file contents were not modified.";
        // The selection now points to the renamed files, so a second preview or apply works on
        // their current names instead of paths that no longer exist.
        _selectedFiles.Clear(); _selectedFiles.AddRange(plan.Select(p => p.newPath)); _fields["filesDisplay"].Text = $"{_selectedFiles.Count} file(s) selected";
    }

    /// <summary>
    /// Walks the whole tree under folder, including every subfolder. Enumeration is lazy, so an
    /// access error can surface while the caller iterates.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string folder)
    {
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories);
    }
    /// <summary>
    /// Streams the file through the chosen algorithm and returns lowercase hexadecimal. Any name
    /// other than MD5, SHA1 or SHA512 falls back to SHA-256.
    /// </summary>
    private static string HashFile(string file, string algo = "SHA256")
    {
        using var stream = File.OpenRead(file);
        byte[] hash = algo switch
        {
            "MD5" => System.Security.Cryptography.MD5.HashData(stream),
            "SHA1" => System.Security.Cryptography.SHA1.HashData(stream),
            "SHA512" => System.Security.Cryptography.SHA512.HashData(stream),
            _ => System.Security.Cryptography.SHA256.HashData(stream)
        };
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Groups files under folder by size and SHA-256 and remembers the groups for
    /// RecycleDuplicates; nothing on disk is changed.
    /// </summary>
    private void FindDuplicates()
    {
        string folder = Val("folder");
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Choose an existing folder.");
        var files = EnumerateFiles(folder).ToList();
        var map = new Dictionary<string, List<string>>();
        foreach (var file in files)
        {
            try
            {
                // The byte length is part of the key, so two files only share a group when both
                // their size and their hash match, for example "1024:ab12…".
                string key = new FileInfo(file).Length + ":" + HashFile(file);
                if (!map.ContainsKey(key)) map[key] = new List<string>();
                map[key].Add(file);
            }
            catch { }
        }
        // Only keys with two or more files are duplicates; single files are dropped here.
        var groups = map.Where(g => g.Value.Count > 1).ToList();
        _dupGroups = groups.Select(g => g.Value).ToList();
        var sb = new System.Text.StringBuilder($"Scanned: {files.Count} files\nDuplicate groups: {groups.Count}\n\n");
        foreach (var group in groups)
        {
            // The size is read from the first file, which is valid for the whole group because
            // equal size is part of the key.
            sb.AppendLine($"GROUP ({new FileInfo(group.Value[0]).Length:N0} bytes)");
            foreach (var file in group.Value) sb.AppendLine("  " + file);
            sb.AppendLine();
        }
        OutputBox.Text = sb.ToString(); StatusText.Text = "Scan complete. No files were deleted or changed.";
    }
    private void HashFiles()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select files first.");
        // The array order must match the algorithm combo options, so index 2 selects SHA1.
        string[] names = { "SHA256", "SHA512", "SHA1", "MD5" }; string algo = names[Choice("algorithm")];
        var sb = new System.Text.StringBuilder("Algorithm: " + algo + "\n");
        foreach (var file in _selectedFiles) sb.AppendLine($"{HashFile(file, algo)}  {file}");
        OutputBox.Text = sb.ToString(); StatusText.Text = $"Hashed {_selectedFiles.Count} file(s).";
    }
    /// <summary>
    /// Pairs files by their path relative to each root, compared without regard to case, then
    /// reports which paths exist on one side only and which differ.
    /// </summary>
    private void CompareFolders()
    {
        string a = Val("folderA"), b = Val("folderB");
        if (!Directory.Exists(a) || !Directory.Exists(b)) throw new DirectoryNotFoundException("Choose both folders.");
        var fa = EnumerateFiles(a).ToDictionary(f => Path.GetRelativePath(a, f), f => f, StringComparer.OrdinalIgnoreCase);
        var fb = EnumerateFiles(b).ToDictionary(f => Path.GetRelativePath(b, f), f => f, StringComparer.OrdinalIgnoreCase);
        // The union with a sorted order gives one line per relative path, so a file in both
        // folders is listed once.
        var all = fa.Keys.Union(fb.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder("FOLDER COMPARISON\n"); int same = 0, diff = 0, onlyA = 0, onlyB = 0;
        foreach (var key in all)
        {
            if (!fa.ContainsKey(key)) { sb.AppendLine("ONLY IN SECOND: " + key); onlyB++; continue; }
            if (!fb.ContainsKey(key)) { sb.AppendLine("ONLY IN FIRST:  " + key); onlyA++; continue; }
            var infoA = new FileInfo(fa[key]); var infoB = new FileInfo(fb[key]);
            bool match = infoA.Length == infoB.Length;
            // Hashing only runs when the sizes already match, since files of different length
            // cannot have equal content; in size mode two files of equal length count as the same.
            if (match && Choice("deep") == 1) match = HashFile(fa[key]) == HashFile(fb[key]);
            if (match) same++; else { diff++; sb.AppendLine($"DIFFERENT: {key} (first {infoA.Length:N0} bytes; second {infoB.Length:N0} bytes)"); }
        }
        OutputBox.Text = $"First folder: {a}\nSecond folder: {b}\nSame: {same}\nDifferent: {diff}\nOnly in first: {onlyA}\nOnly in second: {onlyB}\n\n{sb}";
        StatusText.Text = "Comparison complete. Files were not modified.";
    }
    /// <summary>
    /// Returns only the first frame, so later pages of a multi-frame image are ignored. OnLoad
    /// decodes the pixels before the stream is disposed at the end of the method.
    /// </summary>
    private BitmapSource LoadBitmap(string file)
    {
        using var input = File.OpenRead(file);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return decoder.Frames[0];
    }
    /// <summary>
    /// JPG uses quality 92; any unrecognised format name falls back to PNG.
    /// </summary>
    private static BitmapEncoder Encoder(string fmt)
    {
        return fmt switch { "JPG" => new JpegBitmapEncoder { QualityLevel = 92 }, "BMP" => new BmpBitmapEncoder(), "GIF" => new GifBitmapEncoder(), "TIFF" => new TiffBitmapEncoder(), _ => new PngBitmapEncoder() };
    }
    /// <summary>
    /// Saves a PNG copy of each selected image scaled by a percentage or to a target size. A
    /// failure on one file is logged and the loop goes on.
    /// </summary>
    private void ResizeImages()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select images first."); string outputDir = Val("outdir"); if (!Directory.Exists(outputDir)) throw new DirectoryNotFoundException("Choose an existing output folder.");
        int width = 0, height = 0, percent = 0; int.TryParse(Val("width"), out width); int.TryParse(Val("height"), out height); int.TryParse(Val("percent"), out percent);
        var sb = new System.Text.StringBuilder(); int done = 0; foreach (var file in _selectedFiles)
        try { var bmp = LoadBitmap(file); double factor, targetW, targetH; if (Choice("resizeMode") == 1) { if (percent < 1 || percent > 500) throw new ArgumentException("Percentage must be between 1 and 500."); factor = percent / 100.0; targetW = bmp.PixelWidth * factor; targetH = bmp.PixelHeight * factor; } else { if (width < 1 || height < 1) throw new ArgumentException("Width and height must be positive."); if (Choice("keep") == 0) { factor = Math.Min((double)width / bmp.PixelWidth, (double)height / bmp.PixelHeight); targetW = bmp.PixelWidth * factor; targetH = bmp.PixelHeight * factor; } else { targetW = width; targetH = height; } }
            // The scale factors come from target over source size, so in stretch mode each axis
            // scales independently and the ratio may change.
            var transformed=new TransformedBitmap(bmp,new ScaleTransform(targetW/bmp.PixelWidth,targetH/bmp.PixelHeight));
            // The result is always PNG with "_resized" added, and the path is passed through
            // FileOps.UniquePath before saving. The printed size is truncated to whole pixels.
            var outPath = FileOps.UniquePath(outputDir, Path.GetFileNameWithoutExtension(file) + "_resized.png"); SaveBitmap(transformed, outPath, "PNG"); sb.AppendLine($"{file} → {outPath} ({(int)targetW}x{(int)targetH})"); done++;
        }
        catch(Exception ex){ sb.AppendLine($"FAILED {file}: {ex.Message}"); }
        OutputBox.Text=sb.ToString(); StatusText.Text=$"Resized {done} of {_selectedFiles.Count} image(s)."; }
    private void ConvertImages()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select images first."); string outputDir = Val("outdir"); if (!Directory.Exists(outputDir)) throw new DirectoryNotFoundException("Choose an existing output folder.");
        // The array order must match the format combo. The lowercased name becomes the extension,
        // so JPG gives ".jpg" and TIFF gives ".tiff".
        string[] formats = { "PNG", "JPG", "BMP", "GIF", "TIFF" }; string format = formats[Choice("format")]; string ext = format.ToLowerInvariant();
        var sb = new System.Text.StringBuilder(); int done = 0;
        foreach (var file in _selectedFiles)
        try { var bmp = LoadBitmap(file); var outPath = FileOps.UniquePath(outputDir, Path.GetFileNameWithoutExtension(file) + "." + ext); SaveBitmap(bmp, outPath, format); sb.AppendLine($"{file} → {outPath}"); done++; }
        catch(Exception ex){ sb.AppendLine($"FAILED {file}: {ex.Message}"); }
        OutputBox.Text=sb.ToString(); StatusText.Text=$"Converted {done} of {_selectedFiles.Count} image(s).";
    }
    /// <summary>
    /// Encodes a single frame and writes it with File.Create, which replaces a file already at
    /// path; callers supply paths from FileOps.UniquePath.
    /// </summary>
    private static void SaveBitmap(BitmapSource bitmap, string path, string format)
    {
        var encoder = Encoder(format);
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Sends every file except one per group to the Recycle Bin, after a confirmation prompt.
    /// </summary>
    private void RecycleDuplicates()
    {
        if (_dupGroups.Count == 0) throw new InvalidOperationException("Find duplicates first.");
        var extras = new List<string>();
        foreach (var group in _dupGroups)
        {
            // The file kept is the one with the earliest creation time; on a tie, the path that
            // sorts first without regard to case wins.
            var keep = group.OrderBy(f => new FileInfo(f).CreationTimeUtc).ThenBy(f => f, StringComparer.OrdinalIgnoreCase).First();
            extras.AddRange(group.Where(f => !string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)));
        }
        if (extras.Count == 0) { StatusText.Text = "No extra copies to remove."; return; }
        // Answering No returns before anything changes, and _dupGroups stays filled so recycling
        // can be tried again.
        if (MessageBox.Show(this, $"Move {extras.Count} extra file(s) to the Recycle Bin? The oldest file in each group is kept.", "QuavoNor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var sb = new System.Text.StringBuilder(); int n = 0;
        foreach (var file in extras)
        {
            try { FileOps.Recycle(file); sb.AppendLine("Recycled " + file); n++; }
            catch (Exception ex) { sb.AppendLine($"FAILED {file}: {ex.Message}"); }
        }
        // The groups are cleared even when some files failed, so a new scan is needed before
        // recycling again.
        OutputBox.Text = sb.ToString(); StatusText.Text = $"Sent {n} of {extras.Count} file(s) to the Recycle Bin."; _dupGroups = new();
    }

    /// <summary>
    /// Builds the sync plan from the current folder contents and only shows it.
    /// </summary>
    private void PreviewSync()
    {
        var changes = FileOps.PlanSync(RequireDir("folderA"), RequireDir("folderB"), Choice("syncMode") == 1);
        OutputBox.Text = FileOps.Describe(changes); StatusText.Text = "Preview only. Apply sync to change the destination.";
    }
    private void ApplySync()
    {
        bool removeExtras = Choice("syncMode") == 1;
        // The plan is rebuilt here instead of reusing the preview, so it reflects the folders as
        // they are at the moment of applying.
        var changes = FileOps.PlanSync(RequireDir("folderA"), RequireDir("folderB"), removeExtras);
        int removeCount = changes.Count(p => p.Action == "delete");
        // Confirmation is only asked when the plan holds "delete" entries; declining stops the
        // whole sync, including the copies.
        if (removeCount > 0 && MessageBox.Show(this, $"Send {removeCount} file(s) that are only in the destination to the Recycle Bin?", "QuavoNor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        OutputBox.Text = FileOps.ApplySync(changes); StatusText.Text = "Sync finished.";
    }

    private void ShowMetadata()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select a file first.");
        // Each file's report is separated by a blank line.
        OutputBox.Text = string.Join(Environment.NewLine + Environment.NewLine, _selectedFiles.Select(FileOps.Metadata));
    }
    private void CompressImages()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select images first."); string outputDir = RequireDir("outdir");
        // Only a non-numeric entry is rejected here; the number itself is passed on to
        // FileOps.CompressImage.
        if (!int.TryParse(Val("quality"), out int quality)) throw new ArgumentException("Enter a quality from 1 to 100.");
        bool webp = Choice("imgfmt") == 1; var sb = new System.Text.StringBuilder(); int done = 0;
        foreach (var file in _selectedFiles)
        try { var item = FileOps.CompressImage(file, outputDir, webp, quality); sb.AppendLine($"{file} → {item.Dest} ({item.Before:N0} → {item.After:N0} bytes)"); done++; }
        catch (Exception ex) { sb.AppendLine($"FAILED {file}: {ex.Message}"); }
        OutputBox.Text = sb.ToString(); StatusText.Text = $"Compressed {done} of {_selectedFiles.Count} image(s). Originals were kept.";
    }
    /// <summary>
    /// Operation index follows the pdfop options: 0 merges all selected files into one, 1 splits
    /// each file, and any other index recompresses each file.
    /// </summary>
    private void RunPdf()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select PDF files first."); string outputDir = RequireDir("outdir"); int op = Choice("pdfop");
        // An empty name becomes "merged.pdf" and a missing extension is added, so "report" becomes
        // "report.pdf" before FileOps.UniquePath is applied.
        if (op == 0) { string requestedName = Val("pdfname"); if (string.IsNullOrWhiteSpace(requestedName)) requestedName = "merged.pdf"; if (!requestedName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) requestedName += ".pdf"; string output = FileOps.UniquePath(outputDir, requestedName); FileOps.MergePdf(_selectedFiles, output); OutputBox.Text = $"Merged {_selectedFiles.Count} file(s) into {output}"; }
        else if (op == 1)
        { var sb = new System.Text.StringBuilder(); foreach (var file in _selectedFiles) sb.AppendLine($"{file}: {FileOps.SplitPdf(file, outputDir)} page(s)"); OutputBox.Text = sb.ToString(); }
        else
        { var sb = new System.Text.StringBuilder(); foreach (var file in _selectedFiles) { var item = FileOps.CompressPdf(file, outputDir); sb.AppendLine($"{file} → {item.Dest} ({item.Before:N0} → {item.After:N0} bytes)"); } OutputBox.Text = sb.ToString(); }
        // This message is set for all three operations, merge and split included.
        StatusText.Text = "PDF tool finished. This recompresses PDF streams. It does not downsample images inside the PDF.";
    }
    private void ListArchive() => OutputBox.Text = FileOps.ListArchive(RequireFile("archive"));
    /// <summary>
    /// The archive path is checked before the output folder, so a missing archive is reported
    /// first.
    /// </summary>
    private void ExtractArchive() { int n = FileOps.ExtractArchive(RequireFile("archive"), RequireDir("outdir")); OutputBox.Text = $"Extracted {n} file(s). Existing files were not overwritten."; StatusText.Text = "Extract finished."; }
    private void CreateArchive()
    {
        if (_selectedFiles.Count == 0) throw new InvalidOperationException("Select files to archive."); string outputDir = RequireDir("outdir"); bool sevenZip = Choice("arctype") == 1;
        // The new archive is named archive.zip or archive.7z and passed through FileOps.UniquePath
        // inside the output folder.
        string output = FileOps.UniquePath(outputDir, sevenZip ? "archive.7z" : "archive.zip"); FileOps.CreateArchive(_selectedFiles, output, sevenZip); OutputBox.Text = $"Created {output} with {_selectedFiles.Count} file(s)."; }
    /// <summary>
    /// Returns the trimmed folder path or throws, which Run turns into a status message.
    /// </summary>
    private string RequireDir(string key)
    {
        string path = Val(key); if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Choose an existing folder."); return path;
    }
    private string RequireFile(string key)
    {
        string path = Val(key); if (!File.Exists(path)) throw new FileNotFoundException("Choose an existing file."); return path;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Shows a copy cursor only when the drag carries file paths; anything else shows the
        // no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Splits dropped paths into existing files and folders and routes them by the open tool. Paths
    /// that are neither file nor folder are dropped silently.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var dropped = ((string[])e.Data.GetData(DataFormats.FileDrop)).ToList();
        var files = dropped.Where(File.Exists).ToList();
        var folders = dropped.Where(Directory.Exists).ToList();
        switch (_tool)
        {
            case "Dashboard":
            case "About":
                PageSubtitle.Text = "Open a tool, then drop files or folders here."; break;
            case "Duplicate Finder":
                if (folders.Count == 0) { StatusText.Text = "Drop a folder to scan."; return; }
                // Only the first dropped folder is used; dropped files are ignored by this tool.
                SetField("folder", folders[0]); StatusText.Text = "Folder set. Choose Find duplicates."; break;
            case "Folder Compare" or "Folder Sync":
                // Fills the first empty folder field, then the second. Once both are set, further
                // folders are ignored until a field is cleared by rebuilding the page.
                foreach (var folder in folders)
                {
                    if (string.IsNullOrWhiteSpace(Val("folderA"))) SetField("folderA", folder);
                    else if (string.IsNullOrWhiteSpace(Val("folderB"))) SetField("folderB", folder);
                }
                StatusText.Text = folders.Count == 0 ? "Drop folders." : "Folder set.";
                break;
            case "Archives":
                // The first file with an archive extension becomes the archive to list or extract;
                // every other dropped file becomes content for a new archive.
                var archive = files.FirstOrDefault(IsArchive);
                if (archive is not null && _fields.ContainsKey("archive")) SetField("archive", archive);
                var contents = files.Where(f => !IsArchive(f)).ToList();
                // Directory.GetFiles takes only the folder's top level, so files in subfolders are
                // not added.
                foreach (var folder in folders) contents.AddRange(Directory.GetFiles(folder));
                // The selection is replaced only when there is content, so dropping just an
                // archive keeps the earlier file list.
                if (contents.Count > 0) SetFiles(contents);
                StatusText.Text = "Drop received."; break;
            case "Image Resizer" or "Format Converter" or "Image Compress":
                foreach (var folder in folders) files.AddRange(Directory.GetFiles(folder));
                // When a folder was dropped and no output folder is set, the first dropped folder
                // also becomes the output folder, so new copies are written beside the originals.
                SetFiles(files); if (folders.Count > 0 && _fields.ContainsKey("outdir") && string.IsNullOrWhiteSpace(Val("outdir"))) SetField("outdir", folders[0]); StatusText.Text = $"{_selectedFiles.Count} file(s) ready."; break;
            default:
                foreach (var folder in folders) files.AddRange(Directory.GetFiles(folder));
                // PDF Tools keeps only paths ending in .pdf; other tools take every dropped file.
                if (_tool == "PDF Tools") files = files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
                SetFiles(files); StatusText.Text = $"{_selectedFiles.Count} file(s) ready."; break;
        }
    }
    /// <summary>
    /// Decides by extension alone, ignoring case, without opening the file.
    /// </summary>
    private static bool IsArchive(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) || ext.Equals(".7z", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".rar", StringComparison.OrdinalIgnoreCase) || ext.Equals(".tar", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".gz", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Replaces the selection, dropping paths that repeat without regard to case; an empty list
    /// clears it.
    /// </summary>
    private void SetFiles(List<string> files)
    {
        _selectedFiles.Clear(); _selectedFiles.AddRange(files.Distinct(StringComparer.OrdinalIgnoreCase));
        if (_fields.TryGetValue("filesDisplay", out var box)) box.Text = $"{_selectedFiles.Count} file(s) selected";
    }
    private void SetField(string key, string value)
    {
        if (_fields.TryGetValue(key, out var box)) box.Text = value;
    }

    private void Copy_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrEmpty(OutputBox.Text)) { Clipboard.SetText(OutputBox.Text); StatusText.Text = "Results copied."; } }
    private void Clear_Click(object sender, RoutedEventArgs e) { OutputBox.Clear(); StatusText.Text = ""; }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while the XAML is still loading, before these named elements are
        // assigned, so the guard avoids a null reference.
        if (NavPanel is null || SearchBox is null) return;
        var query = SearchBox.Text.Trim();
        // A button stays visible when the query is empty or its Tag contains the query, ignoring
        // case; the match is on the tag, not the button's caption.
        foreach (Button b in NavPanel.Children.OfType<Button>()) b.Visibility = string.IsNullOrEmpty(query) || (b.Tag?.ToString() ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    }
}
