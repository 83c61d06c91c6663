using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using MeldeRen.App.Dialogs;
using MeldeRen.App.Services;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Ipc;
using MeldeRen.Core.Licensing;
using MeldeRen.Core.Media;
using MeldeRen.Core.Queue;
using MeldeRen.Core.Storage;
using MeldeRen.Core.Integration;
using static MeldeRen.Core.Localization.Tr;

namespace MeldeRen.App;

public partial class App : Application
{
    /// <summary>
    /// Versión que muestra la app. Sale del ensamblado.
    /// </summary>
    public static string Version { get; } =
        typeof(App).Assembly.GetName().Version!.ToString(3);

    public AppSettings Settings { get; private set; } = new();
    public LicenseResult License { get; private set; } = new(LicenseStatus.Free, null, "");
    public DownloadManager Downloads { get; private set; } = null!;
    public DownloadFlow Flow { get; private set; } = null!;
    public QueueManager Queues { get; private set; } = null!;
    public UpdateService Updates { get; private set; } = null!;
    public TaskLog Log { get; } = new();

    /// <summary>Hay licencia Pro activa: desbloquea los límites de Free.</summary>
    public bool IsPro => License.IsPro;

    /// <summary>Cambió la configuración: la ventana principal se repinta.</summary>
    public event Action? SettingsChanged;

    private Mutex? _instanceMutex;
    private bool _ownsMutex;
    private PipeServer? _pipe;
    private TrayIcon? _tray;
    private Timer? _queueTimer;
    private Timer? _toolsTimer;
    private Timer? _memoryTimer;

    /// <summary>La app se está cerrando.</summary>
    public bool IsExiting { get; private set; }

    public static new App Current => (App)Application.Current;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CatchUnexpectedErrors();

        // The mutex name includes the user name, so each Windows user gets their own instance. The
        // initial-owner request only counts when _ownsMutex comes back true, and OnExit releases
        // it only in that case.
        _instanceMutex = new Mutex(true, "MeldeRen-" + Environment.UserName + "-instance",
            out _ownsMutex);

        if (!_ownsMutex)
        {
            // MeldeRen ya está abierto: se lo mostramos y esta instancia termina.
            AllowSetForegroundWindow(-1);
            try
            {
                await PipeClient.SendAsync(PipeNames.Default,
                    new IpcMessage { Type = "show" }, TimeSpan.FromSeconds(3));
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                // La otra instancia no respondió: no hacemos nada más.
            }
            // This is the second instance. It exits here before Settings, Downloads or the pipe
            // exist, so OnExit runs its null-conditional disposals with nothing to clean up.
            Shutdown();
            return;
        }

        EnsureBrowserIntegration();
        Settings = AppSettings.Load(AppSettings.DefaultPath);
        Localizer.Start(Settings.Language);

        // Los términos los acepta el instalador (AcceptedTerms).
        if (Math.Max(Settings.AcceptedTermsVersion, TermsAcceptedInInstaller()) < TermsWindow.Version)
        {
            // La ventana se muestra antes de la principal: aplicamos el tema antes.
            ThemeManager.Apply(Settings);
            if (!TermsWindow.Ask())
            {
                Shutdown();
                return;
            }
            Settings = Settings with { AcceptedTermsVersion = TermsWindow.Version };
            Settings.Save(AppSettings.DefaultPath);
        }
        License = LicenseVerifier.Verify(LicenseStore.Load());

        // OpenStore may set _storeWasDamaged. The toast for that is shown later, once MainWindow
        // exists.
        var store = OpenStore();
        Downloads = new DownloadManager(store, new HttpDownloadClient(), new DownloadOptions
        {
            MaxConnections = Edition.Connections(Settings.MaxConnections, IsPro)
        });
        if (store.UnreadableRows > 0)
        {
            FileLog.Error($"{store.UnreadableRows} descargas del historial están dañadas y no se cargaron.");
        }
        // Old history is purged before the queues and interrupted tasks are built, so expired rows
        // never get enqueued again.
        await Downloads.PurgeHistoryAsync(Settings.HistoryDays);
        YtDlp.DeleteLeftoverCookies();
        ForgetOldYtDlpCount();
        Queues = new QueueManager(Downloads, store, null);
        Log.Attach(Downloads);
        // ApplySettings uses Downloads and Queues, so it has to run after both are created. It
        // also raises SettingsChanged before the main window is subscribed.
        ApplySettings();

