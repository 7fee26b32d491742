/*
 * Dialog for editing the list of watched folders. Folders are added through a folder picker or
 * removed after a confirmation, and the caller can read what changed from Added and Deleted. OK
 * saves the list only when something changed and returns that as the dialog result. Cancel reloads
 * the list to undo edits, which were made in place.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;


namespace PhotoManager
{
	/// <summary>
	/// Interaction logic for EditDirectoryList.xaml
	/// </summary>
	public partial class EditDirectoryList : Window
	{
        /// <summary>
        /// Set by any add or remove; it decides whether OK saves and whether Cancel reloads.
        /// </summary>
        private bool change = false;
        public List<string> Added { get; }
        public List<string> Deleted { get; }
        private readonly DirectoryList directoryList;

		/// <summary>
		/// The list is bound directly, so edits change the caller's DirectoryList at once.
		/// </summary>
		public EditDirectoryList(DirectoryList dl)
		{
			this.InitializeComponent();
            this.Added = new List<string>();
            this.Deleted = new List<string>();
            this.directoryList = dl;
            this.dirList.ItemsSource = directoryList;
            this.DataContext = this;
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            this.RemoveFromList();
        }

        private void RemoveFromList()
        {
            int sel = dirList.SelectedIndex;
            // With no selection there is nothing to remove.
            if (sel < 0) { return; }
            if (CyvaRia.Alerts.Ask($"Are you sure you want to remove folder '{directoryList[sel]}' from PhotoManager? (the folder and its contents are not affected in any way)"))
            {
                // The selection is cleared before the removal and then moved to the previous
                // entry; after the first entry is removed this is -1, meaning no selection.
                dirList.SelectedIndex = -1;
                Deleted.Add(directoryList[sel]);
                directoryList.RemoveAt(sel);
                dirList.SelectedIndex = sel - 1;     // position at prev
                change = true;
            }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            if (change) { directoryList.Save(); }
            DialogResult = change;
            Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            // Reloading undoes the in-place edits, but Added and Deleted still hold what was done.
            if (change) { directoryList.Load(); }
            DialogResult = false;
            Close();
        }

        private void explore_Click(object sender, RoutedEventArgs e)
        {
            if (dirList.SelectedItem == null) { return; }
            // Opens the selected folder with the shell's default handler.
            System.Diagnostics.Process.Start(dirList.SelectedItem.ToString());
        }

        private void add_Click(object sender, RoutedEventArgs e)
        {
            var fb = new FolderBrowserDialog();
            if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A folder that is already listed is ignored and does not count as a change.
                if (!directoryList.Contains(fb.SelectedPath))
                {
                    directoryList.Add(fb.SelectedPath);
                    Added.Add(fb.SelectedPath);
                    change = true;
                }
            }
            fb.Dispose();
        }

	}
}
