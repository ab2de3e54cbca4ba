/*
 * Tracks whether the user has accepted each consent document by storing version strings under
 * registry keys named in Config and comparing them with the newest versions there. ReadDocument
 * writes the newest version for a document into the current user's hive, after which IsAccepted
 * reports true for it. For the EULA, a high enough machine-wide value also counts. Version strings
 * are compared as yyyyMMdd dates in the per-user check and as integers elsewhere. A separate flag
 * for skipping the privacy prompt lives in application settings rather than the registry.
 */
using LormeLix.Properties;
using Microsoft.Win32;
using System;
using System.Globalization;
using WebRtc.NET.Utils;

namespace LormeLix.Service
{
    public class ConsentsManager
    {
        /// <summary>
        /// 用於判斷各同意書的版本紀錄是否為最新，如為最新則不顯示。
        /// For judge the latest version of the consent, and do not popup the document again.
        /// </summary>
        /// <param name="type">EULA、Terms、Privacy</param>
        /// <returns>The newest consents document version.</returns>
        public static string GetNewestVersion(string type)
        {
            // Every branch, including default for an unrecognised name, returns the same version
            // string, so the type argument does not change the result.
            switch (type)
            {
                case "EULA":
                    return "20250902";
                case "Terms":
                    return "20250902";
                case "Privacy":
                    return "20250902";
                default:
                    return "20250902";
            }
        }

        /// <summary>
        /// 同意書類型
        /// </summary>
        public enum ConsentsDocumentType
        {
            /// <summary>
            /// EULA
            /// </summary>
            EULA,
            /// <summary>
            /// Terms Of Service
            /// </summary>
            TermsOfService,
            /// <summary>
            /// 隱私權政策
            /// Privacy Policy
            /// </summary>
            PrivacyPolicy
        }

        /// <summary>
        /// 檢查使用者是否已經同意同意書。
        /// </summary>
        /// <returns>在登錄檔中能找到指定的同意書版本及相同的版本號碼。</returns>
        public static bool IsAccepted(ConsentsDocumentType docType)
        {
            var registryPath = string.Empty;
            var registryValue = string.Empty;
            var newestVersion = string.Empty;
            // Selects the registry key, value name and newest version for the document. An enum
            // value outside the three members makes the document count as not accepted.
            switch (docType)
            {
                case ConsentsDocumentType.EULA:
                    registryPath = Config.EULA_REGISTRY_PATH;
                    registryValue = Config.EULA_VERSION_NAME;
                    newestVersion = Config.EULA_NEWEST_VERSION;
                    break;
                case ConsentsDocumentType.TermsOfService:
                    registryPath = Config.TERMS_OF_SERVICE_PATH;
                    registryValue = Config.TERMS_OF_SERVICE_VERSION_NAME;
                    newestVersion = Config.TERMS_OF_SERVICE_NEWEST_VERSION;
                    break;
                case ConsentsDocumentType.PrivacyPolicy:
                    registryPath = Config.PRIVACY_POLICY_PATH;
                    registryValue = Config.PRIVACY_POLICY_VERSION_NAME;
                    newestVersion = Config.PRIVACY_POLICY_NEWEST_VERSION;
                    break;
                default:
                    return false;
            }
            try
            {
                // 檢查電腦機碼中是否有EULA的紀錄。
                if (docType == ConsentsDocumentType.EULA)
                {
                    // The machine-wide record is only read here. OpenSubKey yields null when the
                    // key is absent. The stored value passes when its integer form is at least the
                    // newest version, e.g. 200 against 150. A non-numeric value makes Int32.Parse
                    // throw, and the catch turns that into false without trying the per-user
                    // record.
                    using (RegistryKey ekey = Registry.LocalMachine.OpenSubKey(Config.EULA_REGISTRY_PATH))
                    {
                        if (ekey != null)
                        {
                            object command = ekey.GetValue(Config.EULA_VERSION_NAME);
                            if (command != null &&
                                (Int32.Parse(command.ToString()) >= (Int32.Parse(Config.EULA_NEWEST_VERSION))))
                            {
                                Log.srvlog.Info("EULA version v" + Config.EULA_NEWEST_VERSION + " already exists in local machine.");
                                return true;
                            }
                        }
                    }
                }
                // 再檢查使用者機碼中是否有該同意書的紀錄。
                var currentVersion = Registry.CurrentUser.CreateSubKey(registryPath).GetValue(registryValue);
                if (currentVersion != null)
                {
                    // Both strings must match yyyyMMdd exactly; a stored value in any other form
                    // throws FormatException and the document is treated as not accepted. A stored
                    // version equal to or later than the newest passes.
                    DateTime current = DateTime.ParseExact(currentVersion.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture);
                    DateTime latest = DateTime.ParseExact(newestVersion, "yyyyMMdd", CultureInfo.InvariantCulture);

                    if (current >= latest)
                    {
                        Log.srvlog.Info(string.Format("Latest {0} version v{1} already exists.", docType, currentVersion.ToString()));
                        return true;
                    }
                    else
                    {
                        Log.srvlog.Info(string.Format("A newer {0} version v{1} is installing.", docType, newestVersion));
                    }
                }
                else
                {
                    Log.srvlog.Info(string.Format("current {0} version not exists.", docType));
                }
                return false;
            }
            catch (Exception)
            {
                // Any registry or parse failure is logged and reported as not accepted.
                Log.srvlog.Info(string.Format("Exception during accessing {0} version.", docType));
                return false;
            }
        }

