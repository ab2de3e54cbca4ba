/*
 * Builds the list of launchable applications for the current machine and user, each with a name,
 * executable path, icon and an allowed flag. CollectAllApps runs four sources in a fixed order:
 * MSIX packages, the three Uninstall registry keys, the App Paths keys, then Start Menu shortcuts.
 * Every source gets the same result list and the same ExeDedupIndex, so an executable claimed by
 * an earlier source is skipped by later ones. Each source turns registry values, package manifests
 * or shortcut targets into an existing .exe. Shared name filters drop helpers and patches, and a
 * scored directory search finds a main exe when the direct path is a helper or is absent. An item
 * is marked allowed when it matches an entry of the caller's allowedPaths list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using WebRtc.NET.Utils;
namespace LormeLix
{
    /// <summary>
    /// Each CollectAllApps call builds its own result list and dedup index; the static fields are
    /// only read-only lookup data used by the filters and the package-name checks.
    /// </summary>
    public static class InstalledAppHelper
    {
        /// <summary>Unresolved MSIX resource name prefix (ms-resource:DisplayName)</summary>
        private const string UnresolvedResourceNamePrefix = "ms-resource:";
        /// <summary>Score for preferred executable (name matches preferred name), choose this if higher</summary>
        private const int PreferredExeSortScore = 3;
        /// <summary>Score for partial name match (contains or contained by preferred name), second priority</summary>
        private const int PartialNameMatchScore = 2;
        /// <summary>Default score for EXE candidates not matching preferred or partial names</summary>
        private const int DefaultExeSortScore = 1;
        /// <summary>Max recursion depth when searching for main exe under install location</summary>
        private const int MaxMainExeSearchDepth = 3;
        /// <summary>MSIX package prefixes that are runtime/framework or not user-facing apps, skip when collecting installed apps</summary>
        private static readonly string[] s_runtimeMsixPrefixes = new[]
        {
            "microsoft.vclibs",                        // Visual C++ Runtime
            "microsoft.net.native",                    // .NET Native Runtime
            "microsoft.ui.xaml",                       // WinUI Runtime
            "microsoft.windowsappruntime",             // Windows App Runtime
            "microsoftcorporationii.winappruntime",    // Windows App Runtime
            "microsoft.languageexperiencepack",        // Language Experience Pack
            "microsoft.winget.",                       // WinGet tools
            "microsoftwindows.voice.",                 // Windows Voice
            "microsoftwindows.speech.",                // Windows Speech
            "microsoft.services.store.engagement",     // Enterprise Engagement (no exe)
            "microsoft.applicationcompatibilityenhancements",
            "microsoft.widgetsplatformruntime",
        };
        /// <summary>DisplayName like UUID (with or without app. prefix), e.g. 12345678-1234-1234-1234-123456789abc or app.12345678-1234-1234-1234-123456789abc</summary>
        private static readonly System.Text.RegularExpressions.Regex s_guidLikeNamePattern = new System.Text.RegularExpressions.Regex(
            @"^(app\.)?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>Fast dedup index: HashSet for full path and one for file name.</summary>
        private sealed class ExeDedupIndex
        {
            /// <summary>
            /// Full paths already emitted, compared without regard to case; a later source offering
            /// the same path is dropped.
            /// </summary>
            private readonly HashSet<string> _paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// File names, with extension, of emitted executables; a match here alone counts as a
            /// duplicate, so C:\A\tool.exe registered first also hides D:\B\TOOL.EXE from every
            /// later source.
            /// </summary>
            private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Whether exe is considered existing.
            /// Returns true if full path matches or file name matches (some installers differ).
            /// </summary>
            public bool Contains(string exePath)
            {
                // Null or empty input is reported as absent.
                if (string.IsNullOrEmpty(exePath)) return false;
                // The exact-path set is checked first; the file-name set is consulted only when
                // the full path is unknown.
                return _paths.Contains(exePath) || _names.Contains(Path.GetFileName(exePath));
            }

            /// <summary>Register exe.</summary>
            public void Add(string exePath)
            {
                // Skipping empty input keeps an empty file name out of _names, where it would
                // otherwise match any path ending in a separator, such as C:\dir\.
                if (string.IsNullOrEmpty(exePath)) return;
                _paths.Add(exePath);
                _names.Add(Path.GetFileName(exePath));
            }
        }

        /// <summary>
        /// Read apps from MSIX, Microsoft/Windows/CurrentVersion/Uninstall, App Paths, Start Menu (lnk).
        /// Dedupe by exe path or exe file name, and mark items found in allowedPaths as allowed.
        /// </summary>
        public static List<InstalledAppItem> CollectAllApps(List<string> allowedPaths)
        {
            Log.srvlog.Info("[CollectAllApps] ====== Start CollectAllApps ======");
            // The result list and dedup index are shared by every collector below, so the order of
            // the stages decides which source's name wins for an executable found in several
            // places.
            var result = new List<InstalledAppItem>();
            var dedup = new ExeDedupIndex();

            // 1) Read MSIX packages (classic registry often lacks UWP/MSIX)
            try
            {
                // MSIX runs first, so package executables are registered before any registry or
                // shortcut entry that points at the same file. Each stage sits in its own try, so
                // a failure loses only the rest of that source while the items it already added
                // remain.
                Log.srvlog.Info("[CollectAllApps] CollectFromMsixPackages--------------------------------------------------------------------------------");
                CollectFromMsixPackages(result, allowedPaths, dedup);
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[CollectAllApps] CollectFromMsixPackages exception: {ex}");
            }
            // Counts are taken after each stage so the log can report what that stage added; for
            // example, 12 after MSIX and 40 after Uninstall logs Added 28.
            var countAfterMsix = result.Count;
            Log.srvlog.Info($"[CollectAllApps] Count after MSIX (Added {countAfterMsix}): {countAfterMsix}");

            // 2) HKLM / WOW6432Node Uninstall
            try
            {
                Log.srvlog.Info("[CollectAllApps] LocalMachine, SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall----------------------------------------");
                // The 64-bit registry view is used for all three keys; 32-bit installs are reached
                // by naming the WOW6432Node path explicitly rather than by switching views.
                CollectFromUninstallKey(result, allowedPaths, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", dedup);
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[CollectAllApps] CollectFromUninstallKey LocalMachine exception: {ex}");
            }
            try
            {
                Log.srvlog.Info("[CollectAllApps] LocalMachine, SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall----------------------------------------");
                CollectFromUninstallKey(result, allowedPaths, RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", dedup);
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[CollectAllApps] CollectFromUninstallKey LocalMachine WOW6432Node exception: {ex}");
            }
            try
            {
                Log.srvlog.Info("[CollectAllApps] CurrentUser, SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall----------------------------------------");
                // Per-user installs come last among the Uninstall keys, so a machine-wide entry
                // for the same exe keeps its DisplayName.
                CollectFromUninstallKey(result, allowedPaths, RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", dedup);
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[CollectAllApps] CollectFromUninstallKey CurrentUser exception: {ex}");
            }
            var countAfterUninstall = result.Count;
            Log.srvlog.Info($"[CollectAllApps] Count after Uninstall keys (Added {countAfterUninstall - countAfterMsix}): {countAfterUninstall}");

            // 3) App Paths
            try
            {
                Log.srvlog.Info("[CollectAllApps] CollectFromAppPaths--------------------------------------------------------------------------------");
                // App Paths runs after the Uninstall keys and only adds executables that none of
                // the earlier sources produced.
                CollectFromAppPaths(result, allowedPaths, dedup);
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[CollectAllApps] CollectFromAppPaths exception: {ex}");
            }
            var countAfterAppPaths = result.Count;
            Log.srvlog.Info($"[CollectAllApps] Count after App Paths (Added {countAfterAppPaths - countAfterUninstall}): {countAfterAppPaths}");

            // 4) Start Menu .lnk (Win32); run in STA thread due to COM/STAThread
            try
            {
                Log.srvlog.Info("[CollectAllApps] CollectFromStartMenu (STA Thread)--------------------------------------------------------------------------------");
                // An exception cannot cross from the worker thread, so it is parked in this
                // captured variable and logged on the calling thread after Join.
                Exception startMenuException = null;
                // The lambda captures result and dedup directly; the calling thread stays blocked
                // on Join the whole time, so only one thread uses them at any moment.
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        CollectFromStartMenu(result, allowedPaths, dedup);
                    }
                    catch (Exception ex)
                    {
                        startMenuException = ex;
                    }
                });
                // The apartment state must be set before Start; the WScript.Shell COM object is
                // created and used on this STA thread.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                // Join has no timeout, so CollectAllApps does not return until every shortcut has
                // been processed.
                thread.Join();
                if (startMenuException != null)
                {
                    Log.srvlog.Error($"[CollectAllApps] CollectFromStartMenu exception: {startMenuException}");
                }
            }
            catch (Exception ex)
            {
                // This catches failures to create or start the thread itself; errors raised inside
                // the Start Menu scan arrive through startMenuException instead.
                Log.srvlog.Error($"[CollectAllApps] CollectFromStartMenu STA Thread exception: {ex}");
            }
            var countAfterStartMenu = result.Count;
            Log.srvlog.Info($"[CollectAllApps] Count after Start Menu (Added {countAfterStartMenu - countAfterAppPaths}): {countAfterStartMenu}");

            Log.srvlog.Info("[CollectAllApps] ====== End CollectAllApps ======");
            // Returns whatever was collected even when some stages failed; an empty list means no
            // source produced an item.
            return result;
        }

        /// <summary>Read native apps from registry Uninstall (DisplayName + DisplayIcon/InstallLocation for exe)</summary>
        private static void CollectFromUninstallKey(List<InstalledAppItem> result, List<string> allowedPaths, RegistryHive hive, string subKeyPath, ExeDedupIndex dedup)
        {
            // The using blocks dispose both key handles; a missing Uninstall key opens as null,
            // and this source then adds nothing.
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var uninstallKey = baseKey.OpenSubKey(subKeyPath))
            {
                if (uninstallKey == null) return;
                // Example 1: DisplayName: AIDA64 Extreme 8.20.6210,DisplayIcon: "C:\Program Files (x86)\FinalWire\AIDA64 Extreme\Fsm2Aida64.exe",InstallLocation: C:\Program Files (x86)\FinalWire\AIDA64 Extreme
                // Example 2: DisplayName: Parsec, DisplayIcon: "C:\Program Files\Parsec\parsecd.exe", InstallLocation: Null
                foreach (var keyName in uninstallKey.GetSubKeyNames())
                {
                    // Each subkey is one installed product; a subkey that cannot be opened comes
                    // back null and is skipped.
                    using (var appKey = uninstallKey.OpenSubKey(keyName))
                    {
                        if (appKey == null) continue;
                        // The 'as string' cast turns a value of any other registry type into null,
                        // so a non-string DisplayName counts as absent.
                        var displayName = appKey.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(displayName)) continue;
                        // Exclude driver, update, runtime (component updates), etc.
                        if (IsIgnoredDisplayName(displayName)) continue;
                        var displayIcon = appKey.GetValue("DisplayIcon") as string;
                        var installLocation = appKey.GetValue("InstallLocation") as string;
                        // DisplayIcon is tried before InstallLocation, so an entry with no
                        // InstallLocation, as in the Parsec example above, can still resolve
                        // through its icon path.
                        var exePath = TryResolveExePath(displayIcon, installLocation);
                        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) continue;
                        // Skip system components, whose SystemComponent value is 1
                        if (appKey.GetValue("SystemComponent") is int systemComponent && systemComponent == 1) continue;
                        // Avoid duplicate exe/package (exe or shortcut/update pointing to same exe)
                        if (dedup.Contains(exePath)) continue;
                        // Allowed is decided by an exact full-path match that ignores case; unlike
                        // the MSIX pass, a bare file name in allowedPaths does not match here.
                        bool isAllowed = allowedPaths.Any(p => string.Equals(p, exePath, StringComparison.OrdinalIgnoreCase));
                        // Name and LocalizedName both take the raw DisplayName, so 'AIDA64 Extreme
                        // 8.20.6210' keeps its version suffix.
                        result.Add(new InstalledAppItem
                        {
                            Name = displayName,
                            LocalizedName = displayName,
                            ExecutablePath = exePath,
                            IconImage = AppIconHelper.GetIconImage(exePath),
                            IsAllowed = isAllowed
                        });
                        // Once registered, any later subkey or source that points at the same exe,
                        // or only at the same file name, is skipped.
                        dedup.Add(exePath);
                        Log.srvlog.Info($"[CollectFromUninstallKey] Name: {displayName}, LocalizedName: {displayName}, ExecutablePath: {exePath}");
                    }
                }
            }
        }

        /// <summary>
        /// Collect from Start Menu lnk: resolve target "xxx.exe", filter installer/update exe;
        /// if lnk points to an installer/update exe, find main exe in its directory; dedupe by exe path with results so far.
        /// </summary>
        private static void CollectFromStartMenu(List<InstalledAppItem> result, List<string> allowedPaths, ExeDedupIndex dedup)
        {
            // CommonPrograms is the all-users Start Menu Programs folder and Programs is the
            // current user's; the common folder is processed first and so wins duplicates.
            var commonStart = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            var userStart = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // WScript.Shell is looked up by ProgID at run time; if it is not registered, the Start
            // Menu source adds nothing.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            // Using dynamic gives late-bound calls to CreateShortCut and TargetPath; the shell
            // object is released once, in the outer finally.
            dynamic shell = Activator.CreateInstance(shellType);
            try
            {
                foreach (var startDir in new[] { commonStart, userStart })
                {
                    if (!Directory.Exists(startDir)) continue;
                    // GetFiles with AllDirectories gathers every .lnk before the loop starts. If
                    // it throws, for example on an unreadable subfolder, the exception escapes the
                    // per-shortcut catch and ends the whole Start Menu pass; items added before
                    // that point are kept.
                    foreach (var lnkPath in Directory.GetFiles(startDir, "*.lnk", SearchOption.AllDirectories))
                    {
                        dynamic shortcut = null;
                        try
                        {
                            // The shortcut is opened through the shell object; shortcuts whose
                            // target is empty, is not an .exe or does not exist are skipped.
                            shortcut = shell.CreateShortCut(lnkPath);
                            var target = shortcut.TargetPath as string;
                            if (string.IsNullOrEmpty(target))
                                continue;
                            // Cannot resolve path (may be UWP etc.), skip
                            if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                                continue;
                            // If target is installer/update exe, find main exe in same directory (e.g. AIDA64\App\AIDA64.exe)
                            if (IsAuxiliaryExe(Path.GetFileNameWithoutExtension(target)))
                            {
                                // The shortcut's own file name becomes the preferred name, so
                                // 'AIDA64.lnk' pointing at an updater gives AIDA64.exe the top
                                // score in the target folder and its subfolders.
                                var targetDir = Path.GetDirectoryName(target);
                                var preferredName = Path.GetFileNameWithoutExtension(lnkPath);
                                var mainExe = FindMainExe(targetDir, preferredName);
                                if (mainExe == null)
                                    continue;
                                // From here on, the main exe replaces the shortcut target for the
                                // dedup check, the allowed check, the icon and the log.
                                target = mainExe;
                            }
                            // Avoid duplicate exe with earlier uninstall/start menu results
                            if (dedup.Contains(target))
                                continue;
                            // Lnk filename may be "Parsec.lnk", "Parsec home website.lnk", "Uninstall Parsec.lnk" etc.
                            var displayName = Path.GetFileNameWithoutExtension(lnkPath);
                            // Exclude driver, update, runtime (component updates), etc.
                            if (IsIgnoredDisplayName(displayName)) continue;
                            // The allowed check uses the final target, which is the substituted
                            // main exe when the shortcut pointed at a helper.
                            bool isAllowed = allowedPaths.Any(p => string.Equals(p, target, StringComparison.OrdinalIgnoreCase));
                            result.Add(new InstalledAppItem
                            {
                                Name = displayName,
                                LocalizedName = displayName,
                                ExecutablePath = target,
                                IconImage = AppIconHelper.GetIconImage(target),
                                IsAllowed = isAllowed
                            });
                            dedup.Add(target);
                            Log.srvlog.Info($"[CollectFromStartMenu] Name: {displayName}, LocalizedName: {displayName}, ExecutablePath: {target}");
                        }
                        catch (Exception ex)
                        {
                            // A shortcut that fails is logged with its message only and skipped;
                            // the loop continues with the next .lnk.
                            Log.srvlog.Warn($"[CollectFromStartMenu] lnkPath: {lnkPath}, exception: {ex.Message}");
                        }
                        finally
                        {
                            // The shortcut COM object is released on every path, including
                            // continue and exceptions, so each .lnk's reference is freed before
                            // the next is opened.
                            if (shortcut != null)
                                Marshal.ReleaseComObject(shortcut);
                        }
                    }
                }
            }
            finally
            {
                // This runs even when enumeration throws, so the shell reference is released
                // before the exception reaches the thread's catch.
                Marshal.ReleaseComObject(shell);
            }
        }

        /// <summary>Whether DisplayName is driver, update, runtime, etc. (should not show in app list)</summary>
        private static bool IsIgnoredDisplayName(string displayName)
        {
            // The name is lowercased once with the invariant culture, then tested with plain
            // substring matches anywhere in it. 'Security Update for Windows (KB5000)' matches
            // several terms, and any name that merely contains 'kb', 'driver' or 'runtime' is
            // hidden too.
            var lower = displayName.ToLowerInvariant();
            return lower.Contains("driver")
                || lower.Contains("redistributable")
                || lower.Contains("update for")
                || lower.Contains("hotfix")
                || lower.Contains("security update")
                || lower.Contains("kb")
                || lower.Contains("runtime");
        }

        /// <summary>
        /// Prefer main exe in directory to avoid "Uninstall CrossTooth.exe"/"Update CrossTooth.exe".
        /// 1) If DisplayIcon is valid exe and not an update/uninstall exe, use it
        /// 2) Otherwise use InstallLocation with FindMainExe to pick main exe
        /// </summary>
        private static string? TryResolveExePath(string? displayIcon, string? installLocation)
        {
            // Step 1: DisplayIcon is used only when it names an existing .exe whose file name is
            // not a helper.
            if (!string.IsNullOrWhiteSpace(displayIcon))
            {
                // DisplayIcon may be "path,index"
                var pathPart = displayIcon;
                // The first comma splits off the icon index, and commaIndex > 0 leaves a leading
                // comma alone. For example, '"C:\App\a.exe",0' becomes '"C:\App\a.exe"' here and
                // then loses its quotes. A path that itself contains a comma is cut at that comma,
                // fails File.Exists and falls through to InstallLocation.
                var commaIndex = pathPart.IndexOf(',');
                if (commaIndex > 0)
                    pathPart = pathPart.Substring(0, commaIndex);
                // Quotes are trimmed after the cut because the index sits outside the closing
                // quote.
                pathPart = pathPart.Trim('"');
                // Icons taken from .ico or .dll files fail the extension test and fall through to
                // InstallLocation.
                if (File.Exists(pathPart) && pathPart.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    var fileNameWithoutExt = Path.GetFileNameWithoutExtension(pathPart);
                    // If DisplayIcon is installer/update exe (e.g. "Uninstall CrossTooth.exe"), try InstallLocation for main exe
                    if (!IsAuxiliaryExe(fileNameWithoutExt))
                        return pathPart;
                }
            }
            // Step 2: InstallLocation is scanned with its last folder name as the preferred exe
            // name; for example, '...\AIDA64 Extreme' gives the preferred name 'AIDA64 Extreme'.
            if (!string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation))
            {
                // Any failure from the directory search, such as a folder removed during the scan,
                // is logged, and the method then returns null.
                try
                {
                    var preferredName = new DirectoryInfo(installLocation).Name;
                    var mainExe = FindMainExe(installLocation, preferredName);
                    if (mainExe != null) return mainExe;
                }
                catch (Exception ex)
                {
                    Log.srvlog.Error($"[TryResolveExePath] displayIcon: {displayIcon}, installLocation: {installLocation}, exception: {ex}");
                }
            }
            // Null means neither value produced a usable exe, and the Uninstall collector then
            // skips the entry.
            return null;
        }

        /// <summary>
        /// In directory (and subdirs up to MaxMainExeSearchDepth levels) find main exe, skipping installer/update helpers.
        /// Prefer exe whose name matches preferredName (e.g. install dir name or lnk name), then partial match, then largest.
        /// </summary>
        private static string? FindMainExe(string directory, string? preferredName)
        {
            // Candidates come from the folder and up to three levels of subfolders, with helpers
            // removed. They are sorted by name score (3 exact, 2 partial, 1 otherwise), then by
            // file size, largest first; null comes back when none remain. With the preferred name
            // 'Parsec', parsecd.exe scores 2 and tool.exe scores 1, so parsecd.exe wins whatever
            // the sizes.
            return EnumerateExeFilesSafe(directory, remainingDepth: MaxMainExeSearchDepth)
                .Where(p => !IsAuxiliaryExe(Path.GetFileNameWithoutExtension(p)))
                .OrderByDescending(p => ScoreExeCandidate(p, preferredName))
                .ThenByDescending(p => GetFileLengthSafe(p))
                .FirstOrDefault();
        }

        /// <summary>Score for main exe candidate: larger = better; prefer name match with preferredName.</summary>
        private static int ScoreExeCandidate(string exePath, string? preferredName)
        {
            // With no preferred name, every candidate ties at the default score, so file size
            // alone decides.
            if (string.IsNullOrEmpty(preferredName)) return DefaultExeSortScore;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(exePath);
            // The comparison ignores case, so 'aida64' against the preferred name 'AIDA64' scores
            // 3.
            if (string.Equals(fileNameWithoutExt, preferredName, StringComparison.OrdinalIgnoreCase)) return PreferredExeSortScore;
            // Containment is tested both ways: 'AIDA64 Extreme' contains the exe name 'aida64' and
            // scores 2, as does the exe name 'parsecd', which contains the preferred name
            // 'Parsec'.
            if (preferredName.IndexOf(fileNameWithoutExt, StringComparison.OrdinalIgnoreCase) >= 0 ||
                fileNameWithoutExt.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0) return PartialNameMatchScore;
            return DefaultExeSortScore;
        }

        /// <summary>Safely enumerate *.exe under directory (skip unreadable; also search depth under subdirs)</summary>
        private static IEnumerable<string> EnumerateExeFilesSafe(string directory, int remainingDepth)
        {
            // This is an iterator, so nothing is read from disk until FindMainExe's sort pulls the
            // sequence; exceptions therefore surface there, inside the callers' try blocks.
            string[] topFiles;
            try
            {
                // Only access-denied is swallowed here, ending this branch with no files; other IO
                // errors, such as a missing directory, propagate to the caller.
                topFiles = Directory.GetFiles(directory, "*.exe", SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }
            foreach (var file in topFiles)
                yield return file;

            // remainingDepth counts the subfolder levels still allowed: 3 at the root returns
            // files from the root and three levels below, and folders at the third level are not
            // opened.
            if (remainingDepth <= 0)
                yield break;

            string[] subDirs;
            try
            {
                // An unreadable folder still yields its own files, read above; only its subfolders
                // are skipped, and sibling folders carry on.
                subDirs = Directory.GetDirectories(directory);
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }
            foreach (var subDir in subDirs)
            {
                // Recursion is depth-first, so all files of one subfolder come before those of the
                // next sibling.
                foreach (var file in EnumerateExeFilesSafe(subDir, remainingDepth - 1))
                    yield return file;
            }
        }

        /// <summary>
        /// Returns the file size used to break ties in FindMainExe; an IOException, such as a file
        /// that vanished, gives 0 and sorts that file last among equals, while other exception
        /// types propagate.
        /// </summary>
        private static long GetFileLengthSafe(string path)    
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>Whether exe is installer/update/crash-report etc. helper (not main app)</summary>
        private static bool IsAuxiliaryExe(string fileNameWithoutExt)
        {
            // The tests are substring matches on the lowercased name, so 'Launcher', 'Updater',
            // 'Uninstaller' and 'CrashReporter' all count as helpers. This rule keeps such files
            // out of the directory and alias scans, and it sends a helper DisplayIcon or shortcut
            // target on to the main-exe search.
            var lower = fileNameWithoutExt.ToLowerInvariant();
            return lower.Contains("launch")
                || lower.Contains("setup")
                || lower.Contains("update")
                || lower.Contains("uninstall")
                || lower.Contains("uninst")
                || lower.Contains("helper")
                || lower.Contains("crash")
                || lower.Contains("report");
        }

        // ---------- MSIX App (exe in WindowsApps alias, match by family name) ----------
        private static void CollectFromMsixPackages(List<InstalledAppItem> result, List<string> allowedPaths, ExeDedupIndex dedup)
        {
            // This is the per-user WindowsApps alias folder; it is searched by package family name
            // only as step 3, after the manifest and the install folder fail.
            var aliasRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps");

            // The package list and the display-name map come from a single PackageManager pass;
            // after a failure there, both may be partial or empty.
            var (packageList, familyToDisplayName) = GetMsixPackageList();
            foreach (var (name, packageFamilyName, installLocation, hasAppListEntry) in packageList)
            {
                // Packages whose install location could not be read arrive with null here and are
                // skipped.
                if (string.IsNullOrEmpty(installLocation)) continue;
                // Runtime and media-extension packages are filtered by their package Id name
                // before any disk access.
                if (IsRuntimeMsixPackage(name)) continue;
                // A package with no app list entry is skipped only when it also lives under a
                // Windows system path; packages whose entries could not be read come in flagged
                // true and are kept.
                if (!hasAppListEntry && Util.IsWindowsSystemPath(installLocation))
                {
                    Log.srvlog.Info($"[CollectFromMsixPackages] Skip hidden system package (no AppListEntry): {name}");
                    continue;
                }

                string? exePath = null;
                string? resolveSource = null;

                // 1) Prefer Executable declared in AppxManifest
                var declaredExe = TryReadMsixManifestExecutable(installLocation);
                // The manifest's Executable is relative to the package folder, so 'App\Main.exe'
                // becomes installLocation\App\Main.exe.
                if (!string.IsNullOrEmpty(declaredExe))
                {
                    var full = Path.Combine(installLocation, declaredExe);
                    if (File.Exists(full))
                    {
                        exePath = full;
                        resolveSource = "AppxManifest";
                    }
                    else
                    {
                        // A declared file that is missing leaves exePath null, so the directory
                        // scan below still runs.
                        Log.srvlog.Warn($"[CollectFromMsixPackages] AppxManifest Executable 存在但檔案不在磁碟: {full}");
                    }
                }

                // 2) Fallback: directory scan
                if (string.IsNullOrEmpty(exePath) && Directory.Exists(installLocation))
                {
                    try
                    {
                        // The package Id name is the preferred exe name; when no exe name equals
                        // or overlaps it, the largest non-helper exe within three folder levels
                        // wins.
                        exePath = FindMainExe(installLocation, name);
                        if (!string.IsNullOrEmpty(exePath)) resolveSource = "FindMainExe";
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Warn($"[CollectFromMsixPackages] FindMainExe in installLocation exception for {name}: {ex.Message}");
                    }
                }

                // 3) Fallback: WindowsApps alias folder
                if (string.IsNullOrEmpty(exePath) && Directory.Exists(aliasRoot))
                {
                    // The alias folder is looked up by family name, and helper executables are
                    // already removed from what it returns.
                    var found = FindMsixAliasExes(aliasRoot, packageFamilyName);
                    if (found.Length > 0)
                    {
                        // An exe whose name equals the package name, ignoring case, sorts first;
                        // otherwise the first file returned by GetFiles is used.
                        exePath = found.OrderByDescending(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase) ? 1 : 0).First();
                        if (!string.IsNullOrEmpty(exePath)) resolveSource = "AliasPath";
                    }
                }

                // A final existence check covers every resolve source before anything is recorded.
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) continue;

                // Match against allowedPaths by full path OR bare filename (handles WindowsApps\Aliases name).
                var exeFileName = Path.GetFileName(exePath);
                // The dedup check comes only after resolution, because the exe path is not known
                // before it.
                if (dedup.Contains(exePath)) continue;
                // Unlike the other collectors, a file-name-only match also counts: allowedPaths
                // holding 'C:\Other\App.exe' marks any resolved 'App.exe' as allowed.
                bool isAllowed = allowedPaths.Any(p =>
                    string.Equals(p, exePath, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName(p), exeFileName, StringComparison.OrdinalIgnoreCase));

                // Resolve friendly LocalizedName: prefer the recorded PackageManager.DisplayName, else the package name;
                // if it's GUID-like, fall back to FileVersionInfo description.
                familyToDisplayName.TryGetValue(packageFamilyName, out var resolvedLocalized);
                // The map holds only resolved names that do not start with 'ms-resource:', so a
                // package with an unresolved display name falls back to its package Id name.
                if (string.IsNullOrEmpty(resolvedLocalized)) resolvedLocalized = name;
                // A GUID-like name, with or without 'app.', is replaced by the exe's
                // FileDescription or ProductName when either is present; otherwise the GUID stays.
                if (s_guidLikeNamePattern.IsMatch(resolvedLocalized))
                {
                    var fromFileVersion = GetNameFromFileVersionInfo(exePath);
                    if (!string.IsNullOrEmpty(fromFileVersion)) resolvedLocalized = fromFileVersion;
                }

                // Name keeps the package Id name while LocalizedName carries the friendly name;
                // the other collectors set both to the same value.
                result.Add(
                    new InstalledAppItem
                    {
                        Name = name,
                        LocalizedName = resolvedLocalized,
                        ExecutablePath = exePath,
                        IconImage = AppIconHelper.GetIconImage(exePath),
                        IsAllowed = isAllowed
                    });
                dedup.Add(exePath);
                Log.srvlog.Info($"[CollectFromMsixPackages] Name: {name}, LocalizedName: {resolvedLocalized}, ExecutablePath: {exePath}, ResolveSource: {resolveSource}");
            }
        }

        /// <summary>Read AppxManifest.xml, find &lt;Application Executable="..."&gt;. Prefer Application that contains a VisualElements child (the user-facing UI app, e.g. MyASUS.exe).</summary>
        private static string? TryReadMsixManifestExecutable(string installLocation)
        {
            try
            {
                // Only AppxManifest.xml at the package root is read; without it, null is returned
                // and the caller scans the folder instead.
                var manifestPath = Path.Combine(installLocation, "AppxManifest.xml");
                if (!File.Exists(manifestPath)) return null;

                var xml = File.ReadAllText(manifestPath, System.Text.Encoding.UTF8);
                var doc = new XmlDocument();
                // Malformed XML throws here and lands in the catch, which returns null.
                doc.LoadXml(xml);
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                // XPath needs explicit prefixes even for a default namespace, so the foundation
                // namespace is bound to 'p' for Application and 'uap' for VisualElements.
                nsmgr.AddNamespace("p", "http://schemas.microsoft.com/appx/manifest/foundation/windows10");
                nsmgr.AddNamespace("uap", "http://schemas.microsoft.com/appx/manifest/uap/windows10");

                var apps = doc.SelectNodes("//p:Application", nsmgr);
                if (apps == null || apps.Count == 0)
                {
                    // This fallback covers manifests whose Application elements have no namespace;
                    // VisualElements children without the uap namespace then miss the lookup
                    // below, so the first Application with an Executable is used.
                    apps = doc.SelectNodes("//Application");
                }

                if (apps == null || apps.Count == 0) return null;

                // Prefer Application that has VisualElements (user-facing UI app); fall back to first with Executable.
                string? firstCandidate = null;
                foreach (XmlNode app in apps)
                {
                    if (app.Attributes == null) continue;
                    var exeAttr = app.Attributes["Executable"];
                    if (exeAttr == null || string.IsNullOrWhiteSpace(exeAttr.Value)) continue;
                    // Forward slashes become backslashes so that Path.Combine and File.Exists
                    // receive a Windows-style relative path.
                    var exeName = exeAttr.Value.Trim().Replace('/', '\\');

                    // Only a direct uap:VisualElements child counts; the first Application that
                    // has one is returned at once, even if an earlier Application without UI was
                    // seen.
                    var hasVisual = app.SelectSingleNode("uap:VisualElements", nsmgr) != null;
                    if (hasVisual)
                    {
                        return exeName; // best match: has UI (e.g. MyASUS.exe)
                    }
                    // The first Application with an Executable is remembered as the fallback for
                    // when none has VisualElements.
                    if (firstCandidate == null) firstCandidate = exeName;
                }
                return firstCandidate;
            }
            catch (Exception ex)
            {
                // IO, XML and XPath failures are logged as warnings and treated as 'no declared
                // executable'.
                Log.srvlog.Warn($"[TryReadMsixManifestExecutable] installLocation={installLocation}, exception: {ex.Message}");
                return null;
            }
        }

        /// <summary>Get friendly name from PE VersionInfo FileDescription (fallback to ProductName).</summary>
        private static string? GetNameFromFileVersionInfo(string exePath)
        {
            try
            {
                // GetVersionInfo reads the exe's version resource. An empty FileDescription falls
                // back to ProductName, which may itself be null or empty; the caller then keeps
                // its GUID-like name.
                var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                return !string.IsNullOrEmpty(vi.FileDescription) ? vi.FileDescription : vi.ProductName;
            }
            catch (Exception ex)
            {
                Log.srvlog.Warn($"[GetNameFromFileVersionInfo] exception for {exePath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Get MSIX package list (Name, FamilyName, InstallLocation, HasAppListEntry) for the current user, plus FamilyName to DisplayName map.</summary>
        private static (List<(string Name, string FamilyName, string? InstallLocation, bool HasAppListEntry)> PackageList, Dictionary<string, string> FamilyToDisplayName) GetMsixPackageList()
        {
            // Each tuple holds the package Id name, the family name, the install folder (null when
            // unreadable) and whether the package has app list entries.
            var list = new List<(string, string, string?, bool)>();
            // Keys ignore case, so lookups by family name match regardless of casing.
            var familyToDisplayName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Creating the manager or enumerating packages may throw; the outer catch then
                // returns whatever was gathered so far.
                var pm = new Windows.Management.Deployment.PackageManager();
                // Empty user SID = current user.
                var packages = pm.FindPackagesForUser(string.Empty);
                foreach (var package in packages)
                {
                    string? name, familyName, displayName, installLocation;
                    bool hasAppListEntry;
                    try
                    {
                        // Id and DisplayName are read together; if any of them throws, the package
                        // is skipped entirely, because it has no name or family to key on.
                        name = package.Id.Name;
                        familyName = package.Id.FamilyName;
                        displayName = package.DisplayName;
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Warn($"[GetMsixPackageList] Read package Id/DisplayName exception: {ex.Message}");
                        continue;
                    }
                    try
                    {
                        // An unreadable location is kept as null; the package still enters the
                        // list and is skipped later by the MSIX collector.
                        installLocation = package.InstalledLocation?.Path;
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Warn($"[GetMsixPackageList] Read InstalledLocation exception for {name}: {ex.Message}");
                        installLocation = null;
                    }
                    try
                    {
                        // Any app list entry sets the flag; zero entries mark the package as
                        // hidden from the app list.
                        hasAppListEntry = package.GetAppListEntries().Count > 0;
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Warn($"[GetMsixPackageList] GetAppListEntries exception for {name}: {ex.Message}");
                        // Failure defaults to true, so a package whose entries cannot be read is
                        // not treated as hidden by the system-path filter.
                        hasAppListEntry = true;
                    }

                    // Every readable package is listed, runtimes and system packages included; all
                    // filtering happens in the MSIX collector.
                    list.Add((name, familyName, installLocation, hasAppListEntry));
                    // Record package DisplayName (map by FamilyName); skip "ms-resource:..." unresolved resources
                    // and don't override already-recorded entries (first wins).
                    if (!string.IsNullOrEmpty(displayName) 
                        && !displayName.StartsWith(UnresolvedResourceNamePrefix, StringComparison.OrdinalIgnoreCase)
                        && !familyToDisplayName.ContainsKey(familyName))
                    {
                        // When several packages share a family name, the first usable DisplayName
                        // enumerated is kept.
                        familyToDisplayName[familyName] = displayName;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in setup or enumeration is logged, and the partial results are still
                // returned.
                Log.srvlog.Error($"[GetMsixPackageList] exception: {ex}");
            }
            return (list, familyToDisplayName);
        }

        /// <summary>From alias root find folder by family name and return main exe paths (exclude updater/uninstall/launcher).</summary>
        private static string[] FindMsixAliasExes(string aliasRoot, string packageFamilyName)
        {
            // The alias subfolder must be named exactly after the family name; a missing folder
            // yields an empty array.
            var aliasDir = Path.Combine(aliasRoot, packageFamilyName);
            if (!Directory.Exists(aliasDir)) return Array.Empty<string>();
            // Only top-level executables are considered, and helper names are removed by the same
            // rule the directory search uses.
            return Directory.GetFiles(aliasDir, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(p => !IsAuxiliaryExe(Path.GetFileNameWithoutExtension(p)))
                .ToArray();
        }

        /// <summary>Whether MSIX package is runtime/framework, not user-facing app (skip on ListApps)</summary>
        private static bool IsRuntimeMsixPackage(string packageName)
        {
            // The package name is lowercased with the invariant culture, so every entry in
            // s_runtimeMsixPrefixes must be written in lowercase to match.
            string lower = packageName.ToLowerInvariant();            
            foreach (var prefix in s_runtimeMsixPrefixes)
            {                
                // This is a prefix match: 'microsoft.vclibs' covers every version-suffixed
                // variant, such as 'Microsoft.VCLibs.140.00'.
                if (lower.StartsWith(prefix))
                {                    
                    return true;
                }
            }
            // Also exclude video/image/media extensions (often in Library)
            return lower.Contains("videoextension") || lower.Contains("imageextension") || lower.Contains("mediaextension") || lower.Contains("encodervideoextension");
        }

        // ---------- App Paths: read exe path from registry when Uninstall has no path ----------
        /// <summary>Enumerate HKLM/HKCU App Paths (@ default value). App Paths don't include icon; use same icon extraction as Uninstall.</summary>
        private static void CollectFromAppPaths(List<InstalledAppItem> result, List<string> allowedPaths, ExeDedupIndex dedup)
        {
            // The three keys mirror the Uninstall pass: 64-bit machine, 32-bit machine through
            // WOW6432Node, then the current user.
            var hives = new[]
            {
                (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"),
                (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths"),
                (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"),
            };
            foreach (var (hive, subKeyPath) in hives)
            {
                // The count before this key feeds the per-key 'Added' log line.
                var beforeCount = result.Count;
                // Each key has its own try: an exception from any entry ends the scan of that key
                // only, keeps the items already added and moves on to the next key.
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (var appPathsKey = baseKey.OpenSubKey(subKeyPath))
                    {
                        // The continue leaves both using blocks, disposing the keys, and goes to
                        // the next key, so no count line is logged for a missing key.
                        if (appPathsKey == null) continue;
                        foreach (var keyName in appPathsKey.GetSubKeyNames()) // e.g. "CrossTooth.exe", "AXPT_Manager.exe"
                        {
                            using (var subKey = appPathsKey.OpenSubKey(keyName))
                            {
                                if (subKey == null) continue;
                                // GetValue(null) reads the key's unnamed default value; a subkey
                                // named after an exe, such as 'CrossTooth.exe', holds that exe's
                                // path there.
                                var pathVal = subKey.GetValue(null) as string; // Default value = exe path
                                if (string.IsNullOrWhiteSpace(pathVal)) continue;
                                // Surrounding quotes are stripped first, then surrounding
                                // whitespace.
                                var exePath = pathVal.Trim('"').Trim();
                                // values may be "path,index" (icon index), strip it
                                if (!File.Exists(exePath))
                                {
                                    // Only when the raw value is not an existing file is a
                                    // trailing ',index' split off at the last comma. The split is
                                    // kept only when the tail is an integer and the head exists,
                                    // so 'C:\Tools\x.exe,0' becomes 'C:\Tools\x.exe'; any other
                                    // value is left as is and fails the check below.
                                    var commaIdx = exePath.LastIndexOf(',');
                                    if (commaIdx > 0)
                                    {
                                        var pathPart = exePath.Substring(0, commaIdx).Trim().Trim('"');
                                        var indexPart = exePath.Substring(commaIdx + 1).Trim();
                                        if (int.TryParse(indexPart, out _) && File.Exists(pathPart)) exePath = pathPart;
                                    }
                                }
                                // Values that are not .exe files, and files that do not exist, are
                                // skipped.
                                if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(exePath)) continue;
                                // Skip helper/update exe (same as other collectors) to avoid showing "launcher"/"update" entries
                                if (IsAuxiliaryExe(Path.GetFileNameWithoutExtension(exePath))) continue;
                                // Avoid duplicate exe with earlier uninstall/store/lnk results
                                if (dedup.Contains(exePath)) continue;

                                // Prefer exe's VersionInfo description; fall back to exe file name
                                string? localizedName = null;
                                try
                                {
                                    // FileDescription becomes the display name; the file name
                                    // without extension is used when the resource is missing,
                                    // empty or unreadable.
                                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                                    localizedName = vi.FileDescription;
                                }
                                catch(Exception ex)
                                {
                                    Log.srvlog.Warn($"[CollectFromAppPaths] FileVersionInfo.GetVersionInfo exception, ExecutablePath: {exePath}, exception: {ex}");
                                }
                                if (string.IsNullOrWhiteSpace(localizedName)) localizedName = Path.GetFileNameWithoutExtension(exePath);
                                // Exclude driver, update, runtime (component updates), etc.
                                if (IsIgnoredDisplayName(localizedName)) continue;
                                // Allowed is decided by exact path only, as in the Uninstall and
                                // Start Menu passes.
                                bool isAllowed = allowedPaths.Any(p => string.Equals(p, exePath, StringComparison.OrdinalIgnoreCase));
                                // Name and LocalizedName both get the derived name, unlike MSIX
                                // items, whose Name is the package Id name.
                                result.Add(
                                    new InstalledAppItem
                                    {
                                        Name = localizedName,
                                        LocalizedName = localizedName,
                                        ExecutablePath = exePath,
                                        IconImage = AppIconHelper.GetIconImage(exePath),
                                        IsAllowed = isAllowed
                                    });
                                dedup.Add(exePath);
                                Log.srvlog.Info($"[CollectFromAppPaths] Name: {localizedName}, LocalizedName: {localizedName}, ExecutablePath: {exePath}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.srvlog.Error($"[CollectFromAppPaths] Hive: {hive}, SubKeyPath: {subKeyPath}, exception: {ex}");
                }
                // This is logged after the try, so a key that failed part-way still reports what
                // it added.
                Log.srvlog.Info($"[CollectFromAppPaths] Hive: {hive}, SubKeyPath: {subKeyPath}, Count after (Added {result.Count - beforeCount}): {result.Count}");
            }
        }
    }
}
