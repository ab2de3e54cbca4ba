/*
 * Records and checks acceptance of the EULA alone through the registry, using the key path, value
 * name and newest version from Config. IsEulaAccepted looks at the machine-wide record first and
 * then at the current user's. EulaAccepted writes the newest version into the current user's hive
 * so later checks pass. EulaRegistryClear overwrites that per-user value with a fixed string
 * instead of deleting it.
 */
using LormeLix.Properties;
using Microsoft.Win32;
using System;
using WebRtc.NET.Utils;

namespace LormeLix.Service
{
    public class EULAManager
    {
        /// <summary>
        /// 用於判斷 EULA 的版本紀錄是否為最新，如為最新則不顯示 EULA。
        /// For judge the latest version of EULA, and do not popup EULA again.
        /// </summary>
        /// <returns></returns>
        public static string GetNewestEulaVersion()
        {           
            return "20230725";
        }

        /// <summary>
        /// 檢查使用者是否已經同意 EULA
        /// </summary>
        /// <returns></returns>
        public static bool IsEulaAccepted()
        {
            try
            {
                // 檢查電腦機碼中是否有EULA的紀錄。
                using (RegistryKey ekey = Registry.LocalMachine.OpenSubKey(Config.EULA_REGISTRY_PATH))
                {
                    // OpenSubKey returns null when the machine-wide key does not exist, so that
                    // case falls through to the per-user check. Both checks compare the stored and
                    // newest versions as integers, e.g. 200 >= 150 passes.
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
                // 再檢查使用者機碼中是否有 EULA 的紀錄。
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Config.EULA_REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        object command = key.GetValue(Config.EULA_VERSION_NAME);
                        if (command != null && 
                            (Int32.Parse(command.ToString()) >= Int32.Parse(Config.EULA_NEWEST_VERSION)))
                        {
                            Log.srvlog.Info("EULA version v" + Config.EULA_NEWEST_VERSION + " already exists in current user.");
                            return true;
                        }
                    }
                }

                Log.srvlog.Info("IsEulaAccepted: false");
                return false;
            }
            catch(Exception ex)
            {
                // A non-numeric stored value or a registry access error lands here, and the EULA
                // is reported as not accepted.
                Log.srvlog.Info("Exception during accessing EULA version.");
                Log.srvlog.Info(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 紀錄 EULA 閱覽
        /// </summary>
        public void EulaAccepted()
        {
            try
            {
                using (RegistryKey eulakey = Registry.CurrentUser.CreateSubKey(Config.EULA_REGISTRY_PATH))
                {
                    if (eulakey != null)
                    {
                        object currentEulaVersion = eulakey.GetValue(Config.EULA_VERSION_NAME);

                        Log.srvlog.Info(string.Format("EULA currentEulaVersion:{0}", currentEulaVersion));

                        Log.srvlog.Info("EULA Config.EULA_NEWEST_VERSION:" + Config.EULA_NEWEST_VERSION);

                        // These log lines parse the stored and newest versions as integers before
                        // the comparison does. A non-integer value therefore throws here and
                        // nothing is written.
                        if (currentEulaVersion != null)
                            Log.srvlog.Info(string.Format("EULA float.Parse(currentEulaVersion.ToString()):{0}", Int32.Parse(currentEulaVersion.ToString())));

                        Log.srvlog.Info(string.Format("EULA float.Parse(Util.EULA_NEWEST_VERSION):{0}", Int32.Parse(Config.EULA_NEWEST_VERSION)));

                        // Rewrites on any difference, so a stored number above the newest one is
                        // also replaced; an equal value is kept as is.
                        if (currentEulaVersion == null || Int32.Parse(currentEulaVersion.ToString()) != Int32.Parse(Config.EULA_NEWEST_VERSION))
                        {
                            eulakey.SetValue(Config.EULA_VERSION_NAME, Config.EULA_NEWEST_VERSION, RegistryValueKind.String);
                            Log.srvlog.Info("EULA version key is set: " + Config.EULA_NEWEST_VERSION);
                        }
                    }
                    else
                    {
                        Log.srvlog.Error("Could not create the EULA registry path.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("Could not write to the registry: " + ex.Message);
            }
        }

        /// <summary>
        /// Clear EULA reading record
        /// </summary>
        public void EulaRegistryClear()
        {
            try
            {
                using (RegistryKey eulakey = Registry.CurrentUser.CreateSubKey(Config.EULA_REGISTRY_PATH))
                {
                    if (eulakey != null)
                    {
                        // Overwriting rather than deleting keeps the value present, so
                        // IsEulaAccepted compares this fixed string against the newest version on
                        // the next check.
                        eulakey.SetValue(Config.EULA_VERSION_NAME, "19991231", RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("Could not clear the registry: " + ex.Message);
            }
        }
    }
}
