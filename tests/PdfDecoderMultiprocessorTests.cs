/*
 * Tests drive the static PdfDecoderMultiprocessor against two sample PDFs, running most cases
 * twice: with PagesCountThreshold 0, so pages are rendered by worker processes, and with 2, so
 * they stay in this process. Helpers open the sample files, decode rendered images back to pixels
 * and list the temp-directory map files, so that each test can check that no map outlives its
 * call. The constructor resets the threshold and calls Init before every test. Tests that change
 * ForceCompile, ParallelCount or the trace listeners restore them in finally blocks, because the
 * multiprocessor's state is shared by all tests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.PdfReader.Multiprocessing;
using SkiaSharp;
using Xunit;

// the multiprocessor is static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// data/pages.pdf: three pages 72 pt high and 144, 216 and 288 pt wide; page 1 is black on its left half (x < 72),
// page 2 has a red square annotation over x 72..144. data/encrypted.pdf is the same, user password us"er\pw.
public class PdfDecoderMultiprocessorTests {
    private const string Password = "us\"er\\pw";
    private static readonly int[] PageWidths = { 144, 216, 288 };

    public PdfDecoderMultiprocessorTests() {
        // xUnit builds a new instance for each test, so every test starts from threshold 0,
        // whatever an earlier theory set.
        PdfDecoderMultiprocessor.PagesCountThreshold = 0;
        PdfDecoderMultiprocessor.Init();
    }

    private static FileStream Pdf(string name = "pages.pdf") {
        return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "data", name));
    }

    /// <summary>
    /// AtalaImage exposes only its size and Save, so pixels are reached by encoding to PNG and
    /// decoding it again.
    /// </summary>
    private static SKBitmap Pixels(AtalaImage image) {
        var png = new MemoryStream();
        image.Save(png);
        png.Position = 0;
        return SKBitmap.Decode(png);
    }

    private static string[] MapFiles() {
        // A file counts as a map when its name, with "_out" removed, parses as a GUID; this picks
        // out both source and result maps from the shared temp directory.
        return Directory.GetFiles(Path.GetTempPath()).Where(f => Guid.TryParse(Path.GetFileName(f).Replace("_out", ""), out _)).ToArray();
    }

    private static void AssertNoMapLeft(string[] mapsBefore) {
        // the last worker's completion removes the map, just after the call returns
        SpinWait.SpinUntil(() => MapFiles().Length == mapsBefore.Length, 5000);
        Assert.Equal(mapsBefore, MapFiles());
    }

    private static ConcurrentDictionary<int, AtalaImage> ReadPages(PdfDecoderMultiprocessorSettings settings, CancellationToken token = default) {
        var pages = new ConcurrentDictionary<int, AtalaImage>();
        using (FileStream pdf = Pdf()) {
            // TryAdd returns false for an index already present, so a page handed on twice fails
            // the test.
            PdfDecoderMultiprocessor.ReadPdfPages(settings, pdf, (image, pageIndex) => Assert.True(pages.TryAdd(pageIndex, image)), token);
        }
        return pages;
    }

    private static void AssertPages(ConcurrentDictionary<int, AtalaImage> pages, int resolution) {
        Assert.Equal(new[] { 0, 1, 2 }, pages.Keys.OrderBy(k => k));
        foreach (var page in pages) {
            // Width is points times resolution over 72: page index 2, 288 pt wide at 144 dpi,
            // gives 288 * 144 / 72 = 576 pixels; the 72 pt height always gives exactly the
            // resolution.
            Assert.Equal(PageWidths[page.Key] * resolution / 72, page.Value.Width);
            Assert.Equal(resolution, page.Value.Height);
        }
    }

    private static void AssertRegion(AtalaImage image) {
        // page 1 from x 60 to 84: black, then white
        Assert.Equal(new Size(100, 50), new Size(image.Width, image.Height));
        // 24 points fill 100 pixels, about 4.17 pixels per point; the black edge at x 72 lies 12
        // points in, at pixel 50, so pixel 20 is black and pixel 80 white.
        SKBitmap pixels = Pixels(image);
        Assert.Equal(SKColors.Black, pixels.GetPixel(20, 25));
        Assert.Equal(SKColors.White, pixels.GetPixel(80, 25));
    }

    private static AtalaImage Region(PdfDecoderMultiprocessorSettings settings) {
        using (FileStream pdf = Pdf()) {
            return PdfDecoderMultiprocessor.RasterizeScaledRegion(settings, pdf, 0, new Rectangle(60, 0, 24, 72), new Size(100, 50));
        }
    }

    [Fact]
    public void InitCompilesAWorkerThatAnswers() {
        string exePath = Path.Combine(AppContext.BaseDirectory, "PdfDecoderConsole");
        // Deleting the launcher and forcing a compile makes Init build the worker afresh rather
        // than reuse an existing one.
        File.Delete(exePath);
        PdfDecoderMultiprocessor.ForceCompile = true;
        try {
            PdfDecoderMultiprocessor.Init();
        }
        finally {
            PdfDecoderMultiprocessor.ForceCompile = false;
        }
        // The map names do not exist, so the worker fails on opening the source, answers ERROR and
        // writes an exception naming that file to its error stream.
        var start = new ProcessStartInfo(exePath, "\"missing\" \"missing_out\" --mode=2 --usetiedlic=true --frameindex=0 --resolution=") {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process worker = Process.Start(start)) {
            Assert.Equal("ERROR", worker.StandardOutput.ReadLine());
            Assert.Contains("missing", worker.StandardError.ReadToEnd());
            // The worker waits for a line before it exits, so the test sends one and then allows
            // ten seconds.
            worker.StandardInput.WriteLine();
            Assert.True(worker.WaitForExit(10000));
        }
    }

    // threshold 0: worker processes; 2, below the page count: this process
    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void NewAtalaImageRendersThePageAtTheResolution(int threshold) {
        PdfDecoderMultiprocessor.PagesCountThreshold = threshold;
        string[] mapsBefore = MapFiles();
        using (FileStream pdf = Pdf()) {
            AtalaImage image = PdfDecoderMultiprocessor.NewAtalaImage(new PdfDecoderMultiprocessorSettings { Resolution = 144 }, pdf, 2);
            // Page index 2 is 288 by 72 pt; at 144 dpi that is 576 by 144 pixels.
            Assert.Equal(new Size(576, 144), new Size(image.Width, image.Height));
        }
        AssertNoMapLeft(mapsBefore);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void ReadPdfPagesHandsOnEachPageWithItsIndex(int threshold) {
        PdfDecoderMultiprocessor.PagesCountThreshold = threshold;
        string[] mapsBefore = MapFiles();
        var pages = ReadPages(new PdfDecoderMultiprocessorSettings { Resolution = 144 });
        // in this process the handlers run as tasks
        SpinWait.SpinUntil(() => pages.Count == 3, 10000);
        AssertPages(pages, 144);
        AssertNoMapLeft(mapsBefore);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void RasterizeScaledRegionDrawsTheRegionAtScaledSize(int threshold) {
        PdfDecoderMultiprocessor.PagesCountThreshold = threshold;
        string[] mapsBefore = MapFiles();
        AssertRegion(Region(new PdfDecoderMultiprocessorSettings()));
        AssertNoMapLeft(mapsBefore);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void SettingsReachTheRenderer(int threshold) {
        PdfDecoderMultiprocessor.PagesCountThreshold = threshold;
        using (FileStream pdf = Pdf("encrypted.pdf")) {
            AtalaImage image = PdfDecoderMultiprocessor.NewAtalaImage(new PdfDecoderMultiprocessorSettings { Resolution = 72, Password = Password }, pdf, 0);
            // The encrypted copy opens with the right password; its first page, 144 by 72 pt at 72
            // dpi, gives 144 by 72 pixels.
            Assert.Equal(new Size(144, 72), new Size(image.Width, image.Height));
        }
        foreach (var annotations in new[] { AnnotationRenderSettings.RenderAll, AnnotationRenderSettings.RenderNone }) {
            var settings = new PdfDecoderMultiprocessorSettings { Resolution = 72, RenderSettings = new RenderSettings { AnnotationSettings = annotations } };
            using (FileStream pdf = Pdf()) {
                // At 72 dpi one pixel is one point, so (108, 36) is the middle of the annotation's
                // 72..144 span, halfway down the page.
                SKColor annotation = Pixels(PdfDecoderMultiprocessor.NewAtalaImage(settings, pdf, 1)).GetPixel(108, 36);
                Assert.Equal(annotations == AnnotationRenderSettings.RenderAll ? SKColors.Red : SKColors.White, annotation);
            }
        }
    }

    [Fact]
    public void AFailedWorkerGivesNullAndLogsItsError() {
        var log = new StringWriter();
        var listener = new TextWriterTraceListener(log);
        Trace.Listeners.Add(listener);
        try {
            using (FileStream pdf = Pdf("encrypted.pdf")) {
                // With threshold 0 this runs in a worker; a wrong password yields null instead of
                // an exception.
                Assert.Null(PdfDecoderMultiprocessor.NewAtalaImage(new PdfDecoderMultiprocessorSettings { Password = "wrong" }, pdf, 0));
            }
        }
        finally {
            Trace.Listeners.Remove(listener);
        }
        // The logged error text has to mention the password for the failure to count as reported.
        Assert.Contains("password", log.ToString());
    }

    [Fact]
    public void ACancelledTokenEndsTheCall() {
        string[] mapsBefore = MapFiles();
        // The token is cancelled from the start; the single-page call gives null, and every page
        // ReadPdfPages hands on must be null too.
        var cancelled = new CancellationToken(true);
        using (FileStream pdf = Pdf()) {
            Assert.Null(PdfDecoderMultiprocessor.NewAtalaImage(new PdfDecoderMultiprocessorSettings(), pdf, 0, cancelled));
        }
        Assert.All(ReadPages(new PdfDecoderMultiprocessorSettings(), cancelled).Values, Assert.Null);
        AssertNoMapLeft(mapsBefore);
    }

    private static int Workers() {
        // Worker processes are found by their command line under /proc; directories without a
        // readable cmdline raise IOException and count as none.
        return Directory.GetDirectories("/proc").Count(process => {
            try {
                return File.ReadAllText(process + "/cmdline").Contains("PdfDecoderConsole.dll");
            }
            catch (IOException) {
                return false;
            }
        });
    }

    [Fact]
    public async Task ParallelCountBoundsTheWorkers() {
        // A limit of zero is rejected outright.
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfDecoderMultiprocessor.ParallelCount = 0);
        // enough pool threads that the pool itself does not run the workers one by one
        ThreadPool.SetMinThreads(8, 8);
        // One worker at a time, while one ReadPdfPages call and three NewAtalaImage calls compete
        // for it.
        PdfDecoderMultiprocessor.ParallelCount = 1;
        int mostWorkers = 0;
        var pages = Task.Run(() => ReadPages(new PdfDecoderMultiprocessorSettings()));
        // and callers adding their pages at the same time
        var images = Enumerable.Range(0, 3).Select(page => Task.Run(() => {
            using (FileStream pdf = Pdf()) {
                return PdfDecoderMultiprocessor.NewAtalaImage(new PdfDecoderMultiprocessorSettings(), pdf, page);
            }
        })).ToArray();
        try {
            // This loop samples the worker count until all four tasks finish, keeping the highest
            // count seen.
            while (!pages.IsCompleted || !images.All(image => image.IsCompleted)) {
                mostWorkers = Math.Max(mostWorkers, Workers());
            }
        }
        finally {
            // Restored to the processor count so later tests are not held to one worker.
            PdfDecoderMultiprocessor.ParallelCount = Environment.ProcessorCount;
        }
        Assert.Equal(3, (await pages).Count);
        Assert.All(await Task.WhenAll(images), Assert.NotNull);
        // Exactly one worker was seen at any moment, across all four concurrent callers.
        Assert.Equal(1, mostWorkers);
    }
}
