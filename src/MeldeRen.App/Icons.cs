/*
 * Holds named one-character strings, each a code point in the Unicode Private Use Area (U+E000 to
 * U+F8FF). That area has no standard glyphs, so what each constant shows depends on the font that
 * draws it. Callers refer to a glyph by name instead of writing the escape inline. The members are
 * const, so the compiler copies each value into every assembly that uses it, and changing a value
 * means rebuilding those callers as well.
 */
namespace MeldeRen.App;

/// <summary>
/// The class is static and has only const members, so no instance is created and no initialization
/// order applies; a const string can also serve as an attribute argument or a switch case label.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each escape yields exactly one UTF-16 char below 0xFFFF, so no surrogate pair is involved:
    /// Add.Length is 1 and Add[0] is 0xE145, decimal 57669, so code that measures text by length
    /// counts each icon as one character.
    /// </summary>
    public const string Add = "\uE145";
    public const string AddCircle = "\uE990";
    /// <summary>
    /// The list is ordered by name, not by value: AddCircle is E990 yet the next entry, AddLink, is
    /// E178, so no code may assume the values rise down the list or search them as a sorted range.
    /// </summary>
    public const string AddLink = "\uE178";

    public const string AltRoute = "\uF184";

    public const string ArrowDownward = "\uE5DB";
    public const string ArrowForward = "\uE5C8";
    public const string ArrowUpward = "\uE5D8";

    public const string Block = "\uF08C";
    public const string Bolt = "\uEA0B";
    public const string BugReport = "\uE868";
    public const string Build = "\uF8CD";
    public const string CalendarMonth = "\uEBCC";
    public const string Cancel = "\uE888";

    public const string CaptivePortal = "\uF728";
    public const string Category = "\uE72C";
    public const string Check = "\uE668";
    public const string CheckBox = "\uE9DE";
    public const string CheckCircle = "\uF0BE";
    public const string ChevronLeft = "\uE5CB";
    public const string ChevronRight = "\uE5CC";

    public const string CleaningServices = "\uF0FF";
    public const string Close = "\uE5CD";
    public const string CloseFullscreen = "\uF1CF";
    public const string Code = "\uE86F";
    public const string Computer = "\uE31E";
    public const string Construction = "\uEA3C";
    public const string ContentCopy = "\uE14D";
    public const string ContentPaste = "\uE14F";
    public const string ContentPasteGo = "\uEA8E";
    public const string CropSquare = "\uE3C6";

    public const string DarkMode = "\uE51C";
    public const string Dashboard = "\uE871";
    public const string Delete = "\uE92E";
    public const string DeleteSweep = "\uE16C";
    public const string Description = "\uE873";
    public const string DesktopWindows = "\uE30C";
    public const string Done = "\uE876";
    public const string Download = "\uF090";
    public const string Draft = "\uE66D";
    public const string DragIndicator = "\uE945";

    public const string Edit = "\uF097";
    public const string Error = "\uF8B6";
    public const string Event = "\uE878";
    public const string ExpandLess = "\uE5CE";
    public const string ExpandMore = "\uE5CF";
    public const string Extension = "\uE87B";

    public const string FilterAltOff = "\uEB32";
    public const string FilterList = "\uE152";
    public const string FilterNone = "\uE3E0";
    public const string Folder = "\uE2C7";
    public const string FolderOpen = "\uE2C8";
    public const string FolderZip = "\uEB2C";
    public const string FormatListBulleted = "\uE241";

    public const string Hd = "\uE052";
    public const string History = "\uE8B3";
    public const string Home = "\uE9B2";
    public const string HourglassEmpty = "\uE88B";

    public const string Image = "\uE3F4";
    public const string Info = "\uE88E";
    public const string InfoI = "\uF59B";

    public const string Key = "\uE73C";
    public const string KeyOff = "\uEB84";

    public const string Label = "\uE893";
    public const string Lan = "\uEB2F";
    public const string Language = "\uEA07";
    public const string LibraryAdd = "\uE03C";
    public const string LightMode = "\uE518";
    public const string Lightbulb = "\uE90F";
    public const string Link = "\uE250";
    public const string Logout = "\uE9BA";

    public const string Minimize = "\uE931";
    public const string MonitorHeart = "\uEAA2";
    public const string MoreHoriz = "\uE5D3";
    public const string Movie = "\uE404";
    public const string MusicNote = "\uE405";

    public const string Notifications = "\uE7F5";

    public const string OpenInFull = "\uF1CE";
    public const string OpenInNew = "\uE89E";

    public const string Palette = "\uE40A";
    public const string Pause = "\uE034";
    public const string PauseCircle = "\uE1A2";
    public const string Person = "\uF0D3";
    public const string PictureAsPdf = "\uE415";
    public const string PlayArrow = "\uE037";
    public const string PlayCircle = "\uE1C4";
    public const string PlaylistAdd = "\uE03B";
    public const string PowerSettingsNew = "\uF8C7";
    public const string PriorityHigh = "\uE645";
    public const string Public = "\uE80B";

    public const string QueuePlayNext = "\uE066";

    public const string Radar = "\uF04E";
    public const string ReceiptLong = "\uEF6E";
    public const string Refresh = "\uE5D5";
    public const string Remove = "\uE15B";
    public const string Replay = "\uE042";
    public const string RestartAlt = "\uF053";
    public const string RocketLaunch = "\uEB9B";

    public const string Schedule = "\uEFD6";
    public const string Science = "\uEA4B";
    public const string Search = "\uEF7A";
    public const string Segment = "\uE94B";
    public const string SelectAll = "\uE162";
    public const string Sell = "\uF05B";
    public const string Settings = "\uE8B8";
    public const string SettingsApplications = "\uE8B9";
    public const string SettingsBackupRestore = "\uE8BA";
    public const string SmartDisplay = "\uF06A";
    public const string Sort = "\uE164";
    public const string Speed = "\uE9E4";
    public const string Stacks = "\uF500";
    public const string Stop = "\uE047";
    public const string StopCircle = "\uEF71";
    public const string Sync = "\uE627";
    public const string SystemUpdateAlt = "\uE8D7";

    public const string TaskAlt = "\uE2E6";
    public const string Terminal = "\uEB8E";
    public const string TextFields = "\uE262";
    public const string TravelExplore = "\uE2DB";
    public const string Tune = "\uE429";

    public const string Undo = "\uE166";
    public const string UnfoldMore = "\uE5D7";
    public const string Update = "\uE923";
    public const string Upload = "\uF09B";
    public const string UploadFile = "\uE9FC";

    public const string Verified = "\uEF76";
    public const string Visibility = "\uE8F4";

    /// <summary>
    /// Warning, like Error and Info above, shares its name with members of ModalKind and ToastKind,
    /// but those are enum values and nothing shown links them to these strings, so showing a kind's
    /// glyph needs an explicit mapping.
    /// </summary>
    public const string Warning = "\uF083";
}
