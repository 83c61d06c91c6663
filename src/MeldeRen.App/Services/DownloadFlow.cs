using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using MeldeRen.App.Dialogs;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Queue;

namespace MeldeRen.App.Services;

/// <summary>
/// El pedido completo, desde «agregar una URL» hasta «abrir la carpeta».
///
/// Vive aparte de App sobre todo por claridad: App arma la sesión y esto arma el
/// comportamiento.
/// </summary>
public sealed class DownloadFlow
{
    private readonly App app;

    // Ventanas de progreso abiertas y qué hacer al terminar cada descarga.
    private readonly Dictionary<Guid, ProgressWindow> _progress = [];
    private readonly Dictionary<Guid, AfterCompletion> _after = [];
    private readonly HashSet<Guid> _askedTools = [];
    private bool _suggestedFfmpegForYtDlp;
    private readonly HashSet<Guid> _announced = [];        // descargas cuyo fin ya se avisó
    private readonly Dictionary<Guid, int> _retries = [];  // número de reintentos de cada una
    private readonly HashSet<Guid> _retryPending = [];     // en espera del intervalo

    public DownloadFlow(App app) => this.app = app;

    public void AskForUrl(Window? owner)
    {
        var dialog = new AddUrlDialog { Owner = VisibleOwner(owner) };
        if (dialog.ShowDialog() != true || dialog.Result.Count == 0) return;

        // Desde la cola lleva a ella; si no, el diálogo decide por archivo.
        if (dialog.Queue is { } q)
        {
            foreach (var r in dialog.Result)
            {
                // A null size is passed because nothing is known about the file yet; the chosen
                // queue wins, so ApplyActions does not move the download again.
                var (req, rule) = Place(r, null, dialog.Folder);
                var t = app.Downloads.Add(req, autoStart: false);
                app.Queues.Add(t, q);
                ApplyActions(t, rule, queueChosen: true);
            }
            return;
        }

        // Con una sola descarga el ajuste aplica; con varias se encolan sin diálogo.
        if (dialog.Result.Count == 1) Add(dialog.Result[0], owner, fixedFolder: dialog.Folder);
        else AddMany(dialog.Result, owner, dialog.Folder);
    }

    public void AskForBatch(Window? owner)
    {
        // Without Pro the batch opens only if the Pro offer is accepted.
        if (!app.IsPro && !app.OfferPro(VisibleOwner(owner), Tr.T("La descarga por lotes"))) return;
        var dialog = new BatchDialog { Owner = VisibleOwner(owner) };
        if (dialog.ShowDialog() != true) return;
        AddAll(dialog.Result, dialog.StartNow);
    }

    private void AddAll(IEnumerable<DownloadRequest> requests, bool start, string? fixedFolder = null)
    {
        foreach (var r in requests)
        {
            // Cada enlace pasa por su propia regla: un lote de capturas no todas de la misma fuente.
            var (req, rule) = Place(r, null, fixedFolder);
            AddPlaced(req, rule, start, DownloadQueue.MainId);
        }
    }

    public (DownloadRequest Request, Category? Rule) Place(DownloadRequest request, long? size, string? fixedFolder)
    {
        // With no name given, one is derived from the URL and may still be null.
        var name = request.FileName ?? FileNames.FromUrl(request.Url);

        // El formato decide: si se pide video o audio, la extensión no será otra.
        if (request.Kind is DownloadKind.YouTubeVideo or DownloadKind.Hls
            && (!Path.HasExtension(name ?? "") || request.Kind == DownloadKind.Hls))
            name = (Path.GetFileNameWithoutExtension(name) ?? "video") + (request.Format == "audio" ? ".mp3" : ".mp4");

        var match = FolderRules.Route(app.Settings, FolderUi.Facts(request, name, size), app.IsPro);
        // A fixed folder always overrides the rule's folder, but the rule's category is still
        // recorded.
        var req = request with { Directory = fixedFolder ?? match.Folder, Category = match.Category?.Name };
        return (req, match.Category);
    }

