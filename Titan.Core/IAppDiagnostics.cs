/*
 * Record must be implemented, while Event and Timing default to no-ops.
 */
namespace Titan.Core;

public interface IAppDiagnostics { void Record(string operation, Exception exception); void Event(string operation) { } void Timing(string operation, long milliseconds, int? status = null) { } }