        /// <summary>
        /// 紀錄同意書閱覽
        /// </summary>
        public void ReadDocument(ConsentsDocumentType docType)
        {
            // Uses the same per-document mapping as IsAccepted, so a value written here is the one
            // IsAccepted reads back. Unknown enum values write nothing.
            var registryPath = string.Empty;
            var registryValue = string.Empty;
            var newestVersion = string.Empty;
            switch (docType)
            {
                case ConsentsDocumentType.EULA:
                    registryPath = Config.EULA_REGISTRY_PATH;
                    registryValue = Config.EULA_VERSION_NAME;
                    newestVersion = Config.EULA_NEWEST_VERSION;
                    break;
                case ConsentsDocumentType.TermsOfService:
                    registryPath = Config.TERMS_OF_SERVICE_PATH;
                    registryValue = Config.TERMS_OF_SERVICE_VERSION_NAME;
                    newestVersion = Config.TERMS_OF_SERVICE_NEWEST_VERSION;
                    break;
                case ConsentsDocumentType.PrivacyPolicy:
                    registryPath = Config.PRIVACY_POLICY_PATH;
                    registryValue = Config.PRIVACY_POLICY_VERSION_NAME;
                    newestVersion = Config.PRIVACY_POLICY_NEWEST_VERSION;
                    break;
                default:
                    return;
            }
                        
            try
            {
                using (var eulakey = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (eulakey != null)
                    {
                        var currentEulaVersion = eulakey.GetValue(registryValue);

                        Log.srvlog.Info(string.Format("{0} currentVersion:{1}", docType, currentEulaVersion));

                        Log.srvlog.Info(string.Format("{0} NEWEST_VERSION:{1}", docType, newestVersion));

                        // The test is inequality, not less-than: a missing value or any different
                        // number, higher or lower, is replaced with the newest version, while an
                        // equal one is left untouched. A stored value that is not an integer makes
                        // Int32.Parse throw, so nothing is written and the catch logs it.
                        if (currentEulaVersion == null || Int32.Parse(currentEulaVersion.ToString()) != Int32.Parse(newestVersion))
                        {
                            // Stored as a string value, which IsAccepted reads back through
                            // ToString before its yyyyMMdd parse.
                            eulakey.SetValue(registryValue, newestVersion, RegistryValueKind.String);
                            Log.srvlog.Info(string.Format("{0} version key is set: {1}", docType, newestVersion));
                        }
                    }
                    else
                    {
                        Log.srvlog.Error(string.Format("Could not create the {0} registry path.", docType));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error(string.Format("Could not write to the {0} registry: {1}", docType, ex.Message));
            }
        }

        /// <summary>
        /// 檢查使用者是否已經同意隱私權政策，例外為有勾選不再顯示跳過隱私權政策提示
        /// 沒有勾選不再顯示跳過隱私權政策提示，即預設為第一次登入/跳出來會顯示隱私權政策
        /// </summary>
        /// <returns></returns>
        public static bool IsPrivacyAgreed()
        {
            // Reads the flag from application settings, not the registry, so it is independent of
            // the privacy policy version recorded by ReadDocument.
            return Settings.Default.IsAgreedPrivayPolicy;
        }

        /// <summary>
        /// 儲存使用者是否勾選不再顯示隱私權政策跳過隱私權政策提示
        /// </summary>
        /// <param name="isAgree"></param>
        public void SetPrivacyAgree(bool isAgree)
        {
            Settings.Default.IsAgreedPrivayPolicy = isAgree;
            // Save persists the change immediately; without it the new value would last only for
            // the current run.
            Settings.Default.Save();
        }
    }
}
