/*
 * Renders PDF pages in separate child processes, or in-process when a page-count threshold says
 * so, and hands back AtalaImage results. Each request copies the PDF stream into a
 * temp-file-backed memory-mapped file and queues one BackgroundWorker per page. Each worker starts
 * the console program at compiler.ExePath with the source id, a "<taskId>_out" target id and
 * option arguments, then loads the image that program leaves in the target temp file. Workers
 * start in FIFO order, at most ParallelCount at once, and per-group callback counters tell a
 * multi-page request when every page is done. Cancellation kills the child process and waits for
 * its worker before the shared resources are released.
 */
namespace Atalasoft.PdfReader.Multiprocessing {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.IO.MemoryMappedFiles;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Atalasoft.Shared.Diagnostics;
    using Atalasoft.Imaging;
    using Atalasoft.Imaging.Codec;
    using Atalasoft.Imaging.Codec.Pdf;
    
    /// <summary>
    /// Provides a set of methods to run PdfDecoder in a separated process
    /// </summary>
    public static class PdfDecoderMultiprocessor {
        /// <summary>
        /// Event handler encapsulating the method to be used for handling when a PdfPage is processed into an image
        /// </summary>
        /// <param name="image">processed AtalaImage</param>
        /// <param name="pageIndex">index of PDF page being processed</param>
        public delegate void PdfPageConvertedToAtalaImageHandler(AtalaImage image, int pageIndex);
        
        /// <summary>
        /// Internal logger
        /// </summary>
        internal static readonly Logger Logger = Logger.GetAssemblyLogger("PdfDecoderMultiprocessor");
        
        /// <summary>
        /// Builds the console program that ProcessTask starts; Init compiles it when its ExePath
        /// file is missing or ForceCompile is set.
        /// </summary>
        private static readonly PdfDecoderConsoleCompiler compiler = new PdfDecoderConsoleCompiler();
        /// <summary>
        /// Per-task result, written in ProcessTask's finally even when null, so the polling loops
        /// always see an entry once a worker ends; ReleaseTask removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, AtalaImage> tasksResults = new ConcurrentDictionary<Guid, AtalaImage>();
        /// <summary>
        /// Open memory maps keyed by stream id; each map stays open until
        /// RemoveStreamFromMemoryMapFile disposes it and deletes its temp file.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, MemoryMappedFile> tasksMemoryMappedFiles = new ConcurrentDictionary<Guid, MemoryMappedFile>();
        /// <summary>
        /// Per-group number of page tasks expected; IsBatchOperationFinished compares callbacksSent
        /// against this, and a missing key counts as finished.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, int> callbacksCounts = new ConcurrentDictionary<Guid, int>();
        private static readonly ConcurrentDictionary<Guid, int> callbacksSent = new ConcurrentDictionary<Guid, int>();
        private static readonly object callbacksSentSynchObj = new object();
        /// <summary>
        /// Count of workers whose DoWork has started and not yet reached its finally;
        /// ProcessTheNext compares it with ParallelCount.
        /// </summary>
        private static long parallelProcessing = 0;
        /// <summary>
        /// Every queued or running task by id, so that ProcessTask, RemoveTask and the completion
        /// handler can find its ProcessWorker.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, ProcessWorker> tasks = new ConcurrentDictionary<Guid, ProcessWorker>();
        /// <summary>
        /// FIFO queue of task ids waiting to start, guarded by tasksToProcessSynchObj because List
        /// is not thread-safe.
        /// </summary>
        private static readonly List<Guid> tasksToProcess = new List<Guid>();
        private static readonly object tasksToProcessSynchObj = new object();
        private static readonly object initializeSynchObj = new object();
        /// <summary>
        /// Shared decoder used only to count pages; InitPdfDecoder changes its settings, so every
        /// use sits under pdfDecoderSynchObj.
        /// </summary>
        private static PdfDecoder pdfDecoder = new PdfDecoder();
        /// <summary>
        /// Fallback values that InitPdfDecoder uses for any setting the caller left null, taken
        /// from a freshly built PdfDecoder.
        /// </summary>
        private static readonly PdfDecoderMultiprocessorSettings pdfDecoderDefault;
        private static readonly object pdfDecoderSynchObj = new object();
        
        /// <summary>
        /// Whether the console compiler needs to compile the console application (true) or not (default, false)
        /// </summary>
        public static bool ForceCompile { get; set; } = false;

        /// <summary>
        /// Max number of concurrent processes that may be run. Default value: number of machine processors
        /// </summary>
        public static int ParallelCount {
            get {
                return parallelCount;
            }
            set {
                // Rejects zero and negatives; a new value only affects later ProcessTheNext
                // checks, and tasks that are already running are not stopped.
                if (value < 1) {
                    throw new ArgumentOutOfRangeException(nameof(ParallelCount), "The value must be greater than zero");
                }
                
                parallelCount = value;
            }
        }
        
