/*
 * Reads the current user's location-consent setting from the registry, for packaged apps and for
 * non-packaged apps, and opens the location privacy settings page. The read returns true only for
 * a string value equal to "Allow", ignoring case. A missing key, a missing or non-string value, or
 * any exception gives false.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public static class LocationHelper
    {
        public static bool GetUserLocationConsent()
        {
            try
            {
                // 檢查用戶帳戶是否授予位置訪問權限
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location"))
                {
                    // A missing subkey leaves key null, so value is null and the result is false.
                    var value = key?.GetValue("Value") as string;
                    Log.srvlog.Debug("[Miracast P2P] Location Consent Value: " + value);

                    // For example, "allow" returns true, while "Deny" or null returns false.
                    return string.Equals(value, "Allow", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool GetUserLocationNonPackagedConsent()
        {
            try
            {
                // 檢查用戶帳戶是否授予位置訪問權限
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location\NonPackaged"))
                {
                    var value = key?.GetValue("Value") as string;
                    Log.srvlog.Debug("[Miracast P2P] Location NonPackaged Consent Value: " + value);
                    return string.Equals(value, "Allow", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        public static void OpenLocationSettings()
        {
            try
            {
                // UseShellExecute lets the shell resolve the ms-settings: URI, which is not an
                // executable path.
                Process.Start(new ProcessStartInfo("ms-settings:privacy-location")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to open settings is logged and not rethrown.
                Log.srvlog.Error("[Miracast P2P] OpenLocationSettings Exception: " + ex.Message);
            }
        }
    }
}
