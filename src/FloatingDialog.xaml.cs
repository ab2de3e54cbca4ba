/*
 * Lists the devices in the collection passed by the caller, binding to that same instance so the
 * caller's later changes show up. Clicking a device switches the main window's ServiceManager to
 * "floating" control mode and has it send a host refresh for that device's IP, name and uid. The
 * dialog then closes with DialogResult true, while Back closes it with false.
 */
using LormeLix.Properties;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static LormeLix.MainWindow;

namespace LormeLix
{
    public partial class FloatingDialog : WindowNotifier
    {
        public ObservableCollection<ControlDeviceInfo> DeviceList { get; set; }
        /// <summary>
        /// FloatingDialog Constructor
        /// </summary>
        public FloatingDialog(ObservableCollection<ControlDeviceInfo> deviceList)
        {
            InitializeComponent();
            this.DataContext = this;
            DeviceList = deviceList;
        }

        private void GridDevice_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // cast DataContext to the clicked device
            var context = (sender as FrameworkElement).DataContext as ControlDeviceInfo;
            // The ServiceManager is reached through the main window's DataContext, so the main
            // window must already be bound to it.
            var manager = (Application.Current.MainWindow as MainWindow).DataContext as ServiceManager;
            manager.ControlMode = "floating";
            // The current SupportMode is passed through unchanged, and only the control mode is
            // set here.
            manager.SendHostRefreshMode(manager.SupportMode, context.IP, context.Name, context.Uid);
            // close the dialog when the device has been clicked
            this.DialogResult = true;
        }

        private void ButtonBack_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
