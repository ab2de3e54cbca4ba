/*
 * Keeps a newest-first list of pairing codes that is loaded from application settings when the
 * dialog is built and saved back to settings on every Record call. The grid height is tied to the
 * list size, at 36 units per row plus one. Record also hands the list to the main window's
 * ServiceManager. Clicking a code button puts that code into the main window's combo box text and
 * closes the dialog.
 */
using LormeLix.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LormeLix
{
    /// <summary>
    /// ConnectRecordDialog.xaml 的互動邏輯
    /// </summary>
    public partial class ConnectRecordDialog : WindowNotifier
    {
        public ConnectRecordDialog()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against the dialog itself, so ParingCodeList and
            // DataGridHeight are the bound sources.
            this.DataContext = this;
            ParingCodeList = new ObservableCollection<ParingCode>();
            // With no stored list, an empty collection is created and DataGridHeight keeps its
            // default of 0.
            if (LormeLix.Properties.Settings.Default.ParingCodeList == null)
            {
                LormeLix.Properties.Settings.Default.ParingCodeList = new StringCollection();
            }
            else
            {
                foreach (string s in LormeLix.Properties.Settings.Default.ParingCodeList)
                {
                    ParingCodeList.Add(new ParingCode() { Value = s });
                }
                // Example: three stored codes give 3 * 36 + 1 = 109.
                DataGridHeight = ParingCodeList.Count * RowHeight + 1;
            }
        }

        /// <summary>
        /// Paring Code List
        /// </summary>
        public ObservableCollection<ParingCode> ParingCodeList { get; set; }

        /// <summary>
        /// Data grid area height
        /// </summary>
        public int DataGridHeight
        {
            get { return _dataGridHeight; }
            set { SetField(ref _dataGridHeight, value); }
        }

        /// <summary>
        /// Height of one grid row, used in both height calculations so the grid fits the listed
        /// codes exactly.
        /// </summary>
        const int RowHeight = 36;
        private int _dataGridHeight;

        /// <summary>
        /// Record paring code and insert into the paring code list
        /// </summary>
        /// <param name="code"></param>
        public void Record(string code)
        {
            // A code that is already listed moves to the top instead of being added twice, and the
            // other codes keep their order.
            if (ParingCodeList.Select(x => x.Value).Contains(code))
            {
                ParingCode item = ParingCodeList.Where(x => x.Value == code).First();
                ParingCodeList.Move(ParingCodeList.IndexOf(item), 0);
            }
            else
            {
                // When exactly five codes are held, the oldest (last) is dropped before the new
                // one goes in at index 0, so a sixth distinct code evicts the bottom entry.
                if (ParingCodeList.Count == 5)
                {
                    ParingCodeList.RemoveAt(ParingCodeList.Count - 1);
                }
                ParingCodeList.Insert(0, new ParingCode() { Value = code });
            }
            DataGridHeight = ParingCodeList.Count * RowHeight + 1;

            // A fresh StringCollection replaces the stored one and is filled in list order, so the
            // saved order is newest first; Save then persists it.
            LormeLix.Properties.Settings.Default.ParingCodeList = new StringCollection();
            foreach (var item in ParingCodeList)
            {
                LormeLix.Properties.Settings.Default.ParingCodeList.Add(item.Value);
            }
            LormeLix.Properties.Settings.Default.Save();
            // Notify main window the record is refreshed;
            ((Application.Current.MainWindow as MainWindow).DataContext as ServiceManager).ParingCodeList = ParingCodeList;
        }

        private void ButtonParingCode_Click(object sender, RoutedEventArgs e)
        {
            // Each code button's DataContext is the ParingCode row it was generated for.
            ParingCode code = (sender as Button).DataContext as ParingCode;

            (Application.Current.MainWindow as MainWindow).ParingCodeComboBox.Text = code.Value;
            this.Close();
        }

        private void ButtonBack_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