    /// <summary>Mete una descarga ya colocada a la cola.</summary>
    private DownloadTask AddPlaced(DownloadRequest request, Category? rule, bool start, Guid laterQueue)
    {
        // Solo una regla que apunta a una cola que existe; si no, la principal — sin perder nada en silencio.
        var queue = app.IsPro ? rule?.QueueId is { } q && app.Queues.Get(q) is not null ? rule.QueueId : null : null;

        // A download sent to a rule queue never starts here; the queue decides when it runs.
        var task = app.Downloads.Add(request, autoStart: start && queue is null);
        if (queue is { } qq) app.Queues.Add(task, qq);
        else if (!start) app.Queues.Add(task, laterQueue);
        ApplyActions(task, rule, queueChosen: true);
        return task;
    }

    /// <summary>Lo que una regla deja hecho apenas se agrega la descarga: una etiqueta,
    /// un tope de velocidad y el mando del cuadro al terminar.</summary>
    private void ApplyActions(DownloadTask task, Category? rule, bool queueChosen)
    {
        if (rule is null || !app.IsPro) return;

        if (!string.IsNullOrWhiteSpace(rule.Tag))
            task.SetTags(task.State.Tags.Append(rule.Tag.Trim()));

        // The rule limit is in KB/s and the task limit is in bytes per second, so 512 becomes
        // 524288.
        if (rule.SpeedLimitKBps > 0) task.SpeedLimit = rule.SpeedLimitKBps * 1024L;

        if (rule.OpenFolderWhenDone)
            _after[task.Id] = (_after.GetValueOrDefault(task.Id) ?? new()) with { OpenFolder = true };

        if (!queueChosen && rule.QueueId is { } q && app.Queues.Get(q) is not null)
            app.Queues.Add(task, q);
    }

    public void Add(DownloadRequest request, Window? owner, long? knownSize = null, string? fixedFolder = null)
    {
        owner = VisibleOwner(owner);
        var settings = app.Settings;

        if (request.Kind == DownloadKind.YouTubeVideo && request.Format is null)
            request = request with { Format = settings.PreferredQuality };

        // Un sitio que solo entiende yt-dlp sin tenerlo no genera una descarga que no baja nada: se consigue antes.
        if (request.Kind == DownloadKind.YouTubeVideo && !EnsureYtDlp(owner, request.Format)) return;

        var existing = app.Downloads.FindByUrl(request.Url);
        if (existing is not null)
        {
            var action = settings.DuplicateAction;
            if (action == DuplicateAction.Ask)
            {
                var dup = new DuplicateDialog(existing) { Owner = owner };
                if (dup.ShowDialog() != true) return;
                action = dup.Choice;
            }

            if (action == DuplicateAction.Redownload)
            {
                // The new request keeps the existing folder and file name so the redownload
                // overwrites the same file and does not create a second one.
                existing.UpdateRequest(request with {
                    Directory = existing.State.Request.Directory,
                    FileName = existing.State.Request.FileName });
                _ = app.Downloads.RedownloadAsync(existing.Id);
                app.ShowMainWindow();
                (app.MainWindow as MainWindow)?.Select(existing);
                return;
            }
            if (action == DuplicateAction.Focus)
            {
                app.ShowMainWindow();
                (app.MainWindow as MainWindow)?.Select(existing);
                // A running or completed duplicate is only selected; a stopped one is restarted
                // with the new request.
                if (existing.Status is DownloadStatus.Paused or DownloadStatus.Error or DownloadStatus.Canceled)
                {
                    existing.UpdateRequest(request with {
                        Directory = existing.State.Request.Directory,
                        FileName = existing.State.Request.FileName });
                    existing.StartAsync();
                }
                return;
            }
        }

        // Por defecto la descarga arranca al aceptar; el diálogo lo informa. Si el usuario
        // desmarca «iniciar ahora», puede dejarla en la principal o en otra cola — nunca se pierde.
        var autoStart = settings.AutoStart;
        var laterQueue = DownloadQueue.MainId;

        Category? rule;
        if (settings.ShowFileInfoDialog)
        {
            var dialog = new FileInfoDialog(app, request, knownSize, fixedFolder) { Owner = owner };
            BringToFront(dialog, owner);
            if (dialog.ShowDialog() != true) return;
            request = dialog.Result;
            autoStart = dialog.StartNow;
            laterQueue = dialog.LaterQueue;
            // The rule is looked up by the category name the dialog returned; a renamed or missing
            // category gives no rule and no actions.
            rule = settings.Categories.FirstOrDefault(c => c.Name == request.Category);
        }
        else
        {
            // Con el diálogo apagado el enrutado se hace aquí, por la misma vía que los demás.
            (request, rule) = Place(request, knownSize, fixedFolder);
        }

        var task = AddPlaced(request, rule, autoStart, laterQueue);

        // Pending with no queue counts as started, since AddPlaced only leaves an auto-start
        // download outside a queue.
        var started = task.IsRunning
                   || (task.Status == DownloadStatus.Pending && task.State.QueueId is null);
        if (autoStart && started && settings.ShowProgressWindow) ShowProgress(task);
    }

