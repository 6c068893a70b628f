/*
 * Runs the built program under mono against real image, PDF and torrent tools and checks the files
 * it leaves behind. xUnit makes a new instance for each test, so each test gets its own temp
 * folder with the Manual/PDF-Extract, New folder/ToTorrent and New folder/work/book tree. Each
 * test seeds that tree with files made by convert or plain writes, calls Start with one switch,
 * then inspects results through identify, pdftk or transmission-show. Every process goes through
 * Run, which fails the test on a nonzero exit and returns standard output.
 */
using System.Diagnostics;
using Xunit;

namespace _05_AddMeta.Tests;

// Each test runs the built 05_AddMeta.exe under mono, as a user does, in a fresh work folder with
// its settings pointing at Debian's tools and the stand-ins in stubs/.
public class ProgramTests : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Takes the configuration folder name from the test's own output path, so a Debug test run
    /// under bin/Debug/net8.0 looks for src/bin/Debug/net48.
    /// </summary>
    static readonly string Exe = Path.Combine(Root, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48", "05_AddMeta.exe");
    const string Banner = "Copyright (c) 2017 ScanArchive.example pdf creating help utility";

    readonly string work = Directory.CreateTempSubdirectory("retro-work").FullName;
    string Extract => Path.Combine(work, "Manual", "PDF-Extract");
    string NewFolder => Path.Combine(work, "Manual", "New folder");
    string ToTorrent => Path.Combine(NewFolder, "ToTorrent");
    string Book => Path.Combine(NewFolder, "work", "book");

    public ProgramTests()
    {
        Directory.CreateDirectory(Extract);
        Directory.CreateDirectory(Book);
        Directory.CreateDirectory(ToTorrent);
    }

    public void Dispose() => Directory.Delete(work, true);

    /// <summary>
    /// Walks up one folder at a time until it finds src/05_AddMeta.csproj. The trailing slash is
    /// trimmed first, because GetDirectoryName of a path ending in a separator returns that same
    /// folder.
    /// </summary>
    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "src", "05_AddMeta.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    static string Run(string file, params string[] args) => Run(new ProcessStartInfo(file, args));

    static string Run(ProcessStartInfo start)
    {
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        // Closing input right away means a child that reads standard input sees end of stream
        // instead of waiting forever.
        process.StandardInput.Close();
        // Error output is read in the background while standard output is read here, so neither
        // pipe can fill up and stall the child.
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The failure message carries the command line and both outputs, so a failing tool call
        // explains itself.
        Assert.True(process.ExitCode == 0, $"{start.FileName} {string.Join(" ", start.ArgumentList)}: {output}{errors.Result}");
        return output;
    }

    string Start(params string[] args)
    {
        var start = new ProcessStartInfo("mono", [Exe, .. args]);
        start.Environment["RETRO_WORK"] = work;
        // PDFTK and IVIEW point into the repository's stubs folder. The other tools are bare
        // names, which are found on PATH.
        start.Environment["PDFTK"] = Path.Combine(Root, "stubs", "pdftk");
        start.Environment["GS"] = "gs";
        start.Environment["IVIEW"] = Path.Combine(Root, "stubs", "i_view32");
        start.Environment["CONVERT"] = "convert";
        start.Environment["TRANSMISSION_CREATE"] = "transmission-create";
        return Run(start);
    }

    static string[] PageSizes(string pdf) =>
        Run("pdftk", pdf, "dump_data").Split('\n').Where(l => l.StartsWith("PageMediaDimensions:")).ToArray();

    [Theory]
    [InlineData("-help", "-help Help text")]
    [InlineData("-v", "Version 0.01")]
    public void HelpAndVersionPrintTheBannerAndTheirText(string arg, string text)
    {
        string output = Start(arg);
        // The banner must be followed directly by a newline and the switch's own text.
        Assert.Contains(Banner + "\n" + text, output);
        Assert.Contains("Jobs done...", output);
    }

    [Fact]
    public void SwitchInTheWrongCasePrintsTheBannerAloneAndRunsNoJob()
    {
        // Inputs for the extract, g4compress and createtorrent jobs are all seeded here. Their
        // outputs staying absent shows that the upper-case switch starts none of them.
        Run("convert", "-size", "36x36", "xc:white", Path.Combine(Extract, "one.pdf"));
        Run("convert", "-size", "10x10", "xc:gray", Path.Combine(Book, "_0001.tif"));
        Directory.CreateDirectory(Path.Combine(ToTorrent, "set"));

        string output = Start("-V");

        Assert.Contains(Banner, output);
        Assert.DoesNotContain("Version", output);
        Assert.False(Directory.Exists(Path.Combine(Extract, "one")));
        Assert.False(Directory.Exists(Path.Combine(Book, "g4out")));
        Assert.False(File.Exists(Path.Combine(ToTorrent, "set.torrent")));
    }

    [Theory]
    [InlineData]
    [InlineData("-extract")]
    public void StartOrExtractTurnsEachPdfInto600DpiTiffPages(params string[] args)
    {
        // Makes a two-page PDF of 36 by 36 points.
        Run("convert", "-size", "36x36", "xc:white", "xc:black", Path.Combine(Extract, "two.pdf"));

        Start(args);

        string pages = Path.Combine(Extract, "two");
        // GetFiles gives no guaranteed order, so the names are sorted before comparing.
        Assert.Equal(["_0001.tif", "_0002.tif"], Directory.GetFiles(pages).Select(Path.GetFileName).Order());
        // 36 points is half an inch, and at 600 dpi that gives 300 pixels.
        Assert.Equal("600 600 300x300", Run("identify", "-format", "%x %y %wx%h", Path.Combine(pages, "_0002.tif")));
    }

    [Fact]
    public void MetaStampsMetadataIntoEachRecognizedPdf()
    {
        File.WriteAllText(Path.Combine(work, "metadata.txt"), "InfoBegin\nInfoKey: Title\nInfoValue: Scanned Manual\n");
        Run("convert", "-size", "36x36", "xc:white", Path.Combine(NewFolder, "book_recognized.pdf"));
        Run("convert", "-size", "36x36", "xc:white", Path.Combine(NewFolder, "other.pdf"));

        Start("-meta");

        // Only the file ending in _recognized is processed, and its output drops that suffix.
        // other.pdf produces nothing.
        Assert.Equal(["book.pdf"], Directory.GetFiles(ToTorrent).Select(Path.GetFileName));
        Assert.Contains("InfoKey: Title\nInfoValue: Scanned Manual", Run("pdftk", Path.Combine(ToTorrent, "book.pdf"), "dump_data"));
    }

    [Fact]
    public void G4CompressMakesGroup4CopiesOfTheTopLevelTiffs()
    {
        Run("convert", "-size", "20x10", "xc:gray", Path.Combine(Book, "_0001.tif"));
        Run("convert", "-size", "30x10", "xc:white", Path.Combine(Book, "_0002.tif"));

        Start("-g4compress");

        string g4out = Path.Combine(Book, "g4out");
        Assert.Equal(["_0001.tif", "_0002.tif"], Directory.GetFiles(g4out).Select(Path.GetFileName).Order());
        // Checks both the compression type and that the 30x10 size of the source page is kept.
        Assert.Equal("Group4 30x10", Run("identify", "-format", "%C %wx%h", Path.Combine(g4out, "_0002.tif")));
    }

    [Fact]
    public void MakePdfJoinsThePagesInNameOrderWithTheCreditsPageLast()
    {
        Run("convert", "-size", "30x40", "xc:blue", Path.Combine(work, "brought_to_you_by_[PAGEKEEPER].pdf"));
        // Pages are written out of name order. The 50x50 page in g4out must not appear, which
        // shows only top-level TIFFs are joined.
        Run("convert", "-size", "20x10", "xc:gray", Path.Combine(Book, "_0002.tif"));
        Run("convert", "-size", "10x10", "xc:gray", Path.Combine(Book, "_0001.tif"));
        Directory.CreateDirectory(Path.Combine(Book, "g4out"));
        Run("convert", "-size", "50x50", "xc:gray", Path.Combine(Book, "g4out", "_0001.tif"));

        Start("-makepdf");

        // The expected sizes follow _0001, then _0002, then the 30x40 credits page from the work
        // root.
        Assert.Equal(["PageMediaDimensions: 10 10", "PageMediaDimensions: 20 10", "PageMediaDimensions: 30 40"],
            PageSizes(Path.Combine(NewFolder, "work", "book.pdf")));
    }

    [Fact]
    public void CreateTorrentMakesAPrivateTorrentOfEachFolderAndNotesIt()
    {
        Directory.CreateDirectory(Path.Combine(ToTorrent, "set"));
        File.WriteAllText(Path.Combine(ToTorrent, "set", "book.pdf"), "pages");

        Start("-createtorrent");

        string show = Run("transmission-show", Path.Combine(ToTorrent, "set.torrent"));
        Assert.Contains("Comment: From the archives of http://scanarchive.example", show);
        Assert.Contains("Privacy: Private torrent", show);
        Assert.Contains("udp://tracker.scanarchive.example:6969", show);
        // The note file holds a blank line and then the torrent's file name.
        Assert.Equal("\ntorrent: set.torrent\n", File.ReadAllText(Path.Combine(ToTorrent, "set.txt")));
    }
}
