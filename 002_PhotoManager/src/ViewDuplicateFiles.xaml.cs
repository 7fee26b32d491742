/*
 * Window listing groups of catalogued files that share a Crc hash, with each group shown as full
 * paths. DuplicateCount holds the number of groups, not the number of files. Clicking a path
 * either opens the file or shows it selected in Explorer, depending on the open checkbox.
 */
namespace PhotoManager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Navigation;
    using Alerts = CyvaRia.Alerts;

    /// <summary>
    /// Interaction logic for ViewDuplicateFiles.xaml
    /// </summary>
    public partial class ViewDuplicateFiles
    {
        public int DuplicateCount { get; private set; }

        public ViewDuplicateFiles(PhotoManagerEntities pmEnt)
        {
            InitializeComponent();

            List<List<string>> items = new List<List<string>>();

            // Only hashes held by two or more files form a group; e.g. three copies of one image
            // give one group of three paths.
            foreach (var g in pmEnt.Files.GroupBy(x => x.Crc).Where(g => g.Count() > 1))
            {
                items.Add(g.Select(pmEnt.GetFullPath).ToList());
            }

            this.DuplicateCount = items.Count;

            this.list.ItemsSource = items;

            this.DataContext = this;
        }

        void close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                if (this.open.IsChecked.GetValueOrDefault())
                {
                    Process.Start(e.Uri.ToString());
                }
                else
                {
                    // Explorer's /Select switch opens the containing folder with the file
                    // highlighted.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/Select, \"" + e.Uri + "\""));
                }
            }
            catch (Exception ex)
            {
                Alerts.Error(ex);
            }
        }
    }
}