        /// <summary>
        /// Defaults to the machine's logical processor count, so with 8 processors up to 8 child
        /// processes run at once.
        /// </summary>
        private static int parallelCount = Environment.ProcessorCount;
        
        /// <summary>
        /// File pages threshold for PDF, that determines whether a PDF is processed with PdfDecoderMultiprocessor. Default value: 0
        /// </summary>
        public static int PagesCountThreshold { get; set; } = 0;

        /// <summary>
        /// Copies only Resolution, AnnotationSettings and Password from a decoder with default
        /// state; the temporary decoder is disposed afterwards.
        /// </summary>
        static PdfDecoderMultiprocessor() {
            using (PdfDecoder p = new PdfDecoder()) {
                pdfDecoderDefault = new PdfDecoderMultiprocessorSettings();
                pdfDecoderDefault.Resolution = p.Resolution;
                
                // A fresh RenderSettings holding only the annotation setting is stored, so later
                // changes to the temporary decoder cannot reach it.
                if (p.RenderSettings != null) {
                    pdfDecoderDefault.RenderSettings = new RenderSettings();
                    pdfDecoderDefault.RenderSettings.AnnotationSettings = p.RenderSettings.AnnotationSettings;
                }
                else {
                    pdfDecoderDefault.RenderSettings = null;
                }

                pdfDecoderDefault.Password = p.Password;
            }
        }
        
        /// <summary>
        /// Performs the console compiler compiling operation
        /// </summary>
        public static void Init() {
            lock (initializeSynchObj) {
                // The lock keeps concurrent Init calls from compiling at the same time; without
                // ForceCompile, an existing program file is reused as is.
                if (ForceCompile || !File.Exists(compiler.ExePath)) {
                    compiler.Compile();
                }
            }
        }
        
        /// <summary>
        /// Gets an AtalaImage for the associated frameIndex to the PDF file in the specified stream object
        /// </summary>
        /// <param name="pdfDecoderSettings">PDF decoder settings object</param>
        /// <param name="stream">The stream that contains the PDF file</param>
        /// <param name="frameIndex">Frame to rasterize</param>
        /// <param name="cancellationToken">Token to cancel this asynchronous operation.</param>
        public static AtalaImage NewAtalaImage(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex, CancellationToken cancellationToken = default(CancellationToken)) {
            return NewAtalaImage(pdfDecoderSettings, stream, frameIndex, null, cancellationToken);
        }
        
        /// <summary>
        /// frameCount lets a caller that already knows the page count skip GetFrameCount, which
        /// opens the document with the shared decoder under its lock.
        /// </summary>
        internal static AtalaImage NewAtalaImage(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex, int? frameCount, CancellationToken cancellationToken) {
            // A threshold of zero or less sends every request to a child process. With a threshold
            // of 10, a 12-page PDF is rendered in-process and an 8-page one out of process.
            if (PagesCountThreshold <= 0) {
                return ProcessNewAtalaImageTask(pdfDecoderSettings, stream, frameIndex, cancellationToken);
            }
            int pageCount = frameCount.HasValue ? frameCount.Value : GetFrameCount(stream, pdfDecoderSettings);
            if (pageCount > PagesCountThreshold) {
                return ParallelDecoderNewAtalaImageTask(pdfDecoderSettings, stream, frameIndex);
            }
            else {
                return ProcessNewAtalaImageTask(pdfDecoderSettings, stream, frameIndex, cancellationToken);
            }
        }
        
        /// <summary>
        /// Renders in the calling process with a decoder of its own, so no lock is needed; this
        /// path takes no cancellation token.
        /// </summary>
        private static AtalaImage ParallelDecoderNewAtalaImageTask(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex) {
            var pdfDecoder = new PdfDecoder();
            InitPdfDecoder(pdfDecoderSettings, pdfDecoder);
            using (pdfDecoder) {
                return pdfDecoder.Read(stream, frameIndex, null);
            }
        }
        
        /// <summary>
        /// Runs a single-task batch: it queues one worker and polls tasksResults every 30 ms until
        /// that worker's result entry appears.
        /// </summary>
        private static AtalaImage ProcessNewAtalaImageTask(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex, CancellationToken cancellationToken) {
            Guid group = Guid.NewGuid();
            // The stream is copied before the batch is created, and the finally below releases
            // both the copy and the batch.
            Guid streamId = SaveStreamToMemoryMapFile(stream);
            InitializeBatchOperation(group, 1);

            // Stays default if AddTask throws, so the finally still deletes the stream copy and
            // the batch entries.
            Guid taskId = default(Guid);
            try {
                // Mode 2 is the value whole-page requests pass to the child; region requests pass
                // mode 1.
                string args = InitPageProcessingArgs(2, frameIndex, pdfDecoderSettings, null, null);
                taskId = AddTask(streamId, group, args, null, frameIndex);
                AtalaImage convertedImage;
                while (!tasksResults.TryGetValue(taskId, out convertedImage)) {
                    if (cancellationToken.IsCancellationRequested) {
                        // Kills the child and blocks until the worker's completion handler
                        // signals. The loop then ends with convertedImage still null, which is
                        // returned.
                        RemoveTask(streamId, group, taskId);
                        break;
                    }
                    Thread.Sleep(30);
                }
                // Null when the child reported an error, the result could not be loaded, or the
                // call was cancelled.
                return convertedImage;
            }
            finally {
                // Removes only the dictionary entry; the returned image itself is not disposed
                // here.
                ReleaseTask(streamId, group, taskId, true);
            }
        }
        
