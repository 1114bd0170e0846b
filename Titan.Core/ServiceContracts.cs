/*
 * Declares the filter, status and event-kind enums and the service contracts for sessions, events,
 * news, updates, setup launching, diagnostics, display preferences and calendar export. Most
 * members are asynchronous and accept a cancellation token, though the preference and calendar
 * calls take none. Update installation is split into a check and an install step, and
 * UpdateService shows how the install step depends on the check's result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Titan.Core;

public enum AttendanceFilter { All, Open, Accepted, Declined }
public enum AttendanceStatus { Pending, Accepted, Declined, Maybe }
public enum EventKind { Operation, Training, Other }

/// <summary>
/// Read has a nullable return type, so callers must handle the case where it yields no saved
/// session.
/// </summary>
public interface ISessionStorage { SavedSession? Read(); void Write(SavedSession session); void Delete(); }
/// <summary>
/// The live event calls PlatoonApp makes; ListWarning is the warning of the last list load, or null.
/// </summary>
public interface IEventService
{
    string? ListWarning { get; }
    Task<IReadOnlyList<EventAttendance>> GetEventsAsync(Member member, CancellationToken cancellationToken = default);
    Task<EventAttendance> GetEventAsync(Member member, string eventId, CancellationToken cancellationToken = default);
    Task<EventAttendance> SetAttendanceAsync(Member member, string eventId, AttendanceStatus status, CancellationToken cancellationToken = default);
    Task<CampaignLink?> GetCampaignAsync(Member member, CancellationToken cancellationToken = default);
}
public interface INewsService { Task<NewsSnapshot> GetLatestAsync(CancellationToken cancellationToken = default); }
/// <summary>
/// InstallAsync takes the UpdateResult that CheckAsync produced rather than a raw download
/// location.
/// </summary>
public interface IUpdateService { Task<UpdateResult> CheckAsync(CancellationToken cancellationToken); Task InstallAsync(UpdateResult result, CancellationToken cancellationToken); }
public interface ISetupLauncher { void Start(string setupPath); }
public interface IDiagnosticSnapshot { string Read(); }
/// <summary>
/// SendAsync has a nullable string result, so a report may complete without returning text.
/// </summary>
public interface IDiagnosticReports { Task<string?> SendAsync(Member member, string description, string requestId, CancellationToken cancellationToken); }
public interface IDisplayPreferences { Task<DisplayPreferences?> LoadAsync(); Task SaveAsync(DisplayPreferences preferences); }

public interface ICalendarExport
{
    Task<bool> SaveAsync(PlatoonEvent item);
}
