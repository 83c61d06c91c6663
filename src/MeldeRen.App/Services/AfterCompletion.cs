namespace MeldeRen.App.Services;

/// <summary>
/// What to do once a download has finished: open the file, show its
/// containing folder, or both.
/// </summary>
public sealed record AfterCompletion
{
    /// <summary>Open the downloaded file with its default application.</summary>
    public bool OpenFile { get; init; }

    /// <summary>Show the folder that contains the downloaded file.</summary>
    public bool OpenFolder { get; init; }
}