        /// <summary>
        /// Iterates through each page in the PDF file in the specified stream object, convert and process each one asynchronously
        /// </summary>
        /// <param name="pdfDecoderSettings">PDF decoder settings object</param>
        /// <param name="stream">The stream that contains the PDF file</param>
        /// <param name="pageProcessedHandler">An event handler that allows to extract and process resulting image from a PDF page</param>
        /// <param name="cancellationToken">Token to cancel this asynchronous operation.</param>
        public static void ReadPdfPages(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, PdfPageConvertedToAtalaImageHandler pageProcessedHandler, CancellationToken cancellationToken = default(CancellationToken)) {
            // Uses the same threshold rule as NewAtalaImage, but always counts pages first when
            // the threshold is positive.
            if (PagesCountThreshold > 0) {
                int pageCount = GetFrameCount(stream, pdfDecoderSettings);
                if (pageCount > PagesCountThreshold) {
                    ParallelDecoderReadPageTasks(pdfDecoderSettings, stream, pageProcessedHandler, pageCount, cancellationToken);
                }
                else {
                    ProcessReadPdfPagesTask(pdfDecoderSettings, stream, pageProcessedHandler, cancellationToken);
                }
            }
            else {
                ProcessReadPdfPagesTask(pdfDecoderSettings, stream, pageProcessedHandler, cancellationToken);
            }
        }
        
        /// <summary>
        /// Renders pages one after another on the calling thread. Each handler call is queued with
        /// Task.Run and not awaited, so handlers may run out of order and after this method
        /// returns.
        /// </summary>
        private static void ParallelDecoderReadPageTasks(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, PdfPageConvertedToAtalaImageHandler pageProcessedHandler, int frameCount, CancellationToken cancellationToken) {
            var pdfDecoder = new PdfDecoder();
            InitPdfDecoder(pdfDecoderSettings, pdfDecoder);
            using (pdfDecoder) {
                for (int i = 0; i < frameCount; i++) {
                    if (cancellationToken.IsCancellationRequested) {
                        break;
                    }
                    // Rewinds before each page, because the previous Read may have left the stream
                    // anywhere.
                    stream.Seek(0, SeekOrigin.Begin);
                    AtalaImage image = pdfDecoder.Read(stream, i, null);
                    if (pageProcessedHandler != null) {
                        // Copies the loop variable so that each queued lambda gets its own page
                        // index.
                        int pageIndex = i;
                        Task.Run(() => {
                            pageProcessedHandler(image, pageIndex);
                        }, cancellationToken);
                    }
                }
            }
        }
        
        /// <summary>
        /// Queues one child-process task per page in a single group. Handlers run on worker
        /// threads, up to ParallelCount at once, in completion order rather than page order. A
        /// failed page reaches the handler with a null image.
        /// </summary>
        private static void ProcessReadPdfPagesTask(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, PdfPageConvertedToAtalaImageHandler pageProcessedHandler, CancellationToken cancellationToken) {
            Guid group = Guid.NewGuid();

            int frameCount = 0;
            // Shares the static decoder with GetFrameCount, so the settings change and the read
            // stay together under the lock.
            lock (pdfDecoderSynchObj) {
                stream.Seek(0, SeekOrigin.Begin);
                InitPdfDecoder(pdfDecoderSettings, pdfDecoder);
                ImageInfo imageInfo = pdfDecoder.GetImageInfo(stream);
                frameCount = imageInfo.FrameCount;
            }

            // SaveStreamToMemoryMapFile rewinds the stream itself, so the position GetImageInfo
            // left behind does not matter.
            Guid streamId = SaveStreamToMemoryMapFile(stream);

            InitializeBatchOperation(group, frameCount);
            if (frameCount == 0) {
                ReleaseTask(streamId, group, default(Guid), true); // no page task: nothing else releases the map and the batch
            }

            List<Guid> taskIds = new List<Guid>();
            for (int i = 0; i < frameCount; i++) {
                string args = InitPageProcessingArgs(2, i, pdfDecoderSettings, null, null);
                // Every task gets the handler. The last task to complete without being cancelled
                // deletes the stream copy and the batch in its completion handler.
                taskIds.Add(AddTask(streamId, group, args, pageProcessedHandler, i));
            }

            // Finishes when every page has counted its callback, or when the last task's release
            // has removed the group, since a missing group counts as finished.
            while (!IsBatchOperationFinished(group)) {
                if (cancellationToken.IsCancellationRequested) {
                    // The degree of parallelism equals the task count so that every blocking
                    // Cancel can wait at the same time. Each call releases the shared map, and
                    // only the first call finds it.
                    Parallel.ForEach(taskIds, new ParallelOptions { MaxDegreeOfParallelism = taskIds.Count }, taskId => {
                        RemoveTask(streamId, group, taskId, true);
                    });
                    break;
                }
                Thread.Sleep(30);
            }
        }

