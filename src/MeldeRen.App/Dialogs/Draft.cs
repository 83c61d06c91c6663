/*
 * Holds the options panel's values as a live draft: a dictionary keyed by field name that From
 * fills from the saved settings and queues. The panel reads and writes fields through the indexer,
 * which raises Changed only when a value really changes. Same, SameAll and SectionDirty compare
 * against another draft, normally a clone of the saved state, by JSON form. ToSettings validates
 * the text fields and lays the draft over the current settings, or reports an error and the panel
 * section to show. ToQueue turns each queue column back into a saved queue, and TryDate and
 * TryTime parse the typed dates and times.
 */
using MeldeRen.Core.Config;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Queue;

namespace MeldeRen.App.Dialogs;

/// <summary>
/// Borrador en vivo del panel de opciones. Cada control tiene un nombre
/// («g_start», «d_folder», «q_mainAuto»…) bajo el que vive su valor; los mismos
/// nombres se usan al construir el borrador, al guardar y al ver si el panel
/// está cambiado.
///
/// Cada cambio avisa enseguida por «Changed».
/// </summary>
public sealed class Draft
{
    /// <summary>
    /// Numeric fields are stored as the text typed in the panel, while checkboxes are boxed bools.
    /// Three keys hold mutable collections: «c_sites», «d_cats» and «queues». Editing those
    /// collections in place does not pass through the indexer, so it raises no Changed.
    /// </summary>
    private readonly Dictionary<string, object> _values;

    /// <summary>A cada cambio, con el nombre del campo.</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// The dictionary is kept by reference, not copied. Only From and Clone build drafts.
    /// </summary>
    private Draft(Dictionary<string, object> values) => _values = values;

    /// <summary>El valor de un campo, o null si no existe.</summary>
    public object? this[string key]
    {
        // A missing key reads as null rather than throwing.
        get => _values.GetValueOrDefault(key);
        set
        {
            // object.Equals uses reference equality for lists, so assigning a new list with the
            // same contents still raises Changed. Setting null on a missing key returns here,
            // because both sides are null, and adds no entry.
            if (Equals(_values.GetValueOrDefault(key), value)) return;
            _values[key] = value!;
            Changed?.Invoke(key);
        }
    }

    /// <summary>
    /// A missing key or any non-bool value reads as false.
    /// </summary>
    public bool Bool(string key) => this[key] is bool value && value;
    public string Str(string key) => this[key] as string ?? "";
    /// <summary>
    /// Text that does not parse, such as "" or "12a", gives 0. ToSettings clamps several of these
    /// afterwards, for example Math.Max(1, …).
    /// </summary>
    public int Int(string key) => int.TryParse(Str(key), out var value) ? value : 0;

    /// <summary>
    /// Returns the stored list itself, not a copy. A missing key gives null, and a value of another
    /// type throws InvalidCastException.
    /// </summary>
    public List<string> Sites => (List<string>)this["c_sites"]!;
    public IReadOnlyList<Category> Cats => (IReadOnlyList<Category>)this["d_cats"]!;

    /// <summary>Columnas, en el orden en que están.</summary>
    public List<QueueDraft> Queues => (List<QueueDraft>)this["queues"]!;

    public IEnumerable<string> Keys => _values.Keys;

    /// <summary>
    /// Only the List&lt;string&gt; and List&lt;QueueDraft&gt; containers are new; their elements
    /// stay the same references. Every other value, including the «d_cats» collection, is shared
    /// with the source draft.
    /// </summary>
    public Draft Clone() => new(_values.ToDictionary(kv => kv.Key, kv => kv.Value switch
    {
        List<string> list => (object)new List<string>(list),
        List<QueueDraft> queues => new List<QueueDraft>(queues),
        var other => other,
    }));

