/*
 * Loads the bundled libusb native library for this assembly's DllImport calls by searching the
 * app's base directory and any host-provided native search directories for platform-specific file
 * names. The static constructor registers the resolver once, and EnsureInitialized exists to
 * trigger it, which has to happen before the first libusb P/Invoke.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace NetOcd.Transport;

internal static class LibUsbNativeResolver
{
    private const string LogicalName = "libusb-1.0";

    static LibUsbNativeResolver()
    {
        NativeLibrary.SetDllImportResolver(typeof(LibUsbNativeResolver).Assembly, Resolve);
    }

    internal static void EnsureInitialized()
    {
        // The static constructor registers the resolver before any DllImport use.
    }

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Other library names return IntPtr.Zero so the runtime falls back to its default lookup.
        if (!string.Equals(libraryName, LogicalName, StringComparison.Ordinal))
        {
            return IntPtr.Zero;
        }

        var fileNames = OperatingSystem.IsWindows()
            ? new[] { "libusb-1.0.dll" }
            : OperatingSystem.IsLinux()
                ? new[] { "libusb-1.0.so.0", "libusb-1.0.so" }
                : OperatingSystem.IsMacOS()
                    ? new[] { "libusb-1.0.0.dylib", "libusb-1.0.dylib" }
                    : [];

        // Case-insensitive, so a directory listed twice is probed only once.
        var probingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { AppContext.BaseDirectory };

        // Hosts may expose native probing directories
        // through this runtime-defined AppContext property.
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string nativeProbingPaths)
        {
            foreach (var path in nativeProbingPaths.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                probingPaths.Add(path);
            }
        }

        foreach (var probingPath in probingPaths)
        {
            foreach (var fileName in fileNames)
            {
                // The first file that loads wins; directories are walked in set order and, within
                // each, the names in array order.
                if (NativeLibrary.TryLoad(Path.Combine(probingPath, fileName), out var handle))
                {
                    return handle;
                }
            }
        }

        // Also reached on other operating systems, where the name list is empty and nothing is
        // tried.
        throw new DllNotFoundException(
            $"NetOCD's bundled libusb runtime was not found for {RuntimeInformation.RuntimeIdentifier} " +
            $"in '{string.Join(Path.PathSeparator, probingPaths)}'. " +
            "Publish NetOCD for a supported runtime identifier.");
    }
}
