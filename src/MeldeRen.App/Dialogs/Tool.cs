/*
 * Names two tools; Ffmpeg is zero, so it is the default value.
 */
namespace MeldeRen.App.Dialogs;

public enum Tool
{
    Ffmpeg,
    YtDlp
}