    /// <summary>
    /// Starts from a clone of the other draft, so the two drafts never share list containers. Keys
    /// present only in this draft are kept. Values are written straight to the dictionary, so
    /// listeners get only the single «*» event, even when nothing differed.
    /// </summary>
    public void CopyFrom(Draft other)
    {
        foreach (var (key, value) in other.Clone()._values) _values[key] = value;
        Changed?.Invoke("*"); // «*» — todo a la vez
    }

    /// <summary>
    /// Si un campo está como en <paramref name="other"/>; los valores se
    /// comparan por su forma en JSON.
    /// </summary>
    public bool Same(Draft other, string key)
    {
        // Serializing compares lists by content: two separate lists holding ["a"] both give ["a"]
        // and count as equal, where object.Equals would say they differ. A key missing on either
        // side serializes as "null".
        return System.Text.Json.JsonSerializer.Serialize(this[key])
            == System.Text.Json.JsonSerializer.Serialize(other[key]);
    }

    /// <summary>
    /// Only this draft's keys are checked; keys that exist only in the other draft are ignored.
    /// </summary>
    public bool SameAll(Draft other) => _values.Keys.All(k => Same(other, k));

    /// <summary>Prefijos de campo de cada sección, en el orden del panel.</summary>
    public static readonly string[][] SectionPrefixes =
    [
        ["g_"], ["d_"], ["c_"], ["q_", "queues"], ["i_"], ["a_"], [],
        ["x_"],
    ];