        Flow = new DownloadFlow(this);
        Updates = new UpdateService(this);
        // Engine events can fire on worker threads. Flow and the toasts touch the UI, so every
        // handler marshals through the Dispatcher.
        Downloads.TaskStatusChanged += t => Dispatcher.InvokeAsync(() => Flow.OnStatusChanged(t));
        Queues.QueueFinished += q => Dispatcher.InvokeAsync(() => Flow.OnQueueFinished(q));
        Queues.QuotaChanged += reached => Dispatcher.InvokeAsync(() => Notify(
            reached ? ToastKind.Warning : ToastKind.Success,
            reached ? T("Se alcanzó el límite de descarga") : T("Hay margen de nuevo"),
            reached ? T("Las descargas se pausaron y siguen solas cuando el período deje margen.")
                    : T("Las descargas siguen.")));
        // This runs on a thread-pool timer, not on the UI thread. Queues.Tick must not touch WPF
        // objects directly. The first tick comes after 5 s, then every 10 s.
        _queueTimer = new Timer(_ => Queues.Tick(),
            null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
        Queues.StartOnLaunch();

        if (Settings.ResumeInterrupted)
        {
            // Interrupted tasks are re-enqueued only when the user opted in. Otherwise they stay
            // in the list as they are.
            foreach (var task in Downloads.Interrupted)
            {
                Downloads.Enqueue(task);
            }
        }
        FileLog.Prune(Settings.LogDays);
        FileLog.Info($"MeldeRen {Version} iniciado ({(IsPro ? "Pro" : "Free")}).");

        // The pipe starts after Flow and Settings are ready, because HandleMessageAsync uses both.
        // It also starts before MainWindow exists, so "show" relies on the null check in
        // ShowMainWindow.
        _pipe = new PipeServer(PipeNames.Default, HandleMessageAsync);
        _pipe.Start();

        MainWindow = new MainWindow();
        _tray = new TrayIcon(this);
        // With --tray the window is created but stays hidden, so tray actions and "show" can
        // display it later.
        if (!e.Args.Contains("--tray"))
        {
            MainWindow.Show();
        }
        if (e.Args.Contains("--activity"))
        {
            // Doble clic en el ícono de la bandeja.
            ActivityWindow.Toggle();
        }
        // Solo para comprobar el aspecto de los avisos: `--demo-toasts`.
        if (e.Args.Contains("--demo-toasts"))
        {
            Notify(ToastKind.Success, T("Descarga completada"), "Ubuntu 24.04 LTS.iso",
                T("2,1 GB · Completada en 1 min 24 s"));
            Notify(ToastKind.Warning, T("No se encontraron enlaces"),
                T("El portapapeles no contiene direcciones http o https."));
            Notify(ToastKind.Capture, T("Captura desde navegador activada"),
                T("Ahora se detectarán enlaces de descarga automáticamente."));
            Notify(ToastKind.Info, T("Ya tenés la última versión"),
                T("Estás usando {0} ({1}).", IsPro ? "MeldeRen Pro" : "MeldeRen", Version));
        }
        TellFreeAboutSchedules();
        if (_storeWasDamaged)
        {
            Notify(ToastKind.Warning, T("La lista de descargas estaba dañada"),
                T("Se guardó una copia aparte y se empezó una lista nueva. Los archivos ya descargados no se tocaron."));
        }
        Updates.Start();

        // Las herramientas (yt-dlp) se actualizan solas: a los 2 minutos y
        // después cada 6 horas.
        _toolsTimer = new Timer(_ => Dispatcher.InvokeAsync(() => ToolService.AutoUpdateAsync(this)),
            null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(6));

        // Cada minuto se devuelve al sistema la memoria que la app ya no usa.
        _memoryTimer = new Timer(_ => TrimMemory(),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Los horarios y lo que hace la PC al terminar son de Pro: avisamos una
    /// vez a quien ya los usaba sin licencia.
    /// </summary>
    private void TellFreeAboutSchedules()
    {
        // The notice is shown at most once. The flag is saved quietly, so a failed write means it
        // may appear again on the next launch.
        if (IsPro || Settings.ProSchedulesNoticeShown)
        {
            return;
        }
        // The main queue's schedule is ignored here. Any queue with a WhenFinished action still
        // counts, even the main one.
        bool hadOne = Queues.Queues.Any(q => (!q.IsMain
            && (q.Schedule.StartEnabled || q.Schedule.StopEnabled)) || q.WhenFinished != QueueFinishAction.None);
        if (!hadOne)
        {
            return;
        }

        Notify(ToastKind.Info, T("Las colas programadas ahora son de MeldeRen Pro"),
            T("Tus colas siguen ahí y las podés iniciar a mano. Los horarios y lo que hace la PC al terminar necesitan una licencia Pro."));
        SaveSettingsQuietly(Settings with { ProSchedulesNoticeShown = true });
    }

    /// <summary>
    /// Toda excepción sin atrapar se registra. En el hilo de la UI se avisa y
    /// la app sigue; si todavía no terminó de arrancar, se cierra.
    /// </summary>
    private void CatchUnexpectedErrors()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the dispatcher loop alive. Without it, one UI
            // error would end every running download.
            args.Handled = true;  // MeldeRen sigue: las otras descargas no se tocan.
            FileLog.Error($"Error inesperado: {args.Exception}");
            // Startup is treated as finished once both Flow and MainWindow are set. An error
            // earlier in OnStartup falls into the shutdown branch below.
            bool appRunning = Flow != null && MainWindow != null;
            try
            {
                Modal.Error(appRunning ? MainWindow : null,
                    appRunning ? T("Algo salió mal") : T("MeldeRen no pudo abrirse"),
                    appRunning
                        ? T("MeldeRen sigue funcionando. Si vuelve a pasar, mandá el registro al soporte (Centro de control › Avanzado).")
                        : T("Mandá el registro al soporte: está en la carpeta logs de MeldeRen, dentro de AppData."),
                    args.Exception.Message);
            }
            catch (Exception)
            {
                // El propio aviso falló: se sigue sin él.
            }
            if (!appRunning)
            {
                // Exit code 1 marks a failed start.
                Shutdown(1);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            FileLog.Error($"Error en segundo plano: {args.Exception}");
            // Marking the exception observed stops a faulted fire-and-forget task from being
            // escalated by the runtime.
            args.SetObserved();
        };
        // This handler can only log. The process still terminates after it runs.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            FileLog.Error($"Error fatal: {args.ExceptionObject}");
    }

    /// <summary>
    /// Con el modo de poca memoria, recolecta la basura y le pide a Windows que
    /// recupere las páginas que la aplicación ya no usa.
    /// </summary>
    private void TrimMemory()
    {
        // Mientras se descarga no se toca.
        if (!Settings.LowMemory || Downloads.Tasks.Any(t => t.IsRunning))
        {
            return;
        }
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        // Waiting for finalizers lets objects they release be freed before the working set is
        // trimmed.
        GC.WaitForPendingFinalizers();
        using var process = Process.GetCurrentProcess();
        // Trimming only moves pages out of the working set. They come back on the next access, so
        // the memory is not freed for good.
        EmptyWorkingSet(process.Handle);
    }
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(IntPtr process);

    /// <summary>
    /// Borra la cuenta de usos de yt-dlp que guardaban versiones anteriores.
    /// </summary>
    private static void ForgetOldYtDlpCount()
    {
        const string Key = @"Software\ZalnenixTech\MeldeRen";
        try
        {
            using var app = Registry.CurrentUser.OpenSubKey(Key, writable: true);
            // A missing key or value is not an error, so this becomes a no-op once the value is
            // gone.
            app?.DeleteValue("YtDlpUsage", throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Se intenta de nuevo en el próximo arranque.
        }
    }

    private static void EnsureBrowserIntegration()
    {
        try
        {
            // El registro del host de mensajería se asegura cada vez que la
            // app arranca, sin depender de que se abra el navegador.
            string hostPath = Path.Combine(AppContext.BaseDirectory, "MeldeRen.Host.exe");
            // Registration only happens when the host executable sits next to the app and isn't
            // already registered with this path. That makes repeated launches cheap.
            if (File.Exists(hostPath) && !NativeHostRegistration.IsRegistered(hostPath))
            {
                NativeHostRegistration.Register(hostPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            FileLog.Error("No se pudo registrar MeldeRen en los navegadores: " + ex.Message);
        }
    }

    private SqliteDownloadStore OpenStore()
    {
        string path = SqliteDownloadStore.DefaultPath;
        try
        {
            var store = new SqliteDownloadStore(path);
            // LoadAll runs here so that corruption surfaces inside this try. A lazy first read
            // later would throw outside the recovery path.
            store.LoadAll();  // Valida que se puede abrir (corrupción, etc.).
            return store;
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode is 11 or 26)
        {
            // Base corrupta (11) o archivo que no es una base (26): no se
            // sobreescribe; se aparta y se empieza de cero.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The WAL and shared-memory files move with the main file under the same stamp. If
            // they were left behind, the new database could pick up the damaged journal.
            foreach (string suffix in new[] { "", "-wal", "-shm" })
            {
                try
                {
                    if (File.Exists(path + suffix))
                    {
                        // For example, "downloads.db-wal" becomes
                        // "downloads.db.damaged-20250101-120000-wal".
                        File.Move(path + suffix, path + ".damaged-" + stamp + suffix);
                    }
                }
                catch (Exception moveEx) when (moveEx is IOException or UnauthorizedAccessException)
                {
                    // El archivo sigue abierto o sin permiso: se prueba igual.
                }
            }
            FileLog.Error("La lista de descargas estaba dañada (" + ex.Message + "): se guardó aparte y se empezó una nueva.");
            _storeWasDamaged = true;
            // If a move failed above, this reopens the same damaged file and the exception can
            // reach the caller.
            return new SqliteDownloadStore(path);
        }
    }

    /// <summary>Guarda la configuración y la aplica en caliente.</summary>
    public void UpdateSettings(AppSettings settings)
    {
        Settings = settings;
        try
        {
            // Settings is assigned before saving, so a failed write still leaves the new values in
            // memory until the app closes.
            settings.Save(AppSettings.DefaultPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No se pudo escribir el archivo (sin espacio, sin permiso, unidad
            // de red caída): se avisa y los cambios valen hasta cerrar, en vez
            // de tragarse el error y perder los cambios sin que nadie lo note.
            FileLog.Error("No se pudo guardar la configuración: " + ex.Message);
            Notify(ToastKind.Warning, T("No se pudo guardar la configuración"),
                T("Los cambios se aplican, pero podrían perderse al cerrar MeldeRen."), ex.Message);
        }

        ApplySettings();
    }

    /// <summary>
    /// Versión de los términos que aceptó el instalador (0 si no hay ninguna).
    /// </summary>
    private static int TermsAcceptedInInstaller()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\ZalnenixTech\MeldeRen");
        // Only a DWORD value matches the int pattern. A string value or a missing key reads as 0.
        return key?.GetValue("AcceptedTerms") is int v ? v : 0;
    }

    public void SaveSettingsQuietly(AppSettings settings)
    {
        // Guarda sin aplicar la configuración ni avisar a la ventana.
        Settings = settings;
        try
        {
            settings.Save(AppSettings.DefaultPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin aviso: se vuelve a guardar en el próximo cambio.
        }
    }

    private void ApplySettings()
    {
        Downloads.Options = Downloads.Options with
        {
            MaxConnections = Edition.Connections(Settings.MaxConnections, IsPro),
            StallTimeout = TimeSpan.FromSeconds(Math.Clamp(Settings.StallTimeoutSeconds, 5, 600)),
            MaxRetriesPerSegment = Math.Clamp(Settings.ConnectionRetries, 0, 50),
            SkipExisting = Settings.SkipExisting,
            PreferHttps = Settings.PreferHttps,
            LowMemory = Settings.LowMemory
        };
        Downloads.Client.Configure(new NetworkSettings
        {
            Tls12OrLater = Settings.Tls12OrLater,
            ProxyMode = Settings.ProxyMode,
            ProxyHost = Settings.ProxyHost,
            ProxyPort = Settings.ProxyPort,
            WindowsHttp = Settings.WindowsHttp
        });
        // "Usar FFmpeg" (avanzado): se desconecta sin borrar la herramienta.
        Ffmpeg.Override = Settings.UseFfmpeg ? null : "none";
        FileLog.Level = Settings.LogLevel;
        Downloads.MaxActive = Edition.Simultaneous(Settings.MaxSimultaneous, IsPro);
        Downloads.Bridge.Enabled = IsPro;
        // Free caps queues at 2 active downloads. For Pro the cap is 0, which stands for no cap.
        Queues.MaxActiveCap = IsPro ? 0 : 2;
        Queues.SchedulesEnabled = IsPro;
        // This has a floor of 1 s, so a stored 0 or a negative value can't produce a tight retry
        // loop.
        Queues.RetryDelay = TimeSpan.FromSeconds(Math.Max(1, Settings.RetryDelaySeconds));

        Downloads.GlobalLimiter.BytesPerSecond = Settings.SpeedLimitEnabled
            ? Settings.SpeedLimitKBps * 1024L : 0;
        // The quota is applied only for Pro, so a Free user who had quotas saved from Pro loses
        // them until the licence returns.
        Queues.Quota = new DownloadQuota(Settings.QuotaEnabled && IsPro,
            Settings.QuotaMegabytes, Settings.QuotaHours);

        WindowsStartup.Apply(Settings.StartWithWindows);
        ThemeManager.Apply(Settings);
        // This runs last so listeners see the fully applied state.
        SettingsChanged?.Invoke();
    }

    private bool _storeWasDamaged;
    private bool _restart;

    /// <summary>Responde a los mensajes del navegador; lo que toca la UI va al Dispatcher.</summary>
    private Task<IpcMessage> HandleMessageAsync(IpcMessage msg, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(msg.Browser))
        {
            // Se anota el navegador que escribe, en el hilo de la UI.
            string browser = msg.Browser;
            // This is fire-and-forget. The reply doesn't wait for the UI thread, and SeenBrowser
            // copies the name so the lambda doesn't hold the message.
            _ = Dispatcher.InvokeAsync(() => SeenBrowser(browser));
        }
        switch (msg.Type)
        {
            case "settings":
                // La extensión de navegador consulta al arrancar si la captura está
                // apagada desde MeldeRen y actualiza su propia copia.
                return Task.FromResult(new IpcMessage
                {
                    Type = "result", Ok = true, Version = Version,
                    Capture = CaptureSync.From(Settings)
                });
            // Without a Capture payload, this case falls through to the unknown-type reply.
            case "setSettings" when msg.Capture is { } capture:
                // Cambio hecho desde la extensión: se aplica y se guarda.
                _ = Dispatcher.InvokeAsync(() => UpdateSettings(CaptureSync.Apply(Settings, capture)));
                return Task.FromResult(IpcMessage.Success());
            case "ping":
                return Task.FromResult(new IpcMessage { Type = "pong", Ok = true, Version = Version });

            case "show":
                _ = Dispatcher.InvokeAsync(ShowMainWindow);
                return Task.FromResult(IpcMessage.Success());

            case "download":
                // Only captured downloads are refused when capture is off. Downloads the user
                // started explicitly still go through.
                if (msg.Captured == true && !Settings.CaptureEnabled)
                {
                    // La captura está apagada en MeldeRen.
                    return Task.FromResult(IpcMessage.Failure("capture-off"));
                }
                var request = msg.ToRequest(Settings.DownloadFolder);
                // El cuadro de diálogo y el arranque de la cola son trabajo de UI.
                _ = Dispatcher.InvokeAsync(() => Flow.Add(request, null, msg.Size));
                return Task.FromResult(IpcMessage.Success());

            case "downloadMany":
                // A missing Items list is treated as empty, so Flow.AddMany receives an empty
                // list.
                var requests = (msg.Items ?? new List<IpcMessage>())
                    .Select(i => i.ToRequest(Settings.DownloadFolder)).ToList();
                _ = Dispatcher.InvokeAsync(() => Flow.AddMany(requests, null));
                return Task.FromResult(IpcMessage.Success());

            case "browserJobs":
                // Las partes que el navegador baja por cuenta de Pro.
                return Task.FromResult(new IpcMessage
                {
                    Type = "result", Ok = true,
                    Jobs = Downloads.Bridge.TakeJobs(6).ToList()
                });

            // A request without a JobId falls through to the unknown-type reply.
            case "browserData" when msg.JobId is not null:
                bool delivered = msg.Data is not null
                    ? Downloads.Bridge.Complete(msg.JobId, Convert.FromBase64String(msg.Data))
                    : Downloads.Bridge.Fail(msg.JobId, msg.Error ?? T("El navegador no pudo descargar la parte."));
                return Task.FromResult(new IpcMessage { Type = "result", Ok = delivered });
        }
        return Task.FromResult(IpcMessage.Failure(T("Tipo de mensaje desconocido: {0}", msg.Type)));
    }

    private void SeenBrowser(string browser)
    {
        browser = browser.ToLowerInvariant();
        // Only these four browser names are recorded. Anything else is ignored so the saved list
        // can't grow with arbitrary values.
        if ((browser is not ("chrome" or "edge" or "brave" or "firefox"))
            || Settings.SeenBrowsers.Contains(browser))
        {
            return;
        }
        SaveSettingsQuietly(Settings with
        {
            SeenBrowsers = Settings.SeenBrowsers.Append(browser).ToList()
        });
    }

    /// <summary>Vuelve a leer la licencia (la ventana de licencia toca el archivo).</summary>
    public void ReloadLicense()
    {
        // ApplySettings runs after the licence changes because every Pro-dependent limit is
        // recomputed there.
        License = LicenseVerifier.Verify(LicenseStore.Load());
        ApplySettings();
    }

    /// <summary>
    /// Aviso único para todo lo que solo hace Pro: ofrece abrir la licencia.
    /// Solo hay una forma de decirlo (y una de traducirlo).
    /// </summary>
    public bool OfferPro(Window? owner, string feature) =>
        OfferPro(owner, T("{0} es una función de MeldeRen Pro", feature),
            T("¿Abrir la ventana de licencia para activarlo?"));

    /// <summary>El mismo aviso, con el texto que vaya al caso (varias funciones).</summary>
    public bool OfferPro(Window? owner, string title, string message)
    {
        if (Modal.Confirm(owner, title, message, T("Ver licencia"), false, ModalKind.Info))
        {
            LicenseWindow.Open(owner);
        }
        // This returns the licence state after the window closes, so a caller can go ahead if the
        // user activated Pro.
        return IsPro;
    }

    public void Notify(ToastKind kind, string title, string? body = null, string? detail = null, Action? onClick = null)
    {
        // Los avisos son globales: se ven estés donde estés.
        Toasts.Show(kind, title, body, detail, onClick);
    }

    public void ShowMainWindow()
    {
        if (MainWindow is null)
        {
            return;
        }
        MainWindow.Show();
        Foreground.Bring(MainWindow);
    }

    public void Restart()
    {
        // The flag is set before Quit because OnExit checks it to launch the new process.
        _restart = true;
        Quit();
    }

    public void Quit()
    {
        IsExiting = true;
        Shutdown();
    }

    public void RequestQuit(Window? owner = null)
    {
        if (Settings.ConfirmExit)
        {
            // Se cuenta por el estado "Descargando" del motor, no por la cola de
            // Activas: una tarea detenida a mano también se pausa al cerrar la
            // app y seguiría en el contador al volver a abrirla, mostrando
            // "hay descargas en curso" cuando no hay ninguna.
            int running = Downloads.Tasks.Count(t => t.IsRunning);
            string detail = running > 0
                ? T("Hay {0} descargas en curso: se pausan y siguen la próxima vez que abras MeldeRen.", running)
                : T("MeldeRen se cerrará por completo y dejará de capturar descargas del navegador.");
            if (!Modal.Confirm(owner, T("¿Salir de MeldeRen?"), detail, T("Salir"), false, ModalKind.Warning))
            {
                return;
            }
        }
        Quit();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        (MainWindow as MainWindow)?.SavePlacement();
        // The timers are disposed first so no tick runs against Downloads after it is disposed.
        _queueTimer?.Dispose();
        _toolsTimer?.Dispose();
        _memoryTimer?.Dispose();
        _tray?.Dispose();
        Downloads?.Dispose();
        if (_pipe is not null)
        {
            try
            {
                // El canal se cierra en un hilo del pool, con un tope de 3 segundos.
                _ = Task.Run(() => _pipe.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(3));
            }
            catch (AggregateException)
            {
                // Si el canal no cierra bien, no importa: se sigue cerrando.
            }
        }
        FileLog.Info("MeldeRen cerrado.");
        // Only the owner releases the mutex. ReleaseMutex from a non-owner throws.
        if (_ownsMutex) _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();

        if (_restart)
        {
            // The new process starts after the mutex is released, so it can become the single
            // instance.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        }

        base.OnExit(e);
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
