// Stand-in for the dotImage SDK's Logger: writes errors to the System.Diagnostics trace listeners.
namespace Atalasoft.Shared.Diagnostics {
    using System.Diagnostics;

    public class Logger {
        private readonly SourceSwitch level;

        private Logger(string name) {
            level = new SourceSwitch(name, "All");
        }

        public static Logger GetAssemblyLogger(string name) {
            return new Logger(name);
        }

        public bool IsLogged(TraceEventType eventType) {
            return level.ShouldTrace(eventType);
        }

        public void LogError(string message) {
            Trace.TraceError($"{level.DisplayName}: {message}");
        }
    }
}
