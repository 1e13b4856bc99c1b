// Stand-in for the host's connector SDK helpers (PriraTor.Connectors.Sdk.Common and .Extensions).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Common
{
    public static class PathUtil
    {
        /// <summary>Creates the folder that the file path stands in.</summary>
        public static void CreateDirectoryIfNotExists(string file_path)
        {
            var directory = Path.GetDirectoryName(file_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }

    public static class FileSystemUtil
    {
        /// <summary>The path, or "name (n).ext" beside it when a file already stands there.</summary>
        public static string GenerateVersionedFilePath(string file_path)
        {
            var versioned = file_path;
            for (var version = 1; File.Exists(versioned); version++)
            {
                versioned = Path.Combine(Path.GetDirectoryName(file_path),
                    $"{Path.GetFileNameWithoutExtension(file_path)} ({version}){Path.GetExtension(file_path)}");
            }
            return versioned;
        }
    }

    public static class CommonFunctions
    {
        public static string FormatFileSize(long size)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double value = size;
            var unit = 0;
            for (; value >= 1024 && unit < units.Length - 1; unit++)
            {
                value /= 1024;
            }
            return unit == 0 ? $"{size} bytes" : $"{value:0.#} {units[unit]}";
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>The items that aren't null; nothing for a null sequence.</summary>
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> source) => (source ?? Enumerable.Empty<T>()).Where(x => x != null);
    }
}

namespace PriraTor.Connectors.Sdk.Extensions
{
    public static class SettingExtensions
    {
        /// <summary>The value as a whole number, or the default when it isn't one.</summary>
        public static int ValueAsInt32(this ISetting setting, int default_value) => int.TryParse(setting.Value, out var value) ? value : default_value;
    }
}
