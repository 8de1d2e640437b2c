/*
 * Wires view-only behaviour for the main window: the info list follows newly added log lines, and
 * the scan interval box selects its text on focus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MobileDeviceManager.ViewModels;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MobileDeviceManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Must run first, because InfoLV and its ItemsSource exist only after the XAML loads;
            // the cast below assumes that source implements INotifyCollectionChanged.
            InitializeComponent();
            (InfoLV.ItemsSource as INotifyCollectionChanged).CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // On every add, scroll to the last item so the newest appended log line stays
                    // visible.
                    InfoLV.ScrollIntoView(InfoLV.Items[InfoLV.Items.Count - 1]);
                }
            };

        }

        /// <summary>
        /// Selecting all text on focus lets a typed value replace the interval instead of appending
        /// to it.
        /// </summary>
        private void AutoScanIntervalTB_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        private void InfoLV_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            Debug.WriteLine("testing");
        }
    }
}
