/*
 * Forwards the app's diagnostic calls to one DiagnosticLog kept under the Logs folder. It also
 * acts as a logging provider, so framework loggers feed the same log.
 */
using Titan.Core;
using Microsoft.Extensions.Logging;

namespace Titan.Desktop;

internal sealed class AppDiagnostics : IAppDiagnostics, IDiagnosticSnapshot, ILoggerProvider, IDisposable {
    private readonly DiagnosticLog log;

    public AppDiagnostics(AppPaths paths) => log = new DiagnosticLog(paths.Logs, null);

    public ILogger CreateLogger(string categoryName) => new DiagnosticLogger(this, categoryName);

    public void Dispose() {}

    public void Event(string operation) => log.Event(operation);

    public void Record(string operation, Exception exception) => log.Record(operation, exception);

    public void Timing(string operation, long milliseconds, int? status = null) => log.Timing(operation, milliseconds, status);

    public string Read() => log.Read();

    private sealed class DiagnosticLogger(AppDiagnostics owner, string category) : ILogger {
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Only Error and Critical pass, so framework warnings and lower levels never reach the
        /// log.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Error;

        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
            if (!IsEnabled(level)) return;
            // Entries are keyed as Framework.category.eventId; for example, category Foo with
            // event 7 gives Framework.Foo.7. Without an exception, the formatter's message text is
            // not stored, only the failure key.
            if (exception is not null) owner.Record("Framework." + category + "." + eventId.Id, exception);
            else owner.log.Failure("Framework." + category + "." + eventId.Id);
        }
    }
}
