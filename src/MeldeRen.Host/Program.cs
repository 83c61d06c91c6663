using MeldeRen.Core.Integration;
using MeldeRen.Core.Ipc;

// MeldeRen.Host.exe: puente entre el navegador (Native Messaging) y MeldeRen.
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Contains("--register"))
        {
            // Takes just the single value after the first "--extra-id"; empty when absent.
            var extras = args.SkipWhile(a => a != "--extra-id").Skip(1).Take(1);
            NativeHostRegistration.Register(Environment.ProcessPath!, extras);
            Console.WriteLine("Registrado com.zalnenix.dm -> " + Environment.ProcessPath);
            return 0;
        }
        if (args.Contains("--unregister"))
        {
            NativeHostRegistration.Unregister();
            using var run = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue("MeldeRen", false);
            Console.WriteLine("Registro eliminado.");
            return 0;
        }

        var stdin = Console.OpenStandardInput();
        var stdout = Console.OpenStandardOutput();

        while (true)
        {
            string? json;
            try { json = await NativeMessaging.ReadAsync(stdin); }
            catch (IOException) { return 1; }
            catch (InvalidDataException) { return 1; }
            if (json is null) return 0; // el navegador cerró el puerto

            IpcMessage reply;
            try
            {
                var msg = IpcMessage.FromJson(json)
                          ?? throw new InvalidDataException("Mensaje vacío.");
                reply = await Relay.SendAsync(msg);
            }
            catch (Exception ex)
            {
                // Bad or failed messages still get a failure reply and the loop goes on; only read
                // errors end the host.
                reply = IpcMessage.Failure(ex.Message);
            }

            await NativeMessaging.WriteAsync(stdout, reply.ToJson());
        }
    }
}

// Reenvía al proceso abierto; si no está, lo arranca y reintenta. Así MeldeRen
// no tiene que ejecutarse nada más iniciar Windows.
internal static class Relay
{
    private static bool _launched;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private const int AsfwAny = -1;

    public static async Task<IpcMessage> SendAsync(IpcMessage msg)
    {
        // ASFW_ANY (-1) lets any process take the foreground, so the app can bring its window to
        // the front when it handles this message.
        AllowSetForegroundWindow(AsfwAny);
        try
        {
            return await PipeClient.SendAsync(PipeNames.Default, msg, TimeSpan.FromMilliseconds(400));
        }
        // Lectura de consulta (settings): si MeldeRen no está, el host responde con
        // un error y no lo despierta; así Chrome (que suele hacer
        // estas lecturas en arranque) no acaba abriendo la app sola.
        catch (TimeoutException) when (!_launched && msg.Type is "ping" or "browserJobs"
            or "browserData" or "settings" or "setSettings")
        {
            return IpcMessage.Failure("MeldeRen no está abierto.");
        }
        catch (TimeoutException) when (!_launched)
        {
            LaunchApp();
            // Set only after a successful start, so a missing exe is tried again on the next
            // message. Once set, pipe timeouts are no longer caught here and reach Main as a
            // failure reply.
            _launched = true;
            // The longer wait gives the newly started app time to open its pipe.
            return await PipeClient.SendAsync(
                PipeNames.Default, msg, TimeSpan.FromSeconds(20));
        }
    }

    private static void LaunchApp()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "MeldeRen.exe");
        if (!File.Exists(exe))
            throw new FileNotFoundException("No se encontró MeldeRen.exe junto al host.", exe);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--tray")
        {
            UseShellExecute = true,
            WorkingDirectory = AppContext.BaseDirectory,
        });
    }
}
