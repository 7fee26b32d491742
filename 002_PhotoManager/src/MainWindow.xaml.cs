/*
 * Main window of the photo catalogue. On load it creates or upgrades the database, opens the
 * catalogue's context and starts receiving change notifications. Synchronize runs a
 * DirectoryWalker on a BackgroundWorker, queues notified paths that arrive while it runs, and
 * reloads the context when changes were found. Dialogs are given the same context, so a reload
 * asked for while one is open is deferred through dialogOpen and catalogueChanged until it closes.
 * Closing asks the sync to stop, stops the receiver and disposes ExifTool and the context.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CyvaRia;
using PhotoTools;

namespace PhotoManager
{
    /// <summary>
    /// The program's start: the watched folders and their photos, and a command for each tool.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One ExifTool wrapper is shared by the program. A null path looks for exiftool beside the
        /// program, then on PATH.
        /// </summary>
        public static readonly ExifToolWrapper ExifTool = new ExifToolWrapper(null, false);

        private readonly DirectoryList directories = new DirectoryList();
        private readonly ChangeNotificationReceiver receiver = new ChangeNotificationReceiver();
        private PhotoManagerEntities pmEnt;
        private BackgroundWorker worker;
        /// <summary>
        /// Paths notified while a sync runs, merged into one set and synchronized when that run
        /// ends; null when none are waiting.
        /// </summary>
        private FileList pendingNotified;
        private bool dialogOpen;
        private bool catalogueChanged;

        public MainWindow()
        {
            InitializeComponent();
            folders.ItemsSource = directories;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The database file must exist in its current layout before the context opens it.
            if (System.IO.File.Exists(App.DbPath))
            {
                CreateDB.Upgrade(App.DbPath);
            }
            else
            {
                CreateDB.Create(App.DbPath);
            }

            OpenCatalogue();
            // The notification arrives on the pipe's thread; its paths, one per line, are synchronized on this one.
            receiver.NotificationArrived = paths => Dispatcher.BeginInvoke(new Action(() =>
                Synchronize(new FileList(paths.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)))));
            receiver.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // CancelAsync only asks the walker to stop; closing does not wait for it.
            worker?.CancelAsync();
            receiver.Stop();
            ExifTool.Dispose();
            pmEnt?.Dispose();
        }

        private void OpenCatalogue()
        {
            pmEnt?.Dispose();
            pmEnt = new PhotoManagerEntities();
            pmEnt.BuildCache();
        }

        private void ReloadCatalogue()
        {
            // Cleared first, so that a later dialog close does not reload again for a change
            // already applied.
            catalogueChanged = false;
            OpenCatalogue();
            ShowPhotos(null, null);
        }

        /// <summary>
        /// Shows a dialog that works on the catalogue's context; a reload that a sync asked for meanwhile runs once it closes.
        /// </summary>
        private void ShowCatalogueDialog(Window dialog)
        {
            dialog.Owner = this;
            dialogOpen = true;
            dialog.ShowDialog();
            dialogOpen = false;
            if (catalogueChanged)
            {
                ReloadCatalogue();
            }
        }

        private void ShowPhotos(object sender, RoutedEventArgs e)
        {
            // SelectedItem is null when no folder is chosen; the list is built anew on each call.
            photos.ItemsSource = new PhotoCollection(folders.SelectedItem as string, recursive.IsChecked.GetValueOrDefault());
        }

        /// <summary>
        /// Synchronizes the watched folders with the catalogue in the background, or only the files listed;
        /// files notified during a run are synchronized after it.
        /// </summary>
        private void Synchronize(FileList limitTo = null)
        {
            // During a run, a notified list joins pendingNotified, while a full sync asked for
            // then is dropped, not queued. For example, notifications of a.jpg and then b.jpg
            // during a run give one later run over both files.
            if (worker != null && worker.IsBusy)
            {
                if (limitTo != null)
                {
                    pendingNotified = pendingNotified ?? new FileList();
                    pendingNotified.UnionWith(limitTo);
                }

                return;
            }

            // A new worker is made for each run, so the handlers of an earlier run never fire
            // again.
            worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            var walker = new DirectoryWalker(worker, directories, limitTo);
            worker.DoWork += (s, e) => walker.Synchronize();
            worker.ProgressChanged += (s, e) =>
            {
                // Only reports whose state starts with "progress:" reach the status bar:
                // "progress:12/40" shows "12/40".
                if (e.UserState is string key && key.StartsWith("progress:"))
                {
                    status.Text = key.Substring("progress:".Length);
                }
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                // Runs on this window's thread, where the worker was started, so it may touch the
                // controls and start the next run.
                walker.Dispose();
                cancelSync.Visibility = Visibility.Collapsed;
                status.Text = walker.SyncCompleted ? "Synchronized" : "Synchronization stopped";
                if (e.Error != null)
                {
                    Alerts.Error(e.Error);
                }

                if (walker.ChangesFound)
                {
                    // An open dialog still uses the catalogue's context: the reload waits until it closes.
                    catalogueChanged = true;
                    if (!dialogOpen)
                    {
                        ReloadCatalogue();
                    }
                }

                if (pendingNotified != null)
                {
                    // Handed over and cleared before the call, so notifications that arrive during
                    // the next run gather in a new set.
                    var notified = pendingNotified;
                    pendingNotified = null;
                    Synchronize(notified);
                }
            };
            cancelSync.Visibility = Visibility.Visible;
            worker.RunWorkerAsync();
        }

        private void cancelSync_Click(object sender, RoutedEventArgs e)
        {
            worker?.CancelAsync();
        }

        private void folders_Click(object sender, RoutedEventArgs e)
        {
            // A full sync follows only when the dialog returns true.
            if (new EditDirectoryList(directories) { Owner = this }.ShowDialog() == true)
            {
                Synchronize();
            }
        }

        private void synchronize_Click(object sender, RoutedEventArgs e)
        {
            Synchronize();
        }

        private void properties_Click(object sender, RoutedEventArgs e)
        {
            var selected = photos.SelectedItems.Cast<PhotoThumbnail>().Select(x => x.Path).ToList();
            if (selected.Count == 1)
            {
                // FindFile gives null for a path that is not yet in the catalogue.
                File file = pmEnt.FindFile(selected[0]);
                if (file == null)
                {
                    Alerts.Warning("The photo is not in the catalogue yet: synchronize first");
                    return;
                }

                ShowCatalogueDialog(new EditFileProperties(pmEnt, file));
            }
            else if (selected.Count > 1)
            {
                // Every selected photo must be catalogued before the list dialog opens.
                if (selected.Any(x => pmEnt.FindFile(x) == null))
                {
                    Alerts.Warning("Some of the photos are not in the catalogue yet: synchronize first");
                    return;
                }

                ShowCatalogueDialog(new EditListProperties(pmEnt, new FileList(selected)));
            }
        }

        private void faces_Click(object sender, RoutedEventArgs e)
        {
            ShowCatalogueDialog(new FaceManager(pmEnt));
        }

        private void taggingTool_Click(object sender, RoutedEventArgs e)
        {
            ShowCatalogueDialog(new TaggingTool(pmEnt));
        }

        private void duplicates_Click(object sender, RoutedEventArgs e)
        {
            ShowCatalogueDialog(new ViewDuplicateFiles(pmEnt));
        }

        private void cleanup_Click(object sender, RoutedEventArgs e)
        {
            if (worker != null && worker.IsBusy)
            {
                Alerts.Warning("A synchronization is running: clean up the catalogue after it");
                return;
            }

            // Cleanup works on the database file by its path, so the open context's cache is
            // rebuilt afterwards.
            CreateDB.Cleanup(App.DbPath, true);
            pmEnt.BuildCache();
            status.Text = "Catalogue cleaned up";
        }
    }
}
