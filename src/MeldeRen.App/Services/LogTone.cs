/*
 * Five tones numbered 0 to 4 in order; Muted is the default.
 */
namespace MeldeRen.App.Services;

public enum LogTone
{
    Muted,
    Normal,
    Ok,
    Warn,
    Error
}