        /// <summary>
        /// Gets an AtalaImage that is the rasterized PDF file in the specified frameIndex, contained in the specified stream object, scaled to the specified size.
        /// </summary>
        /// <param name="pdfDecoderSettings">PDF decoder settings object</param>
        /// <param name="stream">The stream that contains the PDF file</param>
        /// <param name="frameIndex">Frame to rasterize</param>
        /// <param name="srcRect">The rectangle in page space to rasterize.</param>
        /// <param name="scaledSize">The destination, scaled size in result image space.</param>
        /// <param name="cancellationToken">Token to cancel this asynchronous operation.</param>
        public static AtalaImage RasterizeScaledRegion(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex, Rectangle srcRect, Size scaledSize, CancellationToken cancellationToken = default(CancellationToken)) {
            return RasterizeScaledRegion(pdfDecoderSettings, stream, frameIndex, srcRect, scaledSize, null, cancellationToken);
        }
        
        /// <summary>
        /// Mirrors the NewAtalaImage overload, including the optional known page count and the
        /// threshold rule.
        /// </summary>
        internal static AtalaImage RasterizeScaledRegion(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex, Rectangle srcRect, Size scaledSize, int? frameCount, CancellationToken cancellationToken) {
            if (PagesCountThreshold <= 0) {
                return ProcessRasterizeScaledRegionTask(pdfDecoderSettings, stream, frameIndex, srcRect, scaledSize, cancellationToken);
            }
            int pageCount = frameCount.HasValue ? frameCount.Value : GetFrameCount(stream, pdfDecoderSettings);
            if (pageCount > PagesCountThreshold) {
                return ParallelDecoderRasterizeScaledRegionTask(pdfDecoderSettings, stream, frameIndex, srcRect, scaledSize);
            }
            else {
                return ProcessRasterizeScaledRegionTask(pdfDecoderSettings, stream, frameIndex, srcRect, scaledSize, cancellationToken);
            }
        }
        
        /// <summary>
        /// Renders the region in-process with a decoder of its own; no cancellation token is used
        /// here.
        /// </summary>
        private static AtalaImage ParallelDecoderRasterizeScaledRegionTask(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex, Rectangle srcRect, Size scaledSize) {
            var pdfDecoder = new PdfDecoder();
            InitPdfDecoder(pdfDecoderSettings, pdfDecoder);
            using (pdfDecoder) {
                return pdfDecoder.RasterizeScaledRegion(stream, frameIndex, srcRect, scaledSize, null);
            }
        }

        /// <summary>
        /// Same single-task polling and cancellation as ProcessNewAtalaImageTask, but it passes
        /// mode 1 together with the source rectangle and the scaled size.
        /// </summary>
        private static AtalaImage ProcessRasterizeScaledRegionTask(PdfDecoderMultiprocessorSettings pdfDecoderSettings, Stream stream, int frameIndex, Rectangle srcRect, Size scaledSize, CancellationToken cancellationToken) {
            Guid group = Guid.NewGuid();
            Guid streamId = SaveStreamToMemoryMapFile(stream);
            InitializeBatchOperation(group, 1);

            Guid taskId = default(Guid);
            try {
                string args = InitPageProcessingArgs(1, frameIndex, pdfDecoderSettings, srcRect, scaledSize);
                taskId = AddTask(streamId, group, args, null, frameIndex);
                AtalaImage convertedImage;
                while (!tasksResults.TryGetValue(taskId, out convertedImage)) {
                    if (cancellationToken.IsCancellationRequested) {
                        RemoveTask(streamId, group, taskId);
                        break;
                    }
                    Thread.Sleep(30);
                }
                return convertedImage;
            }
            finally {
                ReleaseTask(streamId, group, taskId, true);
            }
        }

        /// <summary>
        /// Reads the page count with the shared decoder under its lock, then rewinds so that the
        /// caller's next read starts at byte zero.
        /// </summary>
        private static int GetFrameCount(Stream stream, PdfDecoderMultiprocessorSettings pdfDecoderSettings) {
            ImageInfo imageInfo;
            lock (pdfDecoderSynchObj) {
                stream.Seek(0, SeekOrigin.Begin);
                InitPdfDecoder(pdfDecoderSettings, pdfDecoder);
                imageInfo = pdfDecoder.GetImageInfo(stream);
            }
            stream.Seek(0, SeekOrigin.Begin);
            return imageInfo.FrameCount;
        }
        
