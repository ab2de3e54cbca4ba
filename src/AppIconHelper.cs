/*
 * Turns an executable path into a frozen WPF BitmapImage for display. GetIconImage first handles
 * paths inside a WindowsApps folder. For those it walks up to the package's AppxManifest.xml,
 * picks a declared logo or any PNG in the package, and among scaled variants prefers the one
 * closest to 24 pixels. User alias stubs whose package yields nothing fall back to the shell icon
 * from SHGetFileInfo. Other paths, and package paths outside the user's alias folder that yield
 * nothing, use the icon embedded in the executable. Each step logs and returns null on failure
 * rather than throwing, so null simply means no icon.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace LormeLix
{
    /// <summary>
    /// Helper class for extracting application icons
    /// </summary>
    internal static class AppIconHelper
    {
        /// <summary>
        /// Target edge length in pixels for ranking scaled package assets; ResolveMsixAssetPath
        /// keeps the variant whose size from TryGetAssetPixelSize is closest to this value.
        /// </summary>
        private const int PreferredIconPixelSize = 24;

        #region Dll Imports
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Asks SHGetFileInfo to fill hIcon with an icon handle that the caller must later release
        /// with DestroyIcon.
        /// </summary>
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;

        /// <summary>
        /// Must match the native structure field for field; with CharSet.Auto on both the struct
        /// and the import, the 260- and 80-character buffers are marshaled in the same character
        /// width as the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }
        #endregion

        /// <summary>
        /// Captures the pixel size from names such as "Logo.targetsize-24.png", giving 24.
        /// </summary>
        private static readonly Regex TargetSizeRegex = new Regex(@"targetsize-(\d+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Captures the percentage from names such as "Logo.scale-200.png", giving 200.
        /// </summary>
        private static readonly Regex ScaleRegex = new Regex(@"scale-(\d+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Captures the first number of a WxH pair, e.g. 44 from "Square44x44Logo", which serves as
        /// the 100% size when a name carries only a scale.
        /// </summary>
        private static readonly Regex BaseAssetSizeRegex = new Regex(@"(\d+)x\d+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Extracts the associated icon from an executable file and converts it to BitmapImage
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage GetIconImage(string path)
        {
            // Null, empty or whitespace-only paths yield no icon without touching the file system.
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // Has to check before ExtractAssociatedIcon because ExtractAssociatedIcon doesn't work for WindowsApp alias files.
            var windowsAppsFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "WindowsApps");

            // The first flag is true only under the current user's alias folder; the second
            // matches "WindowsApps" anywhere in the path, so package installs in other locations
            // also take the manifest route.
            bool isUnderUserWindowsApps = path.StartsWith(windowsAppsFolder, StringComparison.OrdinalIgnoreCase);
            bool containsWindowsApps = path.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isUnderUserWindowsApps || containsWindowsApps)
            {
                // Tried first; if the package yields no asset, only user alias stubs go on to the
                // shell lookup, while other WindowsApps paths continue to ExtractAssociatedIcon
                // below.
                var msixIcon = TryGetMsixAssetIcon(path);
                if (msixIcon != null)
                    return msixIcon;

                // WindowsApps alias files (e.g. ms-teams.exe under AppExecutionAlias) have no
                // usable embedded icon - ExtractAssociatedIcon throws ERROR_BAD_EXE_FORMAT.
                // Fall back to the documented Shell32 path only for actual user alias stubs.
                if (isUnderUserWindowsApps)
                    return GetMsixIconImage(path);
            }

            try
            {
                // ExtractAssociatedIcon throws for missing or unreadable files; the catch below
                // turns that into a logged null.
                using (var icon = Icon.ExtractAssociatedIcon(path))
                {
                    if (icon == null) return null;
                    using (var bmp = icon.ToBitmap())
                    {
                        using (var stream = new MemoryStream())
                        {
                            // The icon is re-encoded as PNG in memory so WPF can decode it; the
                            // stream is rewound to position 0 first, or the decoder would start at
                            // the end and read nothing.
                            bmp.Save(stream, ImageFormat.Png);
                            stream.Seek(0, SeekOrigin.Begin);
                            var image = new System.Windows.Media.Imaging.BitmapImage();
                            image.BeginInit();
                            // OnLoad makes EndInit decode the whole stream at once, which lets the
                            // using block dispose the stream right after; Freeze then makes the
                            // image read-only and usable from other threads.
                            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            image.StreamSource = stream;
                            image.EndInit();
                            image.Freeze();
                            return image;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Error("[AppIconHelper.GetIconImage] exception: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Returns an image only when a package directory, an existing asset file and a successful
        /// decode are all found; the manifest lookup is tried before the loose PNG scan.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage TryGetMsixAssetIcon(string exePath)
        {
            try
            {
                var packageDir = FindMsixPackageDirectory(exePath);
                if (string.IsNullOrEmpty(packageDir) || !Directory.Exists(packageDir))
                    return null;

                var iconPath = TryGetIconPathFromManifest(packageDir);
                // A manifest entry that is missing or points at an absent file falls through to
                // scanning the package for PNGs.
                if (string.IsNullOrEmpty(iconPath) || !File.Exists(iconPath))
                    iconPath = TryFindFallbackAssetIcon(packageDir);

                if (string.IsNullOrEmpty(iconPath) || !File.Exists(iconPath))
                    return null;

                return LoadBitmapImageFromFile(iconPath);
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn("[AppIconHelper.TryGetMsixAssetIcon] exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Walks from the executable's folder up toward the drive root and returns the first folder
        /// holding AppxManifest.xml. For example, C:\Pkg\App\bin\x.exe checks C:\Pkg\App\bin, then
        /// C:\Pkg\App, and so on; reaching the root without a match returns null.
        /// </summary>
        private static string FindMsixPackageDirectory(string exePath)
        {
            try
            {
                // A path without a usable directory part makes the DirectoryInfo constructor
                // throw, and the catch turns that into a null result.
                var dir = new DirectoryInfo(Path.GetDirectoryName(exePath));
                while (dir != null)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "AppxManifest.xml")))
                        return dir.FullName;
                    dir = dir.Parent;
                }
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn("[AppIconHelper.FindMsixPackageDirectory] exception: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Looks up the logo the package declares: first the VisualElements logo attributes in a
        /// fixed order, then the package-level Properties/Logo. Each candidate goes through
        /// ResolveMsixAssetPath and is accepted only if the resolved file exists.
        /// </summary>
        private static string TryGetIconPathFromManifest(string packageDir)
        {
            try
            {
                var manifestPath = Path.Combine(packageDir, "AppxManifest.xml");
                if (!File.Exists(manifestPath)) return null;

                var xml = File.ReadAllText(manifestPath, System.Text.Encoding.UTF8);

                // Parsed as an XmlDocument, so the XPath queries below can use namespace prefixes.
                var doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities referenced by
                // the manifest.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                // The prefixed queries need these namespace URIs; the unprefixed fallbacks after
                // each ?? cover manifests whose elements carry no namespace.
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("p", "http://schemas.microsoft.com/appx/manifest/foundation/windows10");
                nsmgr.AddNamespace("uap", "http://schemas.microsoft.com/appx/manifest/uap/windows10");

                // Prefer explicit per-size logo attributes on uap:VisualElements.
                var visualElements = doc.SelectSingleNode("//uap:VisualElements", nsmgr)
                                    ?? doc.SelectSingleNode("//VisualElements");
                if (visualElements != null && visualElements.Attributes != null)
                {
                    // Order sets priority, so a usable Square44x44Logo wins even when larger logos
                    // are also declared.
                    var candidateAttrs = new[] { "Square44x44Logo", "Square150x150Logo", "SmallTile", "Square71x71Logo" };
                    foreach (var attrName in candidateAttrs)
                    {
                        var attr = visualElements.Attributes[attrName];
                        if (attr != null && !string.IsNullOrWhiteSpace(attr.Value))
                        {
                            var assetPath = ResolveMsixAssetPath(packageDir, attr.Value);
                            if (!string.IsNullOrEmpty(assetPath) && File.Exists(assetPath))
                                return assetPath;
                        }
                    }
                }

                // Fallback: the package-level Properties/Logo.
                var logoNode = doc.SelectSingleNode("//p:Properties/p:Logo", nsmgr)
                             ?? doc.SelectSingleNode("//Properties/Logo");
                if (logoNode != null && !string.IsNullOrWhiteSpace(logoNode.InnerText))
                {
                    // The text is trimmed because element content may carry surrounding whitespace
                    // or line breaks.
                    var assetPath = ResolveMsixAssetPath(packageDir, logoNode.InnerText.Trim());
                    if (!string.IsNullOrEmpty(assetPath) && File.Exists(assetPath))
                        return assetPath;
                }
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn("[AppIconHelper.TryGetIconPathFromManifest] exception: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Maps a manifest-relative asset name to a real file, either the exact file or the best
        /// scaled sibling; returns null when no candidate exists or on any error.
        /// </summary>
        private static string ResolveMsixAssetPath(string packageDir, string relativePath)
        {
            try
            {
                // Normalize and convert forward slashes to backslashes
                relativePath = relativePath.Replace('/', '\\').TrimStart('\\');

                // The TrimStart above matters here: a leading separator would make Path.Combine
                // treat relativePath as rooted and discard packageDir.
                var fullPath = Path.Combine(packageDir, relativePath);
                if (File.Exists(fullPath))
                    return fullPath;

                // MSIX packages usually store a base asset PNG (e.g. Square44x44Logo.png)
                // plus multiple scaled/target-size versions (e.g. Square44x44Logo.targetsize-24_altform-unplated.png).
                // The manifest only references the base file; we must probe for the bigger icon variants.
                var assetDir = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrEmpty(assetDir) || !Directory.Exists(assetDir))
                    return null;

                // Example: "Assets/Square44x44Logo.png" gives base name "Square44x44Logo" and
                // extension ".png", so the probe pattern is "Square44x44Logo*.png" in the Assets
                // folder; a reference without an extension probes for .png files.
                var baseName = Path.GetFileNameWithoutExtension(relativePath);
                var ext = Path.GetExtension(relativePath);
                if (string.IsNullOrEmpty(ext))
                    ext = ".png";

                var candidates = Directory.GetFiles(assetDir, baseName + "*" + ext);
                if (candidates.Length == 0)
                    return null;

                // Any candidate whose full path contains "contrast" is dropped, unless that would
                // leave nothing, in which case all candidates stay.
                var preferred = candidates
                    .Where(file => file.IndexOf("contrast", StringComparison.OrdinalIgnoreCase) < 0)
                    .ToArray();
                if (preferred.Length == 0)
                    preferred = candidates;

                // Strict less-than keeps the first file among equal distances. Files with no size
                // in the name score int.MaxValue and never replace the start value, so if no name
                // carries a size, bestPath stays null and the first preferred file is returned.
                // Example: targetsize-24 has distance 0 and beats scale-200 of a 44x44 base, which
                // is 88 pixels at distance 64.
                string bestPath = null;
                int bestDiff = int.MaxValue;
                foreach (var file in preferred)
                {
                    var size = TryGetAssetPixelSize(file, baseName);
                    var diff = size.HasValue ? Math.Abs(size.Value - PreferredIconPixelSize) : int.MaxValue;
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        bestPath = file;
                    }
                }

                return bestPath ?? preferred[0];
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn("[AppIconHelper.ResolveMsixAssetPath] exception: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads a pixel size from an asset file name, with an explicit target size taking
        /// precedence over a scale. A scale is applied to the WxH size in the base name, and
        /// without such a size the scale number itself is returned. Example:
        /// "Square44x44Logo.scale-150.png" gives 44 * 150 / 100 = 66, while
        /// "StoreLogo.scale-200.png" gives 200. Names with neither return null.
        /// </summary>
        private static int? TryGetAssetPixelSize(string filePath, string baseName)
        {
            var targetMatch = TargetSizeRegex.Match(filePath);
            if (targetMatch.Success)
                return int.Parse(targetMatch.Groups[1].Value);

            var scaleMatch = ScaleRegex.Match(filePath);
            if (scaleMatch.Success)
            {
                var scale = int.Parse(scaleMatch.Groups[1].Value);
                var baseSizeMatch = BaseAssetSizeRegex.Match(baseName);
                if (baseSizeMatch.Success)
                    return int.Parse(baseSizeMatch.Groups[1].Value) * scale / 100;
                return scale;
            }

            return null;
        }

        /// <summary>
        /// Used when the manifest gives no usable logo; it searches Assets recursively, or the
        /// whole package when there is no Assets folder. Name patterns are tried in priority order,
        /// each across all files, so any "Square44x44Logo.targetsize" match beats an earlier-listed
        /// "StoreLogo"; these matches skip paths containing "contrast". If no pattern matches, the
        /// first PNG found is returned even if it is a contrast asset.
        /// </summary>
        private static string TryFindFallbackAssetIcon(string packageDir)
        {
            try
            {
                var assetsDir = Path.Combine(packageDir, "Assets");
                if (!Directory.Exists(assetsDir))
                    assetsDir = packageDir;

                var pngFiles = Directory.GetFiles(assetsDir, "*.png", SearchOption.AllDirectories);
                if (pngFiles.Length == 0)
                    return null;

                // Prefer Square44x44Logo / StoreLogo / Logo / icon style assets when the manifest didn't provide one.
                var preferredNames = new[] { "Square44x44Logo.targetsize", "Square44x44Logo", "StoreLogo", "Logo", "icon" };
                foreach (var name in preferredNames)
                {
                    foreach (var file in pngFiles)
                    {
                        if (Path.GetFileName(file).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 &&
                            file.IndexOf("contrast", StringComparison.OrdinalIgnoreCase) < 0)
                            return file;
                    }
                }

                return pngFiles[0];
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn("[AppIconHelper.TryFindFallbackAssetIcon] exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null with a logged warning if the file cannot be read or decoded.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage LoadBitmapImageFromFile(string filePath)
        {
            try
            {
                // Read fully into memory first so the file handle is released and we can
                // safely freeze the BitmapImage without locking the original asset.
                using (var stream = new MemoryStream(File.ReadAllBytes(filePath)))
                {
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn("[AppIconHelper.LoadBitmapImageFromFile] filePath: " + filePath + ", exception: " + ex.Message);
                return null;
            }
        }

        // MS Docs to the rescue - should work in thory
        // https://learn.microsoft.com/en-us/windows/msix/desktop/desktop-to-uwp-extensions
        private static System.Windows.Media.Imaging.BitmapImage GetMsixIconImage(string aliasExePath)
        {
            // Last resort for user alias stubs: the shell resolves the stub's icon, which
            // ExtractAssociatedIcon cannot read. A zero result or empty handle returns null before
            // there is any handle to release.
            SHFILEINFO sfi = new SHFILEINFO();
            var result = SHGetFileInfo(aliasExePath, 0, ref sfi, (uint)Marshal.SizeOf(sfi), SHGFI_ICON);

            if (result == IntPtr.Zero || sfi.hIcon == IntPtr.Zero)
                return null;

            // FromHandle wraps the handle without taking ownership, so the finally block must call
            // DestroyIcon; it runs after EndInit has fully decoded the PNG, so the returned image
            // no longer depends on the handle.
            var icon = System.Drawing.Icon.FromHandle(sfi.hIcon);
            try
            {
                using (var bmp = icon.ToBitmap())
                using (var stream = new MemoryStream())
                {
                    bmp.Save(stream, ImageFormat.Png);
                    stream.Seek(0, SeekOrigin.Begin);

                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn("[AppIconHelper.GetMsixIconImage] exception: " + ex.ToString());
                return null;
            }
            finally
            {
                DestroyIcon(sfi.hIcon);
            }
        }
    }
}