    /// <summary>
    /// Consigue las herramientas que el sitio necesita, o cancela. SIEMPRE da la opción:
    /// el usuario confirma antes de descargarlas.
    /// </summary>
    private bool EnsureYtDlp(Window? owner, string? format)
    {
        if (!Core.Media.YtDlp.IsAvailable)
        {
            if (!Modal.Confirm(owner, Tr.T("Hace falta yt-dlp"),
                Tr.T("Para descargar de este sitio MeldeRen usa yt-dlp, un programa libre que entiende YouTube y más de 1000 sitios.\n")
              + Tr.T("¿Descargarlo ahora? (unos 18 MB, una sola vez)"),
                Tr.T("Descargar yt-dlp"))) return false;
            if (!ToolInstallWindow.Run(Tool.YtDlp, owner)) return false;
        }

        // Sin FFmpeg solo salen videos de un solo archivo: se avisa antes de que el usuario descubra la causa mal.
        if (!Core.Media.Ffmpeg.IsAvailable
            && format != "audio" && !_suggestedFfmpegForYtDlp
            && app.Settings.WarnMissingTools && app.Settings.UseFfmpeg)
        {
            // The flag is set before asking, so the FFmpeg offer appears once per session whatever
            // the answer.
            _suggestedFfmpegForYtDlp = true;
            if (Modal.Confirm(owner, Tr.T("¿Instalar FFmpeg también?"),
                Tr.T("Sin FFmpeg, yt-dlp solo puede bajar videos que vienen en un solo archivo (en YouTube, hasta 360p).\n")
              + Tr.T("Son unos 110 MB, una sola vez."),
                Tr.T("Instalar FFmpeg")))
                ToolInstallWindow.Run(Tool.Ffmpeg, owner);
            // Si el usuario dice que no, igual sigue con calidad baja — no se le bloquea el video entero.
        }
        return true;
    }

    public void AddMany(IReadOnlyList<DownloadRequest> requests, Window? owner, string? fixedFolder = null)
    {
        if (requests.Count == 0) return;
        var dialog = new LinksDialog(requests) { Owner = VisibleOwner(owner) };
        BringToFront(dialog, owner);
        if (dialog.ShowDialog() != true) return;
        AddAll(dialog.Selected, dialog.StartNow, fixedFolder);
        app.ShowMainWindow();
    }

    // El dueño si está a la vista; si no, la ventana principal si se ve y no está minimizada; si no, ninguno.
    private Window? VisibleOwner(Window? owner)
    {
        if (owner is not null && owner.IsVisible) return owner;
        var main = app.MainWindow;
        return main is not null && main.IsVisible && main.WindowState != WindowState.Minimized ? main : null;
    }