        /// <summary>
        /// For each of the three settings, the caller's value wins and pdfDecoderDefault fills any
        /// null. Resolution falls back further to 100 when the default has no value either.
        /// </summary>
        private static void InitPdfDecoder(PdfDecoderMultiprocessorSettings pdfDecoderSettings, PdfDecoder pdfDecoder) {
            if (pdfDecoderSettings.Resolution.HasValue) {
                pdfDecoder.Resolution = pdfDecoderSettings.Resolution.Value;
            }
            else {
                pdfDecoder.Resolution = pdfDecoderDefault.Resolution.GetValueOrDefault(100);
            }

            // Only AnnotationSettings is copied into the decoder's RenderSettings, which is
            // created first if absent.
            if (pdfDecoderSettings.RenderSettings != null) {
                if (pdfDecoder.RenderSettings == null) {
                    pdfDecoder.RenderSettings = new RenderSettings();
                }
                pdfDecoder.RenderSettings.AnnotationSettings = pdfDecoderSettings.RenderSettings.AnnotationSettings;
            }
            else {
                // Assigns the default's RenderSettings object itself, so decoders given null
                // settings share that one instance.
                pdfDecoder.RenderSettings = pdfDecoderDefault.RenderSettings;
            }

            if (pdfDecoderSettings.Password != null) {
                pdfDecoder.Password = pdfDecoderSettings.Password;
            }
            else {
                pdfDecoder.Password = pdfDecoderDefault.Password;
            }
        }
        
        /// <summary>
        /// Builds the child's option string. For example, mode 2, frame 3 and resolution 150 give
        /// "--mode=2 --usetiedlic=true --frameindex=3 --resolution=150". The rectangle and size
        /// options are added only when supplied.
        /// </summary>
        private static string InitPageProcessingArgs(int mode, int frameIndex, PdfDecoderMultiprocessorSettings pdfDecoderSettings, Rectangle? srcRect, Size? scaledSize) {
            var args = new StringBuilder();
            args.Append("--mode=");
            args.Append(mode);
            args.Append(" --usetiedlic=true");
            args.Append(" --frameindex=");
            args.Append(frameIndex);
            args.Append(" --resolution=");
            // Uses the caller's raw value and not InitPdfDecoder's fallbacks; an empty Resolution
            // leaves nothing after the equals sign.
            args.Append(pdfDecoderSettings.Resolution);
            if (pdfDecoderSettings.RenderSettings != null) {
                args.Append(" --rendersettings.annotationsettings=");
                // The enum goes out as its numeric value.
                args.Append((int)pdfDecoderSettings.RenderSettings.AnnotationSettings);
            }
            if (!string.IsNullOrEmpty(pdfDecoderSettings.Password)) {
                args.Append(" --password=");
                // The password is the only free-text value, so it is quoted and escaped to reach
                // the child as one argument.
                args.Append(QuoteArgument(pdfDecoderSettings.Password));
            }
            // Sent as X,Y,Width,Height, for example " --srcrect=0,0,612,792"; scaled size follows
            // as Width,Height.
            if (srcRect != null) {
                args.Append(" --srcrect=");
                args.Append(srcRect.Value.X);
                args.Append(",");
                args.Append(srcRect.Value.Y);
                args.Append(",");
                args.Append(srcRect.Value.Width);
                args.Append(",");
                args.Append(srcRect.Value.Height);
            }
            if (scaledSize != null) {
                args.Append(" --scaledsize=");
                args.Append(scaledSize.Value.Width);
                args.Append(",");
                args.Append(scaledSize.Value.Height);
            }
            return args.ToString();
        }

