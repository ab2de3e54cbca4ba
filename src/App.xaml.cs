using LormeLix.Service;
using LormeLix.View;
using FFmpeg.AutoGen;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using Windows.System;
using WebRtc.NET.Utils;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Security;
using Windows.UI.Composition;

namespace LormeLix
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public class App : Application
    {
        private DispatcherQueueController _controller;

        private static Mutex _mutex;

        private bool _contentLoaded;

        NotifyIcon _notifyIcon = new NotifyIcon();
        ConsentsManager _consentsManager = new ConsentsManager();

        public App() : base()
        {
            _controller = CoreMessagingHelper.CreateDispatcherQueueControllerForCurrentThread();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, argu) =>
            {
                Log.srvlog.Error("[Unhandled Exception]");
                var ex = (Exception)argu.ExceptionObject;
                new Thread(() =>
                {
                    Log.srvlog.Error(ex.ToString());
                }
                ) { CurrentUICulture = new CultureInfo("en-US") }.Start();
            };
            Log.srvlog.Debug($"App Version: {Assembly.GetExecutingAssembly().FullName.Split(',')[1].Split('=')[1]}");

            var d3d = new Direct3D11Service();
            if (d3d.Init())
            {
                d3d.Dispose();
            }
            else
            {
                var gpuPreference = LormeLix.Properties.Settings.Default.GpuPreference;
                if (gpuPreference > 2)
                {
                    Log.srvlog.Debug("All GpuPreferences are fail.");
                    Config.IsDirect3D11Available = false;
                    LormeLix.Properties.Settings.Default.GpuPreference = 0;
                    LormeLix.Properties.Settings.Default.Save();
                }
                else
                {
                    Log.srvlog.Debug("Try to set GpuPreference in registry");
                    RegistryKey rKey;
                    rKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences");
                    Log.srvlog.Debug($"Set value: GpuPreference={gpuPreference};");
                    rKey.SetValue(Environment.ProcessPath, $"GpuPreference={gpuPreference};", RegistryValueKind.String);
                    LormeLix.Properties.Settings.Default.GpuPreference += 1;
                    LormeLix.Properties.Settings.Default.Save();
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath));
                    Current.Shutdown();
                    return;
                }
            }


            Log.srvlog.Info($"IsRunningAsAdministrator: {Util.IsRunningAsAdministrator()}");
            //check if app is run as Administrator
            if (Util.IsRunningAsAdministrator())
            {
                RunAdminTasks();
            }

            var isNewGetHandle = true;
            _mutex = new Mutex(true, "InstaShare2App", out isNewGetHandle);
            if (!isNewGetHandle)
            {
                Log.srvlog.Info("Already exist app, show current app.");
                Util.PostMessage((IntPtr)0xffff, Util.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);

                Current.Shutdown();
                return;
            }

            // Extract the dlls required for hooking (if they don't already exist)
            HookDllLoader.Extract();

            // Set FFmpeg.Autogen path
            ffmpeg.RootPath = "ffmpeg\\x86_64";

            new MainWindow();
            CheckConsents();
        }

        private void CheckConsents()
        {
            if (Config.EULA_ACCEPTED == false)
            {
                string fileName = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Library", "License", "eula_en.html");
                Consents eulaConsents = new Consents("EULA", fileName, true, false, false);
                var eulaResult = eulaConsents.ShowDialog();
                if (eulaResult == true)
                {
                    Log.srvlog.Info("Eula DialogResult true");
                    _consentsManager.ReadDocument(ConsentsManager.ConsentsDocumentType.EULA);
                    WebService.CheckVersion();
                    ServiceTerms();
                }
                else if (eulaResult == false)
                {
                    Log.srvlog.Info("Eula DialogResult false");
                    Process.GetCurrentProcess().Kill();
                }
            }
            else
            {
                WebService.CheckVersion();
                ServiceTerms();
            }
        }

        private void ServiceTerms()
        {
            if (Config.TERMS_OF_SERVICE_READ == false)
            {
                string fileName = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Library", "License", "termsOfService_en.html");
                Consents termsConsents = new Consents("Service & Terms", fileName, "OK", true, false);
                var termsResult = termsConsents.ShowDialog();
                if (termsResult == true)
                {
                    Log.srvlog.Info("terms DialogResult true");
                    _consentsManager.ReadDocument(ConsentsManager.ConsentsDocumentType.TermsOfService);
                    PrivacyPolicy();
                }
                else if (termsResult == false)
                {
                    Log.srvlog.Info("terms DialogResult false");
                    Process.GetCurrentProcess().Kill();
                }
            }
            else
            {
                PrivacyPolicy();
            }
        }
        private void PrivacyPolicy()
        {
            if (Config.PRIVACY_POLICY_READ == false)
            {
                string fileName = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Library", "License", "privacyPolicy_en.html");
                Consents privacyConsents = new Consents("Privacy & Policy", fileName, true, false, false);
                var privacyResult = privacyConsents.ShowDialog();
                if (privacyResult == true)
                {
                    Log.srvlog.Info("Privacy DialogResult true");
                    _consentsManager.ReadDocument(ConsentsManager.ConsentsDocumentType.PrivacyPolicy);
                    _consentsManager.SetPrivacyAgree(true);
                }
                else if (privacyResult == false)
                {
                    Log.srvlog.Info("Privacy DialogResult false");
                    _consentsManager.ReadDocument(ConsentsManager.ConsentsDocumentType.PrivacyPolicy);
                    _consentsManager.SetPrivacyAgree(false);
                }
            }

            ((MainWindow)Current.MainWindow).Show();
            _notifyIcon.Init();
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;

            this.Startup += new System.Windows.StartupEventHandler(this.Application_Startup);

            System.Uri resourceLocater = new System.Uri("/LormeLix;component/app.xaml", System.UriKind.Relative);

            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [STAThread]
        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var app = new LormeLix.App();
            app.InitializeComponent();
            app.Run();
        }

        private void RunAdminTasks()
        {
            string currentFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string currentFolder = System.IO.Path.GetDirectoryName(currentFilePath);
            string targetPath = Path.Combine(currentFolder, "AdminTasks.exe");
            Log.srvlog.Debug("AdminTasks.exe path: " + targetPath);
            if (File.Exists(targetPath))
            {
                Log.srvlog.Debug("Run AdminTasks.exe");

                var adminTasksStartInfo = new ProcessStartInfo()
                {
                    FileName = targetPath,
                    UseShellExecute = true,
                    Verb = "runas",
                };
                var process = Process.Start(adminTasksStartInfo);
                process.WaitForExit();

            }
            else
            {
                Log.srvlog.Debug("AdminTasks.exe does not exist");
            }
        }
    }
}