    private static void BringToFront(Window dialog, Window? owner)
    {
        // un owner null deja el diálogo en una esquina de la pantalla, con cara de error del sistema.
        if (owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public void OnQueueFinished(Core.Queue.DownloadQueue queue)
    {
        // The sound and the cleanup run before the Pro check, so they apply in every plan.
        if (queue.SoundWhenFinished) SystemSounds.Asterisk.Play();
        if (queue.ClearWhenFinished)
            foreach (var t in app.Queues.ItemsOf(queue.Id).Where(t => t.Status == DownloadStatus.Completed).ToList())
                app.Downloads.RemoveAsync(t.Id, false);

        // Sin Pro o sin la acción no hay ventanita: el aviso se queda como venía.
        if (queue.WhenFinished == Core.Queue.QueueFinishAction.NothingMore || !app.IsPro)
        {
            if (queue.NotifyWhenFinished)
                app.Notify(ToastKind.Success, Tr.T("Cola terminada"),
                           Tr.T("La cola «{0}» terminó sus descargas.", queue.Name));
            return;
        }
        new FinishActionDialog(app, queue).Show();
    }

    public void ShowProgress(DownloadTask task)
    {
        if (_progress.TryGetValue(task.Id, out var existing))
        {
            existing.Activate();
            return;
        }
        var window = new ProgressWindow(task, _after.GetValueOrDefault(task.Id) ?? new());
        // The window's after-completion choices are stored when it closes, so a later completion
        // still honours them.
        window.Closed += (_, _) => { _after[task.Id] = window.After; _progress.Remove(task.Id); };
        _progress[task.Id] = window;
        window.Show();
    }

    /// <summary>Qué hacer cuando una descarga cambia de estado: pedir FFmpeg si alguna
    /// resolución necesita unir audio, cerrar la ventana de progreso o avisar del error.</summary>
    public void OnStatusChanged(DownloadTask task)
    {
        if (task.Status == DownloadStatus.Error
            && task.State.ErrorCode == "needs-ffmpeg" && _askedTools.Add(task.Id))
        {
            if (Modal.Confirm(VisibleOwner(null), Tr.T("Hace falta FFmpeg"),
                Tr.T("«{0}» trae el audio separado del video y para unirlos hace falta FFmpeg.\n", Path.GetFileName(task.State.FilePath))
              + Tr.T("¿Descargarlo ahora? (unos 110 MB, una sola vez). Lo ya descargado no se pierde."),
                Tr.T("Descargar FFmpeg"))
             && ToolInstallWindow.Run(Tool.Ffmpeg, VisibleOwner(null)))
                task.StartAsync();   // reanuda — no parte de cero
            return;
        }
        if (task.Status == DownloadStatus.Error
            && task.State.ErrorCode == "needs-ytdlp" && _askedTools.Add(task.Id))
        {
            if (ToolInstallWindow.Run(Tool.YtDlp, VisibleOwner(null))) task.StartAsync();
            return;
        }

        // No es estado final: la que se reanuda o se vuelve a poner en cola puede terminar otra vez después.
        if (task.Status is not DownloadStatus.Completed and not DownloadStatus.Error and not DownloadStatus.Canceled)
        {
            _announced.Remove(task.Id);
            return;
        }

        // Cada final se avisa una sola vez.
        if (!_announced.Add(task.Id)) return;

        // El servidor a veces falla sin motivo. Si todavía hay intentos, se vuelve a probar en vez de avisar.
        if (task.Status == DownloadStatus.Error && task.State.QueueId is null && TryAutoRetry(task)) return;
        // Reaching this point ends the retry sequence, so the counter starts from zero the next
        // time.
        _retries.Remove(task.Id);

        if (task.Status != DownloadStatus.Completed)
        {
            // An error is not toasted while its progress window is open, because that window
            // already shows it.
            if (app.Settings.NotifyInBackground && !_progress.ContainsKey(task.Id))
                app.Notify(ToastKind.Error, Tr.T("No se pudo descargar el archivo"), Name(task),
                           task.State.Error, () =>
                           {
                               app.ShowMainWindow();
                               (app.MainWindow as MainWindow)?.Select(task);
                           });
            return;
        }

        // El comportamiento es de quien agregó ESTA descarga, así que se toma antes de soltarlo.
        var wasShowingProgress = _progress.TryGetValue(task.Id, out var progressWindow);
        // An open progress window holds the current choices, which may be newer than the stored
        // ones.
        var after = progressWindow?.After ?? _after.GetValueOrDefault(task.Id);

        // La ventana se cierra sola; el aviso emergente del diálogo de terminada decide aparte.
        progressWindow?.Close();
        // Done before the null-path return, so stale choices never carry over to a redownload.
        _after.Remove(task.Id);

        var path = task.State.FilePath;
        if (path is null) return;

        // Abrir archivo y abrir carpeta se llevan: el usuario lo pidió, se le respeta.
        if (after is { OpenFile: true }) Open(path);
        // The global open-folder setting yields to open-file, unless the user also asked for the
        // folder.
        if (after is { OpenFolder: true } || (app.Settings.OpenFolderOnComplete && after is not { OpenFile: true }))
            ShowInFolder(path);

        // El cuadro se queda como aviso pedido al agregar; de fondo llega el toast a la esquina sin
        // robar nada. Si abrimos el archivo, no: repetir el aviso después de la ventana sería puro ruido.
        if (wasShowingProgress && app.Settings.ShowCompleteDialog
            && after is not { OpenFile: true })
            new CompleteDialog(task).Show();
        else if (app.Settings.NotifyInBackground && after is not { OpenFile: true })
            app.Notify(ToastKind.Success, Tr.T("Descarga completada"), Path.GetFileName(path),
                       CompletedLine(task), () => ShowInFolder(path));
    }

    /// <summary>Reintenta una descarga que falló, hasta el tope de intentos. Sirve porque muchos servidores fallan sin motivo aparente y al volver a probar bajan.</summary>
    private bool TryAutoRetry(DownloadTask task)
    {
        var settings = app.Settings;
        // A retry that is already scheduled counts as handled, so the failure is not announced in
        // between.
        if (_retryPending.Contains(task.Id)) return true;           // ya se programó
        var n = _retries.GetValueOrDefault(task.Id);
        // With AutoRetries at 0, a download is never retried.
        if (n >= settings.AutoRetries) return false;
        if (task.State.ErrorCode is "needs-ffmpeg" or "needs-ytdlp" or "ffmpeg") return false; // eso no se resuelve solo

        _retries[task.Id] = n + 1;
        _retryPending.Add(task.Id);
        FileLog.Info($"{Name(task)}: reintento {n + 1} de {settings.AutoRetries} en {settings.RetryDelaySeconds} s.");

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Max(1, settings.RetryDelaySeconds)),
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _retryPending.Remove(task.Id);
            _announced.Remove(task.Id);              // el próximo fracaso vuelve a avisar
            // The status is checked again because the user may have restarted or cancelled the
            // download during the wait.
            if (task.Status == DownloadStatus.Error && !task.IsRunning) task.StartAsync();
        };
        timer.Start();
        return true;
    }