        /// <summary>
        /// Quotes a value for the Windows command-line parser. Backslashes are counted and stay
        /// literal unless a quote or the closing quote follows them.
        /// </summary>
        private static string QuoteArgument(string value) {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value) {
                if (ch == '\\') {
                    backslashes++;
                    continue;
                }
                // Before a quote, n backslashes become 2n+1, so the value a\"b becomes "a\\\"b",
                // which parses back to a\"b. Before any other character, they stay as they are.
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: c:\dir\
            // becomes "c:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Copies the whole stream, from position zero, into a new temp file named by a fresh Guid;
        /// the child process receives that Guid as its source id.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Guid SaveStreamToMemoryMapFile(Stream stream) {
            Guid streamId = Guid.NewGuid();
            // CreateNew fails instead of overwriting if the file already exists; the capacity is
            // set to the stream's length.
            MemoryMappedFile file = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), streamId.ToString()), FileMode.CreateNew, null, stream.Length);
            using (MemoryMappedViewStream viewStream = file.CreateViewStream()) {
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(viewStream);
                viewStream.Flush();
            }
            // Keeps the map open so the file stays available for the child processes until the
            // batch is released.
            tasksMemoryMappedFiles.TryAdd(streamId, file);
            return streamId;
        }
        
        /// <summary>
        /// TryRemove makes repeated calls no-ops, which matters because both the cancel path and
        /// the completion path may release the same stream. Errors from dispose or delete are
        /// ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void RemoveStreamFromMemoryMapFile(Guid streamId) {
            if (tasksMemoryMappedFiles.TryRemove(streamId, out MemoryMappedFile file)) {
                if (file != null) {
                    try {
                        file.Dispose();
                        File.Delete(Path.Combine(Path.GetTempPath(), streamId.ToString()));
                    }
                    catch {
                    }
                }
            }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitializeBatchOperation(Guid groupId, int taskCount) {
            callbacksCounts.TryAdd(groupId, taskCount);
            // the function that increments this is AddCallbackSent
            callbacksSent.TryAdd(groupId, 0);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void DestroyBatchOperation(Guid groupId) { 
            callbacksCounts.TryRemove(groupId, out int _);
            callbacksSent.TryRemove(groupId, out int _);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddCallbackSent(Guid groupId) {
            if (!callbacksSent.ContainsKey(groupId)) {
                return;
            }
            // The indexer increment is a read-modify-write, which ConcurrentDictionary does not
            // make atomic, hence the lock.
            lock (callbacksSentSynchObj) {
                callbacksSent[groupId]++;
            }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBatchOperationFinished(Guid groupId) {
            // A missing entry means the batch was already destroyed by its last task or by
            // cancellation, which also counts as finished.
            if (!callbacksCounts.TryGetValue(groupId, out int totalCallbacksToSend)) {
                return true;
            }
            if (!callbacksSent.TryGetValue(groupId, out int numCallbacksSent)) {
                return true;
            }
            return numCallbacksSent >= totalCallbacksToSend;
        }

        /// <summary>
        /// Registers a ProcessWorker and queues it, starting it at once if a slot is free. Failures
        /// are logged in full and rethrown as a generic Exception without the original as inner
        /// exception.
        /// </summary>
        private static Guid AddTask(Guid streamId, Guid groupId, string args, PdfPageConvertedToAtalaImageHandler pageProcessedHandler, int frameIndex) {
            try {
                Guid taskId = Guid.NewGuid();
                var worker = new BackgroundWorker();
                // DoWork runs the child process. When a handler is given, it takes the result out
                // of tasksResults and calls the handler with that image, null included. Handler
                // exceptions are swallowed.
                worker.DoWork += (sender, e) => {
                    try {
                        ProcessTask(streamId, groupId, taskId, args);
                    }
                    finally {
                        if (pageProcessedHandler != null) {
                            tasksResults.TryRemove(taskId, out AtalaImage convertedImage);
                            try {
                                pageProcessedHandler(convertedImage, frameIndex);
                            }
                            catch {
                            }
                        }
                        // Frees the slot before RunWorkerCompleted runs, so the ProcessTheNext
                        // call there can start the next queued task.
                        Interlocked.Decrement(ref parallelProcessing);
                    }
                };
                // Runs after DoWork: it starts the next queued task and counts this callback. Then
                // it either releases resources itself or signals a waiting Cancel.
                worker.RunWorkerCompleted += (sender, e) => {
                    ProcessTheNext();
                    tasks.TryGetValue(taskId, out ProcessWorker pTask);
                    AddCallbackSent(groupId);
                    bool destroyResources = false;
                    if (pageProcessedHandler != null) {
                        // TryComplete fails only when Cancel already ran, in which case the
                        // canceller releases the task and this handler signals it instead.
                        if (pTask == null || pTask.TryComplete()) {
                            // Passes true only when this was the batch's last callback, so the
                            // last page deletes the shared stream copy and the group counters.
                            ReleaseTask(streamId, groupId, taskId, IsBatchOperationFinished(groupId));
                            destroyResources = true;
                        }
                    }                    
                    if (e.Error != null) {
                        if (Logger != null && Logger.IsLogged(TraceEventType.Error)) {
                            Logger.LogError($"{nameof(PdfDecoderMultiprocessor)}.RunWorkerCompleted: {e.Error}");
                        }
                    }
                    // Single-result requests and cancelled tasks always reach Signal, which lets a
                    // blocked Cancel continue.
                    if (pTask != null && !destroyResources) {
                        pTask.Signal();
                    }
                };
                // The worker is registered before its id is queued, so ProcessTheNext always finds
                // it.
                tasks.TryAdd(taskId, new ProcessWorker(worker));
                lock (tasksToProcessSynchObj) {
                    tasksToProcess.Add(taskId);
                }
                // ProcessTheNext checks again under its lock; this first read only skips the call
                // when every slot is taken.
                if (Interlocked.Read(ref parallelProcessing) < ParallelCount) {
                    ProcessTheNext();
                }
                return taskId;
            }
            catch (Exception ex) {
                if (Logger != null && Logger.IsLogged(TraceEventType.Error)) {
                    Logger.LogError($"{nameof(PdfDecoderMultiprocessor)}.AddTask exception: {ex.ToString()}");
                }
                throw new Exception("Adding multiprocessing task exception");
            }
        }

        /// <summary>
        /// Starts the child with quoted source and target ids followed by the options. It expects
        /// "OK" as its first stdout line, loads the image from the target temp file, and sends a
        /// line on stdin so the child exits. The outer finally always stores a result entry, null
        /// on any failure.
        /// </summary>
        private static void ProcessTask(Guid streamId, Guid groupId, Guid taskId, string args) {
            AtalaImage convertedImage = null;
            try {
                string sourceId = streamId.ToString();
                string targetId = taskId.ToString() + "_out";

                // The Process is attached before the lock is taken; a Cancel in between finds an
                // unstarted process, where HasExited throws the InvalidOperationException that
                // Cancel catches.
                tasks[taskId].SetProcess(new Process());
                try {
                    // Setup and Start sit under the same lock as Cancel, so Cancel either sets the
                    // flag before this check or finds a started process to kill.
                    lock (tasks[taskId].SyncRoot()) {
                        if (tasks[taskId].IsCancelled()) {
                            return;
                        }
                        tasks[taskId].GetProcess().StartInfo.FileName = compiler.ExePath;
                        tasks[taskId].GetProcess().StartInfo.Arguments = $"\"{sourceId}\" \"{targetId}\" {args}";
                        tasks[taskId].GetProcess().StartInfo.CreateNoWindow = true;
                        tasks[taskId].GetProcess().StartInfo.UseShellExecute = false;
                        tasks[taskId].GetProcess().StartInfo.RedirectStandardOutput = true;
                        tasks[taskId].GetProcess().StartInfo.RedirectStandardInput = true;
                        tasks[taskId].GetProcess().StartInfo.RedirectStandardError = true;
                        tasks[taskId].GetProcess().Start();
                    }
                    // Any first line other than "OK" is an error, including null when the child
                    // was killed or closed its output.
                    string line = tasks[taskId].GetProcess().StandardOutput.ReadLine();
                    if (line != "OK") {
                        if (Logger != null && Logger.IsLogged(TraceEventType.Error)) {
                            string error = "";
                            // Stderr is read only when errors are logged; the lines are joined and
                            // trimmed for one log entry.
                            while ((line = tasks[taskId].GetProcess().StandardError.ReadLine()) != null) {
                                error += line + Environment.NewLine;
                            }
                            Logger.LogError($"{nameof(PdfDecoderMultiprocessor)}.ProcessTask processing error: {error.Trim('\r', '\n')}");
                        }
                        tasks[taskId].GetProcess().StandardInput.WriteLine(); // next command, eg. exit just after error
                        tasks[taskId].GetProcess().WaitForExit();
                        return;
                    }
                    try {
                        // Opens the result temp file that the child wrote under "<taskId>_out"; if
                        // the image cannot be loaded, the result becomes null.
                        using (MemoryMappedFile file = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), targetId), FileMode.Open)) {
                            using (MemoryMappedViewStream viewStream = file.CreateViewStream()) {
                                convertedImage = new AtalaImage(viewStream);
                            }
                        }
                    }
                    catch (Exception ex) {
                        if (Logger != null && Logger.IsLogged(TraceEventType.Error)) {
                            Logger.LogError($"{nameof(PdfDecoderMultiprocessor)}.ProcessTask result error: {ex.ToString()}");
                        }
                        convertedImage = null;
                    }
                    tasks[taskId].GetProcess().StandardInput.WriteLine(); // next command, eg. exit just after reading image
                    tasks[taskId].GetProcess().WaitForExit();
                }
                finally {
                    // Disposes the process and clears the reference, so a later Cancel finds no
                    // process to kill.
                    tasks[taskId].GetProcess().Dispose();
                    tasks[taskId].SetProcess(null);
                    File.Delete(Path.Combine(Path.GetTempPath(), targetId)); // a killed worker leaves its result map
                }
            }
            catch (Exception ex) {
                if (Logger != null && Logger.IsLogged(TraceEventType.Error)) {
                    Logger.LogError($"{nameof(PdfDecoderMultiprocessor)}.ProcessTask exception: {ex.ToString()}");
                }
            }
            finally {
                // Runs on every path, including the early return for a cancelled task, so the
                // polling loops and the handler call always find an entry.
                tasksResults.TryAdd(taskId, convertedImage);
            }
        }

        /// <summary>
        /// Starts at most one queued task per call, taking the oldest first.
        /// </summary>
        private static void ProcessTheNext() {
            Guid taskId;
            lock (tasksToProcessSynchObj) {
                // checked and counted under the lock, so that callers racing here do not pass ParallelCount
                if (tasksToProcess.Count == 0 || Interlocked.Read(ref parallelProcessing) >= ParallelCount) {
                    return;
                }
                taskId = tasksToProcess[0];
                tasksToProcess.RemoveAt(0);
                // An id whose worker was already released is dequeued without starting anything
                // and without taking a slot.
                if (tasks.TryGetValue(taskId, out ProcessWorker t)) {
                    Interlocked.Increment(ref parallelProcessing);
                    t.Start();
                }
            }
        }
        
        /// <summary>
        /// Removes the task's result, worker and queue entry. When destroyResources is true, it
        /// also deletes the stream copy and the group counters that other tasks of the batch share.
        /// </summary>
        private static void ReleaseTask(Guid streamId, Guid groupId, Guid taskId, bool destroyResources) {
            if (destroyResources) {
                RemoveStreamFromMemoryMapFile(streamId);
                DestroyBatchOperation(groupId);
            }
            tasksResults.TryRemove(taskId, out AtalaImage _);
            tasks.TryRemove(taskId, out ProcessWorker t);
            if (t != null) {
                // Disposes the worker's wait handle too, which is why Signal tolerates
                // ObjectDisposedException.
                t.Dispose();
            }
            // Removing the id keeps a released task that never started from being started later.
            lock (tasksToProcessSynchObj) {
                tasksToProcess.Remove(taskId);
            }
        }
        
        /// <summary>
        /// Blocks until the worker ends, unless the worker had already completed. It releases the
        /// task and the shared resources only when asked.
        /// </summary>
        private static void RemoveTask(Guid streamId, Guid groupId, Guid taskId, bool destroyResources = false) {
            if (tasks.TryGetValue(taskId, out ProcessWorker t)) {
                t.Cancel();
            }
            if (destroyResources) {
                ReleaseTask(streamId, groupId, taskId, true);
            }
        }

        /// <summary>
        /// Holds a task's BackgroundWorker, its current child Process and the cancelled and
        /// completed flags. Cancel and TryComplete use SyncRoot so that exactly one side releases
        /// the task, and the wait handle lets Cancel wait for the completion handler.
        /// </summary>
        private class ProcessWorker : IDisposable {
            private bool taskProcessCanceled = false;
            private bool taskProcessCompleted = false;
            private readonly object taskProcessSynchObj = new object();
            private Process taskProcess = null;
            private BackgroundWorker taskBackgroundWorker = null;
            private AutoResetEvent taskExitedWaitHandle = null;
            
            public bool IsCancelled() {
                return taskProcessCanceled;
            }
            
            private void SetCanceled(bool canceled) {
                taskProcessCanceled = canceled;
            }
            
            // marks the task completed unless it was cancelled, so that a later Cancel does not wait
            public bool TryComplete() {
                // Uses the same lock as Cancel, so the two cannot both claim the task: whichever
                // runs first decides who releases it.
                lock (SyncRoot()) {
                    taskProcessCompleted = !IsCancelled();
                    return taskProcessCompleted;
                }
            }
            
            public object SyncRoot() {
                return taskProcessSynchObj;
            }
            
            public Process GetProcess() {
                return taskProcess;
            }
            
            public void SetProcess(Process process) {
                taskProcess = process;
            }

            public ProcessWorker(BackgroundWorker worker) {
                SetCanceled(false);
                taskBackgroundWorker = worker;
                taskExitedWaitHandle = new AutoResetEvent(false);
            }

            /// <summary>
            /// Each member is disposed on its own, ignoring errors, so one failure does not leave
            /// the others undisposed.
            /// </summary>
            public void Dispose() {
                if (taskBackgroundWorker != null) {
                    try {
                        taskBackgroundWorker.Dispose();
                    }
                    catch {
                    }
                }

                if (taskExitedWaitHandle != null) {
                    try {
                        taskExitedWaitHandle.Dispose();
                    }
                    catch {
                    }
                }

                if (GetProcess() != null) {
                    try {
                        GetProcess().Dispose();
                    }
                    catch {
                    }
                }
            }
            
            public void Start() {
                taskBackgroundWorker.RunWorkerAsync();
            }
            
            /// <summary>
            /// Marks the task cancelled and kills a running child under the lock, so ProcessTask
            /// cannot start a process after the flag is set.
            /// </summary>
            public void Cancel() {
                lock (SyncRoot()) {
                    if (taskProcessCompleted) {
                        return; // released at its completion
                    }
                    SetCanceled(true);
                    if (GetProcess() != null) {
                        try {
                            if (!GetProcess().HasExited) {
                                GetProcess().Kill();
                            }
                        }
                        catch (InvalidOperationException) { // process ended suddenly
                        }
                    }
                }
                // Waits outside the lock, because the completion handler needs the lock in
                // TryComplete before it can signal.
                taskExitedWaitHandle.WaitOne(); // wait for the task to end so that we can remove all resources
            }
            
            /// <summary>
            /// Releases a waiting Cancel. A Set with nobody waiting stays set, because
            /// AutoResetEvent keeps the signal until one wait consumes it.
            /// </summary>
            public void Signal() {
                try {
                    taskExitedWaitHandle.Set();
                }
                catch (ObjectDisposedException) { // released by its caller once the result came
                }
            }
        }
    }
}