    /// <summary>
    /// Si una sección tiene algún campo distinto de lo guardado.
    /// </summary>
    public bool SectionDirty(Draft saved, int section)
    {
        // The section index matches the section that ToSettings reports: 1 is «d_», 3 is «q_» plus
        // the «queues» key, and 7 is «x_». Section 6 has no prefixes, so it is never dirty. An
        // index outside 0–7 throws.
        var prefixes = SectionPrefixes[section];
        // StartsWith with the prefix "queues" matches the «queues» key itself, so a change in any
        // column marks section 3. The comparison is ordinal, so case counts.
        return prefixes.Length > 0
            && _values.Keys.Any(key => prefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal))
                                    && !Same(saved, key));
    }

    /// <summary>
    /// Quota hours are formatted with the current culture, the same culture ToSettings parses with.
    /// So 1.5 shows as "1,5" where the comma is the decimal mark and reads back unchanged.
    /// VideoButton is split into two fields: Off gives false and "Small", and Large gives true and
    /// "Large". «c_alt» is true for any bypass key except "none". Excluded sites are copied with
    /// ToList, so panel edits do not touch the settings. «q_mainAuto» is false when no queue is
    /// marked main.
    /// </summary>
    public static Draft From(AppSettings s, IReadOnlyList<DownloadQueue> queues) => new(
        new Dictionary<string, object>
    {
        ["g_start"] = s.StartWithWindows, ["g_updates"] = s.CheckForUpdates,
        ["g_updFreq"] = s.UpdateFrequency.ToString(), ["g_tray"] = s.CloseToTray,
        ["g_confirmExit"] = s.ConfirmExit, ["g_restore"] = s.RestoreSession,
        ["g_lang"] = s.Language, ["g_infoAdd"] = s.ShowFileInfoDialog,
        ["g_progress"] = s.ShowProgressWindow, ["g_doneNotif"] = s.ShowCompleteDialog,
        ["g_bgNotif"] = s.NotifyInBackground,
        ["d_folder"] = s.DownloadFolder, ["d_subcat"] = s.CategorySubfolders,
        ["d_cat"] = s.DefaultCategory, ["d_cats"] = s.Categories,
        // Los campos numéricos van como texto, tal como se escriben en el panel.
        ["d_sim"] = s.MaxSimultaneous.ToString(), ["d_retry"] = s.AutoRetries.ToString(),
        ["d_wait"] = s.RetryDelaySeconds.ToString(), ["d_resume"] = s.ResumeInterrupted,
        ["d_verify"] = s.SkipExisting,
        ["d_autostart"] = s.AutoStart, ["d_dup"] = s.DuplicateAction.ToString(),
        ["d_openFolder"] = s.OpenFolderOnComplete,
        ["d_limitOn"] = s.SpeedLimitEnabled, ["d_limit"] = s.SpeedLimitKBps.ToString(),
        ["d_quotaOn"] = s.QuotaEnabled, ["d_quotaMb"] = s.QuotaMegabytes.ToString(),
        ["d_quotaHours"] = s.QuotaHours.ToString(System.Globalization.CultureInfo.CurrentCulture),
        ["c_on"] = s.CaptureEnabled, ["c_detect"] = s.CaptureDetectLinks, ["c_hls"] = s.CaptureHls,
        ["c_notify"] = s.CaptureNotify,
        ["c_btn"] = s.VideoButton != VideoButton.Off,
        ["c_btnSize"] = s.VideoButton == VideoButton.Large ? "Large" : "Small",
        ["c_alt"] = s.CaptureBypassKey != "none",
        ["c_tVideo"] = s.CaptureVideo, ["c_tAudio"] = s.CaptureAudio,
        ["c_tZip"] = s.CaptureArchives, ["c_tDocs"] = s.CaptureDocuments,
        ["c_tProg"] = s.CapturePrograms, ["c_tOther"] = s.CaptureOther,
        ["c_otherExt"] = s.CaptureOtherExtensions, ["c_sites"] = s.ExcludedSites.ToList(),
        ["queues"] = queues.Select(ToDraft).ToList(),
        // Solo de la cola principal.
        ["q_mainAuto"] = queues.FirstOrDefault(q => q.IsMain)?.Schedule.StartOnAppLaunch ?? false,
        ["i_pref"] = s.PreferredQuality, ["i_ytdlp"] = s.UseYtDlp, ["i_ffmerge"] = s.UseFfmpeg,
        ["i_autoupd"] = s.AutoUpdateTools, ["i_warn"] = s.WarnMissingTools,
        ["a_theme"] = s.Theme.ToString(), ["a_accent"] = s.Accent, ["a_density"] = s.Density.ToString(),
        ["a_navIcons"] = s.ShowNavIcons, ["a_details"] = s.ShowDetailsPanel, ["a_anim"] = s.Animations,
        ["a_font"] = s.FontScale.ToString(), ["a_winScale"] = s.RespectWindowsScaling,
        ["x_log"] = s.LogLevel.ToString(), ["x_logDays"] = s.LogDays.ToString(),
        ["x_historyDays"] = s.HistoryDays.ToString(),
        ["x_timeout"] = s.StallTimeoutSeconds.ToString(),
        ["x_connRetry"] = s.ConnectionRetries.ToString(),
        ["x_perServer"] = s.MaxConnections.ToString(),
        ["x_https"] = s.PreferHttps, ["x_tls12"] = s.Tls12OrLater,
        ["x_proxy"] = s.ProxyMode, ["x_proxyHost"] = s.ProxyHost, ["x_proxyPort"] = s.ProxyPort.ToString(),
        ["x_memlimit"] = s.LowMemory, ["x_altEngine"] = s.WindowsHttp,
    });

    /// <summary>
    /// Turns a saved queue into the editable form of its column, with times and dates rendered as
    /// text.
    /// </summary>
    private static QueueDraft ToDraft(DownloadQueue q)
    {
        var s = q.Schedule;
        // Monday comes first, so index 0 is Monday; ToQueue depends on this same order.
        var days = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                           DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
        // Mode is "once" when a one-off date exists, "days" when specific days are saved, and
        // "daily" otherwise. With no saved days, Monday to Friday start ticked, because those
        // DayOfWeek values are 1 to 5, Sunday is 0 and Saturday is 6. End is empty when stopping
        // is disabled. Date defaults to today as dd/MM/yyyy, a format TryDate accepts.
        return new QueueDraft
        {
            Id = q.Id,
            Name = q.Name,
            IsMain = q.IsMain,
            MaxActive = q.MaxActive,
            Retries = q.Retries,
            Sched = s.StartEnabled,
            Start = s.StartAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            End = s.StopEnabled ? s.StopAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "",
            Mode = s.OnceOn is not null ? "once" : s.Days.Count > 0 ? "days" : "daily",
            Days = days.Select(d => s.Days.Count > 0 ? s.Days.Contains(d)
                                                     : (int)d is >= 1 and <= 5).ToList(),
            Date = (s.OnceOn ?? DateOnly.FromDateTime(DateTime.Today))
                       .ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            Action = q.WhenFinished,
            Notify = q.NotifyWhenFinished,
            Sound = q.SoundWhenFinished,
            Clear = q.ClearWhenFinished,
            StartOnLaunch = s.StartOnAppLaunch,
        };
    }

    /// <summary>La configuración con lo del panel puesto encima, o null con
    /// <paramref name="error"/> y la <paramref name="section"/> del campo mal escrito.</summary>
    public AppSettings? ToSettings(AppSettings current, out string? error,
                                   out int section)
    {
        // Section 0 and a null error are what a successful call leaves.
        error = null;
        section = 0;

        // A relative folder such as "Descargas" fails IsPathRooted and is reported in section 1.
        var folder = Str("d_folder").Trim();
        if (!System.IO.Path.IsPathRooted(folder))
        {
            error = Tr.T("La carpeta de descargas tiene que ser una ruta completa."); section = 1; return null;
        }
        // The speed limit is validated even when the limit is switched off; "0" or "" fails.
        if (!int.TryParse(Str("d_limit"), out var limit) || limit <= 0)
        {
            error = Tr.T("El límite de velocidad tiene que ser un número de KB/s mayor que 0."); section = 1; return null;
        }
        // Both quota numbers are required even when the quota is off. The hours accept decimals in
        // the current culture, matching how From wrote them.
        if (!int.TryParse(Str("d_quotaMb"), out var quotaMb) || quotaMb <= 0
            || !double.TryParse(Str("d_quotaHours"), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.CurrentCulture, out var quotaHours)
            || quotaHours <= 0)
        {
            error = Tr.T("El límite de descarga necesita una cantidad de MB y de horas mayores que 0.");
            section = 1; return null;
        }
        // Used when the proxy is not manual and the typed port is not valid.
        var port = 8080;
        // Only manual mode requires a host and a port in 1–65535. Otherwise a valid typed port is
        // still kept: "3128" survives under "system", while "abc" gives 8080.
        if (Str("x_proxy") == "manual")
        {
            if (Str("x_proxyHost").Trim().Length == 0
                || !int.TryParse(Str("x_proxyPort"), out port) || port is < 1 or > 65535)
            {
                error = Tr.T("El proxy manual necesita un servidor y un puerto entre 1 y 65535."); section = 7; return null;
            }
        }
        else if (int.TryParse(Str("x_proxyPort"), out var otherPort) && otherPort is >= 1 and <= 65535)
        {
            port = otherPort;
        }

        // Every column is checked before anything is built, so ToQueue can rely on valid times.
        // Start is checked even when scheduling is off. An empty end is allowed. The date is
        // checked only in "once" mode. At least one ticked day is required only for a scheduled
        // column in "days" mode.
        foreach (var d in Queues)
        {
            if (!TryTime(d.Start, out _) || (d.End.Length > 0 && !TryTime(d.End, out _)))
            {
                error = Tr.T("Las horas de «{0}» van en formato 24 h, por ejemplo 23:00 o 07:30.", d.Name);
                section = 3;
                return null;
            }
            if (d.Mode == "once" && !TryDate(d.Date, out _))
            {
                error = Tr.T("La fecha de «{0}» no es válida.", d.Name);
                section = 3;
                return null;
            }
            if (d.Sched && d.Mode == "days" && !d.Days.Any(x => x))
            {
                error = Tr.T("Marcá al menos un día para «{0}», o elegí «Todos los días».", d.Name);
                section = 3;
                return null;
            }
        }

        // Everything not set here, including the queues, is carried over from current.
        // Out-of-range numbers are clamped, not rejected: a font scale of "200" becomes 150, and
        // "abc" becomes 0, then 80. Enum text that does not parse falls back to a fixed default.
        // Categories receives the draft's own collection reference.
        return current with
        {
            Language = Str("g_lang"), StartWithWindows = Bool("g_start"),
            CheckForUpdates = Bool("g_updates"),
            UpdateFrequency = Enum.TryParse(Str("g_updFreq"), out UpdateFrequency freq)
                                ? freq : UpdateFrequency.OnceADay,
            CloseToTray = Bool("g_tray"), ConfirmExit = Bool("g_confirmExit"),
            RestoreSession = Bool("g_restore"),
            ShowFileInfoDialog = Bool("g_infoAdd"),
            ShowProgressWindow = Bool("g_progress"),
            ShowCompleteDialog = Bool("g_doneNotif"),
            NotifyInBackground = Bool("g_bgNotif"),
            DownloadFolder = folder, CategorySubfolders = Bool("d_subcat"),
            DefaultCategory = Str("d_cat"),
            Categories = Cats,
            MaxSimultaneous = Int("d_sim"), AutoRetries = Int("d_retry"),
            RetryDelaySeconds = Math.Max(1, Int("d_wait")),
            ResumeInterrupted = Bool("d_resume"),
            AutoStart = Bool("d_autostart"),
            DuplicateAction = Enum.TryParse(Str("d_dup"), out DuplicateAction dup)
                                ? dup : DuplicateAction.Ask,
            OpenFolderOnComplete = Bool("d_openFolder"),
            SpeedLimitEnabled = Bool("d_limitOn"), SpeedLimitKBps = limit,
            QuotaEnabled = Bool("d_quotaOn"), QuotaMegabytes = quotaMb,
            QuotaHours = quotaHours,
            CaptureEnabled = Bool("c_on"), CaptureDetectLinks = Bool("c_detect"),
            CaptureHls = Bool("c_hls"), CaptureNotify = Bool("c_notify"),
            VideoButton = !Bool("c_btn") ? VideoButton.Off
                        : Str("c_btnSize") == "Large" ? VideoButton.Large : VideoButton.Small,
            // Con la casilla marcada se conserva la tecla guardada, o «alt» si
            // no había ninguna; sin marcar queda en «none».
            CaptureBypassKey = Bool("c_alt")
                ? current.CaptureBypassKey is "none" or ""
                    ? "alt" : current.CaptureBypassKey
                : "none",
            CaptureVideo = Bool("c_tVideo"), CaptureAudio = Bool("c_tAudio"),
            CaptureArchives = Bool("c_tZip"), CaptureDocuments = Bool("c_tDocs"),
            CapturePrograms = Bool("c_tProg"), CaptureOther = Bool("c_tOther"),
            CaptureOtherExtensions = Str("c_otherExt"),
            ExcludedSites = Sites.ToList(),
            PreferredQuality = Str("i_pref"), UseYtDlp = Bool("i_ytdlp"),
            UseFfmpeg = Bool("i_ffmerge"), AutoUpdateTools = Bool("i_autoupd"),
            WarnMissingTools = Bool("i_warn"),
            Theme = Enum.TryParse(Str("a_theme"), out AppTheme th) ? th : AppTheme.System,
            Accent = Str("a_accent"),
            Density = Enum.TryParse(Str("a_density"), out Density den) ? den : Density.Comfortable,
            ShowNavIcons = Bool("a_navIcons"), ShowDetailsPanel = Bool("a_details"),
            Animations = Bool("a_anim"),
            FontScale = Math.Clamp(Int("a_font"), 80, 150),
            RespectWindowsScaling = Bool("a_winScale"),
            LogLevel = Math.Clamp(Int("x_log"), 0, 3), LogDays = Math.Max(1, Int("x_logDays")),
            HistoryDays = Math.Max(0, Int("x_historyDays")),
            StallTimeoutSeconds = Math.Max(5, Int("x_timeout")),
            ConnectionRetries = Int("x_connRetry"),
            MaxConnections = Math.Max(1, Int("x_perServer")),
            SkipExisting = Bool("d_verify"),
            PreferHttps = Bool("x_https"), Tls12OrLater = Bool("x_tls12"),
            ProxyMode = Str("x_proxy") is "none" or "manual" ? Str("x_proxy") : "system",
            ProxyHost = Str("x_proxyHost").Trim(), ProxyPort = port,
            LowMemory = Bool("x_memlimit"), WindowsHttp = Bool("x_altEngine"),
        };
    }

    /// <summary>
    /// La cola guardada con lo de su columna puesto encima. El arranque al
    /// abrir de la cola principal sale de <paramref name="mainAuto"/>.
    /// </summary>
    public static DownloadQueue ToQueue(QueueDraft d, DownloadQueue existing, bool mainAuto)
    {
        // The parse result is ignored here because ToSettings has already validated Start. A
        // failure would leave start at 00:00.
        TryTime(d.Start, out var start);
        // An empty or invalid end leaves hasEnd false. That disables stopping and keeps the old
        // StopAt, while end stays at 00:00 for the comparison below.
        var hasEnd = TryTime(d.End, out var end);
        // Ticked boxes map back to days in ToDraft's Monday-first order. d.Days needs at least
        // seven entries, or the indexer throws.
        var days = d.Mode == "days"
            ? new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                      DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
                .Where((_, i) => d.Days[i]).ToList()
            : new List<DayOfWeek>();
        // A date is kept only in "once" mode; otherwise OnceOn becomes null and the queue is no
        // longer one-off.
        DateOnly? date = d.Mode == "once" && TryDate(d.Date, out var parsed) ? parsed : null;
        var s = existing.Schedule;
        // Both LastScheduled values are kept only while their time is unchanged. For example,
        // moving the start from 07:30 to 08:00 clears LastScheduledStart.
        return existing with
        {
            // La cola principal conserva su nombre.
            Name = existing.IsMain ? existing.Name : d.Name.Trim(),
            MaxActive = Math.Max(1, d.MaxActive),
            Retries = Math.Max(0, d.Retries),
            WhenFinished = d.Action,
            NotifyWhenFinished = d.Notify,
            SoundWhenFinished = d.Sound,
            ClearWhenFinished = d.Clear,
            Schedule = new QueueSchedule
            {
                StartEnabled = d.Sched,
                StartAt = start,
                Days = days,
                OnceOn = date,
                StopEnabled = d.Sched && hasEnd,
                StopAt = hasEnd ? end : s.StopAt,
                StartOnAppLaunch = existing.IsMain ? mainAuto : d.StartOnLaunch,
            },
            // Si cambió la hora, se olvida la última ejecución programada.
            LastScheduledStart = s.StartAt == start ? existing.LastScheduledStart : null,
            LastScheduledStop = s.StopAt == end ? existing.LastScheduledStop : null,
        };
    }

    /// <summary>
    /// Parsing uses the invariant culture, so the slashes and dashes must appear as written.
    /// Day-first dates are accepted with or without leading zeros, as is year-month-day.
    /// </summary>
    public static bool TryDate(string text, out DateOnly date) => DateOnly.TryParseExact(
        text.Trim(), ["d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd"],
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out date);

    /// <summary>
    /// Accepts 24-hour times with one or two hour digits, such as "7:30" or "07:30". Minutes need
    /// two digits, so "7:5" and "7:30 PM" fail.
    /// </summary>
    public static bool TryTime(string text, out TimeOnly time) => TimeOnly.TryParseExact(
        text.Trim(), ["H:mm", "HH:mm"],
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out time);
}
