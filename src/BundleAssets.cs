using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SelleDex
{
    /// <summary>
    /// Returns the SELLEDEX/Contents folder of the bundle that owns a given
    /// assembly. Handles the Contents2027 -> Contents redirect automatically, so the
    /// 2027 build reads the shared asset folder instead of a missing empty one.
    /// </summary>
    public static class BundleAssets
    {
        /// <summary>
        /// A runtime assembly whose folder has this name is redirected to the sibling
        /// ASSETS_FOLDER, but only if that sibling exists on disk.
        /// </summary>
        private const string RUNTIME_2027_FOLDER = "Contents2027";
        private const string ASSETS_FOLDER       = "Contents";

        /// <summary>
        /// Keyed by assembly location, ignoring case, so the same file reached with different
        /// casing shares one entry. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, string> _cache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();

        /// <summary>
        /// Resolved Contents folder for the calling assembly. Empty string if it
        /// cannot be determined.
        /// </summary>
        public static string Dir(Assembly asm = null)
        {
            try
            {
                asm = asm ?? Assembly.GetCallingAssembly();
                var loc = asm?.Location;
                if (string.IsNullOrEmpty(loc)) return "";

                // Two threads can both miss and both resolve. Resolve gives the same result for
                // the same path, so the later write only overwrites an equal value.
                lock (_lock)
                {
                    if (_cache.TryGetValue(loc, out var cached)) return cached;
                }

                var resolved = Resolve(Path.GetDirectoryName(loc));
                lock (_lock) { _cache[loc] = resolved; }
                return resolved;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Path combined from the resolved Contents folder. Every part you would
        /// normally hardcode goes here as well, so a 2027 redirect can never hand
        /// you a mix of two different roots.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            try
            {
                // The caller is passed in explicitly because Dir's own GetCallingAssembly would
                // otherwise see this assembly.
                var dir = Dir(Assembly.GetCallingAssembly());
                if (string.IsNullOrEmpty(dir)) return "";
                if (parts == null || parts.Length == 0) return dir;

                var path = dir;
                foreach (var p in parts)
                    if (!string.IsNullOrEmpty(p)) path = Path.Combine(path, p);
                return path;
            }
            catch { return ""; }
        }

        private static string Resolve(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return dir ?? "";

                // Trailing separators are trimmed first; otherwise GetFileName would return an
                // empty string and the folder name would never match.
                var trimmed = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!string.Equals(Path.GetFileName(trimmed), RUNTIME_2027_FOLDER, StringComparison.OrdinalIgnoreCase))
                    return dir;

                var bundle = Path.GetDirectoryName(trimmed);
                if (string.IsNullOrEmpty(bundle)) return dir;

                var assets = Path.Combine(bundle, ASSETS_FOLDER);
                // If the sibling folder is missing, the original directory is returned, so callers
                // never get a path that does not exist.
                return Directory.Exists(assets) ? assets : dir;
            }
            catch { return dir ?? ""; }
        }
    }
}
