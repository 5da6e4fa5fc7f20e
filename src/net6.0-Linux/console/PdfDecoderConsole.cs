// The worker console program that PdfDecoderConsoleCompiler compiles: renders one PDF page in its own process.
// args: "<pdf map>" "<result map>" --mode=1|2 --frameindex=N --resolution=R [--rendersettings.annotationsettings=K] [--password=P] [--srcrect=x,y,w,h --scaledsize=w,h]
namespace Atalasoft.PdfReader.Multiprocessing {
    using System;
    using System.Drawing;
    using System.IO;
    using System.IO.MemoryMappedFiles;
    using System.Linq;
    using Microsoft.Win32.SafeHandles;
    using Atalasoft.Imaging;
    using Atalasoft.Imaging.Codec.Pdf;

    public static class PdfDecoderConsole {
        public static void Main(string[] args) {
            // Both map names are file names inside the temp directory; the result map is created
            // under this path.
            string targetPath = Path.Combine(Path.GetTempPath(), args[1]);
            MemoryMappedFile target = null;
            try {
                // Each option is split at its first '=', so a value that itself holds '=' survives
                // whole. A repeated option makes ToDictionary throw, and a missing --mode,
                // --frameindex or --resolution throws on lookup; either way the worker answers
                // ERROR.
                var options = args.Skip(2).ToDictionary(arg => arg.Split('=')[0], arg => arg.Substring(arg.IndexOf('=') + 1));
                var decoder = new PdfDecoder();
                // An empty --resolution keeps the decoder's default resolution.
                if (options["--resolution"] != "") {
                    decoder.Resolution = int.Parse(options["--resolution"]);
                }
                if (options.TryGetValue("--rendersettings.annotationsettings", out string annotationSettings)) {
                    // The option carries the enum's integer value, for example 1 for RenderNone.
                    decoder.RenderSettings = new RenderSettings { AnnotationSettings = (AnnotationRenderSettings)int.Parse(annotationSettings) };
                }
                if (options.TryGetValue("--password", out string password)) {
                    decoder.Password = password;
                }
                int frameIndex = int.Parse(options["--frameindex"]);
                AtalaImage image;
                using (MemoryMappedFile source = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), args[0]), FileMode.Open)) {
                    using (MemoryMappedViewStream stream = source.CreateViewStream()) {
                        // Mode 1 draws the --srcrect region (x,y,w,h) at --scaledsize (w,h); any
                        // other mode renders the whole page.
                        if (options["--mode"] == "1") {
                            int[] rect = options["--srcrect"].Split(',').Select(int.Parse).ToArray();
                            int[] size = options["--scaledsize"].Split(',').Select(int.Parse).ToArray();
                            image = decoder.RasterizeScaledRegion(stream, frameIndex, new Rectangle(rect[0], rect[1], rect[2], rect[3]), new Size(size[0], size[1]), null);
                        }
                        else {
                            image = decoder.Read(stream, frameIndex, null);
                        }
                    }
                }
                // The PNG is encoded in memory first so that its length sizes the result map
                // exactly; CreateNew throws if a file by that name already exists.
                var png = new MemoryStream();
                image.Save(png);
                target = MemoryMappedFile.CreateFromFile(targetPath, FileMode.CreateNew, null, png.Length);
                using (MemoryMappedViewStream viewStream = target.CreateViewStream()) {
                    png.WriteTo(viewStream);
                }
                // This single line on standard output is the whole answer to the parent: OK or
                // ERROR.
                Console.WriteLine("OK");
            }
            catch (Exception ex) {
                Console.WriteLine("ERROR");
                // the launcher hands standard error on as fd 3; closing it ends the parent's read
                using (var error = new StreamWriter(new FileStream(new SafeFileHandle((IntPtr)3, true), FileAccess.Write))) {
                    error.Write(ex.ToString());
                }
            }
            // The worker blocks until a line arrives on standard input, so the result map stays on
            // disk until the parent has read it.
            Console.ReadLine();
            if (target != null) {
                // The mapping is released before the file is deleted, and only a map this process
                // created is removed.
                target.Dispose();
                File.Delete(targetPath);
            }
        }
    }
}
