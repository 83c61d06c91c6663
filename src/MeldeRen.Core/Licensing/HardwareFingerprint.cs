using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeldeRen.Core.Licensing;

/// <summary>
/// Huella del hardware de esta máquina, con la que se aparea una licencia para que
/// no se copie. Windows-only: WMI y el registro.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HardwareFingerprint
{
    /// <summary>
    /// Prefijo del código de máquina. No confundir con el EnvelopeMagic "MDLIC1" de las
    /// licencias.
    /// </summary>
    private const string CodePrefix = "MDID1-";
    /// <summary>
    /// Cached for the life of the process; hardware changes are only seen after a restart. Not
    /// locked, so two threads may both compute it, with the same result.
    /// </summary>
    private static string[]? _cached;

    /// <summary>
    /// Huella como <c>tag:SHA256(valor)</c>, SHA-256 hex. No se guardan los valores crudos,
    /// sólo su hash etiquetado por fuente. Se calcula una vez y se guarda.
    /// </summary>
    public static string[] Compute()
    {
        // The same array instance is handed to every caller, so a caller that changes it changes
        // it for all.
        if (_cached is not null) return _cached;

        // Red/MAC queda fuera: cambia con cada adaptador virtual y daría falsos
        // "cambio de hardware".
        var raw = new List<string>();
        // The order here is the order of the code sent to the buyer; matching itself ignores
        // order.
        AddIfPresent(raw, "bb", Wmi("Win32_BaseBoard", "SerialNumber"));
        AddIfPresent(raw, "cpu", Wmi("Win32_Processor", "ProcessorId"));
        AddIfPresent(raw, "mg", MachineGuid());
        AddIfPresent(raw, "bios", Wmi("Win32_BIOS", "SerialNumber"));
        AddIfPresent(raw, "uuid", Wmi("Win32_ComputerSystemProduct", "UUID"));
        // May be empty if no source answers; Matches then never finds any match for a bound
        // licence.
        return _cached = [.. raw];
    }

    /// <summary>
    /// Coincide la máquina actual si al menos <paramref name="minMatch"/> componentes del
    /// <paramref name="bound"/> aparecen en <paramref name="current"/> (por defecto, la huella
    /// de esta máquina). El mínimo nunca pasa del número de componentes apareados ni baja de 1.
    /// Sin huella apareada se permite.
    /// </summary>
    public static bool Matches(string[] bound, int minMatch, string[]? current = null)
    {
        // An unbound licence, null or empty, is accepted on any machine.
        if (bound is null || bound.Length == 0) return true;
        // Case is ignored because hex hashes may arrive in lower case in a pasted or issued
        // binding.
        var cur = new HashSet<string>(current ?? Compute(), StringComparer.OrdinalIgnoreCase);
        int hits = 0, n = bound.Length;
        for (int i = 0; i < n; i++) if (cur.Contains(bound[i])) hits++;
        // Example: 5 bound components and minMatch 2 needs 2 hits; minMatch 9 with 3 components
        // needs 3; minMatch 0 still needs 1.
        int need = Math.Max(1, Math.Min(minMatch, n));
        return hits >= need;
    }

    /// <summary>
    /// Código de máquina que el comprador envía (base64url, prefijo "MDID1-"). Lleva el
    /// nombre del equipo además de la huella.
    /// </summary>
    public static string MachineCode()
    {
        // Serialized with default JSON options, so property names stay "Pc" and "Hw".
        var json = JsonSerializer.Serialize(new MachineInfo
        {
            Pc = Environment.MachineName,
            Hw = Compute(),
        });
        // base64url without padding, so the code can be pasted in mail or URLs without "+", "/" or
        // "=".
        return CodePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
                                     .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Lo que lleva codificado un código de máquina.</summary>
    public sealed class MachineInfo
    {
        /// <summary>
        /// The machine name is only informative; it is not used by Matches.
        /// </summary>
        public string? Pc { get; set; }
        public string[] Hw { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Lee un código de máquina. El código pegado puede llegar partido en varias líneas o con
    /// espacios: se quitan antes de decodificar. null si no es válido o no lleva huella.
    /// </summary>
    public static MachineInfo? ParseMachineCode(string code)
    {
        // Quita TODO whitespace, no solo los extremos: la línea entrecortada es la común.
        code = new string(code.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The prefix check runs after removing whitespace, so "MDID1- abc" still parses.
        if (!code.StartsWith(CodePrefix, StringComparison.Ordinal)) return null;
        // Reverses the base64url mapping from MachineCode before standard decoding.
        var b64 = code[CodePrefix.Length..].Replace('-', '+').Replace('_', '/');
        // Restores the "=" padding: a length of 10 gets 2, a length that is a multiple of 4 gets
        // none.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        try
        {
            // JSON "null" deserializes to null, which the pattern below then rejects.
            var info = JsonSerializer.Deserialize<MachineInfo>(Convert.FromBase64String(b64));
            // Un código sin huella no sirve para aparear.
            return info is { Hw.Length: > 0 } ? info : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    /// <summary>Ignora vacíos y los placeholders que el firmware deja cuando no hay valor.</summary>
    private static void AddIfPresent(List<string> list, string tag, string? raw)
    {
        // Trimmed before hashing, so surrounding spaces in firmware values do not change the hash.
        var v = raw?.Trim();
        if (string.IsNullOrEmpty(v)) return;
        // Placeholders are compared in lower case, so "To Be Filled By O.E.M." is caught too.
        switch (v.ToLowerInvariant())
        {
            case "none" or "n/a" or "default string" or "to be filled by o.e.m."
              or "not specified" or "not available" or "system serial number"
              or "0" or "00000000" or "................":
                return;
        }
        // UUID de relleno: todo ceros, todo F, o el valor por defecto conocido.
        if (tag == "uuid")
        {
            // A UUID made only of "F" or only of "0" with dashes counts as empty, as does the
            // listed fixed value.
            if (v.Trim('-', 'F', 'f').Length == 0
                || v.Trim('-', '0').Length == 0
                || v.Equals("03000200-0400-0500-0006-000700080009", StringComparison.OrdinalIgnoreCase))
                return;
        }
        // Etiquetado por fuente ("bb:", "cpu:", …) antes de hashear: valores iguales de
        // fuentes distintas no se confunden.
        list.Add($"{tag}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(v)))}");
    }

    /// <summary>
    /// Valor de una clase WMI de Win32_*. Si falla, null sin excepción
    /// (WMI caído, sin permisos…).
    /// </summary>
    private static string? Wmi(string className, string property)
    {
        // Only the listed WMI errors are swallowed; any other exception reaches the caller of
        // Compute.
        try
        {
            // className and property are fixed strings in this class, never user input.
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT {property} FROM {className}");
            // Only the first non-blank value is taken; on machines with several boards or CPUs the
            // rest are ignored.
            foreach (System.Management.ManagementBaseObject mo in searcher.Get())
                using (mo)
                {
                    // Non-string properties come back as null and are treated as absent.
                    var v = mo[property] as string;
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                     or System.Runtime.InteropServices.COMException
                                     or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// MachineGuid de HKLM\SOFTWARE\Microsoft\Cryptography (vista de 64 bits). Si falla: null.
    /// </summary>
    private static string? MachineGuid()
    {
        // Any other exception type is not caught and will escape.
        try
        {
            // The 64-bit view is forced so a 32-bit process reads the same MachineGuid instead of
            // a redirected key.
            using var view = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or UnauthorizedAccessException
                                     or System.IO.IOException) { return null; }
    }
}
