/*
 * Five kinds numbered 0 to 4; Success is zero and the default.
 */
namespace MeldeRen.App.Services;

public enum ToastKind
{
    Success,
    Warning,
    Error,
    Info,
    Capture
}
