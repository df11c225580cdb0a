/*
 * Routes DllImport lookups in this assembly to the bundled Clarabel and SCS libraries beside the
 * assembly file. The resolver maps each shipped library name to its platform file name and loads
 * it through LoadOnce, which remembers any failure so later calls fail the same way without
 * retrying.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>
/// Resolves the bundled native solver libraries from the assembly's own directory instead of leaving the
/// search to the OS loader, so a stale copy or an unrelated install elsewhere cannot be picked up. Library
/// names this assembly does not ship are left to the default lookup.
///
/// A shipped library missing from the package fails every solver call at first entry rather than merely
/// failing to find its symbols later.
/// </summary>
internal static class NativeLibraries
{
    /// <summary>name -> message for every library whose load has failed, so each is attempted once.</summary>
    private static readonly Dictionary<string, string> LoadFailures = new();

    /// <summary>
    /// Runs when the module loads, before any P/Invoke in this assembly can resolve.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => NativeLibrary.SetDllImportResolver(typeof(NativeLibraries).Assembly,
        (name, asm, _) =>
        {
            // The OS filename for a library, or null when the declaration is not one we ship.
            static string? CanonicalName(string name) => name switch
            {
                "clarabel_c" => OperatingSystem.IsWindows() ? "clarabel_c.dll"
                    : OperatingSystem.IsMacOS() ? "libclarabel_c.dylib" : "libclarabel_c.so",
                "scs" => OperatingSystem.IsWindows() ? "scs.dll"
                    : OperatingSystem.IsMacOS() ? "libscs.dylib" : "libscs.so",
                _ => null,
            };
            // Returning zero hands names not in the table back to the runtime's default search.
            if (CanonicalName(name) is not { } fileName) return IntPtr.Zero;
            // If the assembly's directory cannot be determined, the path is resolved relative to
            // the current working directory.
            return LoadOnce(Path.Combine(Path.GetDirectoryName(asm.Location) ?? ".", fileName), fileName);
        });

    /// <summary>
    /// Loads once per process. A failed load is remembered and reported again on every later call
    /// instead of being retried.
    /// </summary>
    private static IntPtr LoadOnce(string path, string fileName)
    {
        // The lock also serializes loads, so two threads cannot race on the same first attempt.
        lock (LoadFailures)
        {
            // Failures are keyed by file name, so every later request for that library reuses the
            // first message.
            if (LoadFailures.TryGetValue(fileName, out string? reason))
                // DllNotFoundException, not FileNotFoundException: the former is what the runtime
                // itself reports for a missing library.
                throw new DllNotFoundException(reason);
            // Success is not cached here; the runtime keeps the resolved handle itself.
            try { return NativeLibrary.Load(path); }
            catch (Exception e) when (e is DllNotFoundException or BadImageFormatException)
            {
                // Only missing or wrong-format libraries are remembered; any other exception
                // propagates and the load is tried again next time.
                LoadFailures[fileName] = e.Message;
                throw new DllNotFoundException(e.Message, e);
            }
        }
    }
}
