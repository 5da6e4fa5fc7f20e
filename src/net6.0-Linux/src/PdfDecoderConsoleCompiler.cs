using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Atalasoft.PdfReader.Multiprocessing {
	internal class PdfDecoderConsoleCompiler {
		// a sh launcher; the worker itself is ExePath + ".dll"
		public string ExePath {
			get {
				return Path.Combine(AppContext.BaseDirectory, "PdfDecoderConsole");
			}
		}

		public void Compile() {
			string source;
			// The worker source is an embedded resource. If the resource is missing, StreamReader
			// throws on the null stream.
			using (var reader = new StreamReader(typeof(PdfDecoderConsoleCompiler).Assembly.GetManifestResourceStream("PdfDecoderConsole.cs"))) {
				source = reader.ReadToEnd();
			}
			// the running app's assemblies, so that the worker loads the same PdfDecoder
			var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(path => MetadataReference.CreateFromFile(path));
			// The assembly name must match the "$0.dll" that the launcher runs.
			var compilation = CSharpCompilation.Create("PdfDecoderConsole", new[] { CSharpSyntaxTree.ParseText(source) }, references, new CSharpCompilationOptions(OutputKind.ConsoleApplication));
			var result = compilation.Emit(ExePath + ".dll");
			if (!result.Success) {
				// Only errors fail the build; warnings are left out of the message.
				throw new InvalidOperationException(string.Join(Environment.NewLine, result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
			}
			// The worker runs on the same runtime as this app: tfm is its major.minor, such as
			// net6.0, and the version is its full version.
			File.WriteAllText(ExePath + ".runtimeconfig.json", $"{{\"runtimeOptions\":{{\"tfm\":\"net{Environment.Version.ToString(2)}\",\"framework\":{{\"name\":\"Microsoft.NETCore.App\",\"version\":\"{Environment.Version}\"}}}}}}");
			// the app's deps.json lets PDFium's and Skia's native libraries resolve
			File.Copy(((string)AppContext.GetData("APP_CONTEXT_DEPS_FILES")).Split(';')[0], ExePath + ".deps.json", true);
			// standard error moves to fd 3, which the worker closes: the runtime keeps a copy of fd 2 open
			File.WriteAllText(ExePath, "#!/bin/sh\nexec dotnet \"$0.dll\" \"$@\" 3>&2 2>/dev/null\n");
			// This waits so that the launcher is executable before any worker starts.
			Process.Start("chmod", $"+x \"{ExePath}\"").WaitForExit();
		}
	}
}
