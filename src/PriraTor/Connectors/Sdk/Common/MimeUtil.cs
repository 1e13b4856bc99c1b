/*
 * Maps between MIME types and file extensions. Extension lookup first checks a small built-in
 * table of alias types, then falls back to the Windows registry MIME database under
 * HKEY_CLASSES_ROOT. Reverse lookup reads the Content Type value of the extension's own registry
 * key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PriraTor.Connectors.Sdk.Common
{
  public static class MimeUtil
  {
    private static Dictionary<string, string> _commonTypes = new Dictionary<string, string> {
      {"image/pdf", ".pdf"},
      {"image/x-pdf", ".pdf" },
      {"image/acrobat", ".pdf"},
      {"image/tif", ".tif"},
      {"image/x-tif", ".tif"},
      {"image/tiff", ".tiff"},
      {"application/x-zip", ".zip"}
    };

    public static string GetExtensionFromMimeType(string mime_type)
    {
      // A missing type gives null here, whereas the reverse lookup returns an empty string when
      // nothing is found.
      if (string.IsNullOrEmpty(mime_type)) {
        return null;
      }
      // If the requested mime type is already in the dictionary just return the value. this is faster and negated the
      // need to access the registry.
      if (_commonTypes.ContainsKey(mime_type.ToLower())) {
        // The input is lowercased so that "IMAGE/PDF" and "image/pdf" both map to ".pdf".
        return _commonTypes[mime_type.ToLower()];
      }
      string key = string.Format("MIME\\Database\\Content Type\\{0}", mime_type);

      using (RegistryKey RegKey = Registry.ClassesRoot.OpenSubKey(key, false)) {
        if (RegKey != null) {
          return (string)RegKey.GetValue("Extension", null); 
        }
      }
      return null;
    }

    public static string GetMimeTypeFromExtension(string extension)
    {
      if (!string.IsNullOrEmpty(extension)) {
        // Leading dots are normalised, so "pdf", ".pdf" and "..pdf" all become ".pdf" before the
        // registry lookup.
        extension = "." + extension.TrimStart(new char[] { '.' });
        // file extension found?
        using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(extension)) {
          if (regKey != null) {
            // Content Type value present?
            object contentType = regKey.GetValue("Content Type");
            if (contentType != null) {
              return contentType.ToString();
            }
          }
        }
      }
      return "";
    }
  }
}
