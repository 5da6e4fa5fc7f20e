// Renders every page of a PDF, and a region of its first page, through worker processes.
// usage: Example <pdf> <output folder> [password]
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Atalasoft.Imaging;
using Atalasoft.PdfReader.Multiprocessing;

// The argument true makes the listener write to standard error, so errors the multiprocessor
// reports through Trace appear beside the program's own error line.
Trace.Listeners.Add(new ConsoleTraceListener(true));
try {
    PdfDecoderMultiprocessor.Init();
    var settings = new PdfDecoderMultiprocessorSettings { Resolution = 96, Password = args.Length > 2 ? args[2] : null };
    Directory.CreateDirectory(args[1]);
    using (FileStream pdf = File.OpenRead(args[0])) {
        // pageIndex is zero-based, so the files are named page1.png onward.
        PdfDecoderMultiprocessor.ReadPdfPages(settings, pdf, (image, pageIndex) => Save(image, $"page{pageIndex + 1}.png"));
        // The region is the top left 72 by 72 points of the first page, drawn into 200 by 200
        // pixels.
        Save(PdfDecoderMultiprocessor.RasterizeScaledRegion(settings, pdf, 0, new Rectangle(0, 0, 72, 72), new Size(200, 200)), "region.png");
    }
}
catch (Exception ex) {
    Console.Error.WriteLine($"Error: {ex.Message}");
    // Any exception, from a missing argument to an unreadable PDF, ends the run with exit code 1.
    return 1;
}
return 0;

void Save(AtalaImage image, string name) {
    // A failed or cancelled render arrives as null; it is reported and the run goes on.
    if (image == null) {
        Console.Error.WriteLine($"{name}: not rendered");
        return;
    }
    using (FileStream file = File.Create(Path.Combine(args[1], name))) {
        image.Save(file);
    }
    Console.WriteLine($"{name}: {image.Width}x{image.Height}");
}
