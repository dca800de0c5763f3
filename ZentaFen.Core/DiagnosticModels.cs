/*
 * Immutable records for diagnostics: each DiagnosticEvent is one logged entry that may be tied to
 * an attempt, incident or request, and each DiagnosticIncident spans a capture window.
 */
namespace ZentaFen.Core;

public sealed record DiagnosticEvent(
    long Sequence,
    DateTimeOffset At,
    long ElapsedMs,
    string RunId,
    string? AttemptId,
    string? IncidentId,
    string Component,
    string Level,
    string Code,
    string Message,
    string? RequestId = null);

public sealed record DiagnosticIncident(
    string Id,
    DateTimeOffset StartedAt,
    DateTimeOffset CaptureUntil,
    string Trigger,
    string Outcome = "Итог не подтверждён");