    // Tamaño y lo que tardó, cuando son datos que están.
    private static string? CompletedLine(DownloadTask task)
    {
        var d = task.State;
        var size = d.TotalBytes is { } n ? Format.Bytes(n) : null;
        // Durations of 12 hours or more are dropped, since they mostly reflect time spent paused
        // or queued.
        var took = d.CompletedAt is { } done && done - d.CreatedAt < TimeSpan.FromHours(12)
            ? Tr.T("Completada en {0}", Format.Duration(done - d.CreatedAt))
            : null;   // días de diferencia: lo que tardó no dice nada
        // Missing parts are left out; with neither part the result is an empty string.
        return string.Join(" · ", new[] { size, took }.Where(x => x is not null));
    }

    private static string? Name(DownloadTask task) =>
        Path.GetFileName(task.State.FilePath) ?? task.State.Request.FileName ?? task.State.Request.Url.Host;

    public static void Open(string path)
    {
        // UseShellExecute opens the file with its associated program; any failure is shown to the
        // user and not thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Modal.Error(null, Tr.T("No se pudo abrir el archivo"), ex.Message); }
    }

    public static void ShowInFolder(string path)
    {
        // Si el archivo existe, se selecciona; si no, se abre la carpeta donde se dejó.
        if (File.Exists(path))
        {
            // The path is quoted so explorer accepts paths that contain commas or spaces.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
            return;
        }
        var dir = Path.GetDirectoryName(path);
        if (dir is not null && Directory.Exists(dir)) System.Diagnostics.Process.Start("explorer.exe", $"\"{dir}\"");
    }
}
