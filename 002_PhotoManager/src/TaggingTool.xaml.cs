/*
 * Dialog that creates tags and applies the chosen tags to catalogued images found in a folder.
 * Each file under the folder is hashed with MD5, and the stored File whose Crc equals the Base64
 * hash has the selected tags added, removed or set as its whole list, depending on which option is
 * checked. All changes go to the shared context and are saved once at the end, while a cancellable
 * wait indicator runs.
 */
namespace PhotoManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Windows;
    using CyvaRia;

    public partial class TaggingTool
    {
        readonly PhotoManagerEntities pmEnt;

        /// <summary>
        /// Set once a tag is saved here, and not reset while the window is open.
        /// </summary>
        public bool NewTagAdded { get; private set; }

        public TaggingTool(PhotoManagerEntities pme)
        {
            InitializeComponent();
            this.pmEnt = pme;

            this.tagSelector.AvailableItems = this.pmEnt.Tags.Select(x => x.Name).OrderBy(x => x).ToList();
        }

        void addNewTag_Click(object sender, RoutedEventArgs e)
        {
            if (this.newTag.Text == "")
            {
                return;
            }

            // Names are compared ignoring case, so Beach is refused when beach exists.
            if (pmEnt.Tags.Any(x => x.Name.ToLower() == this.newTag.Text.ToLower()))
            {
                CyvaRia.Alerts.Error("Tag already defined");

                return;
            }

            pmEnt.Tags.Add(new Tag
            {
                Name = this.newTag.Text
            });

            this.pmEnt.SaveChanges();

            this.NewTagAdded = true;
            // The choices are reloaded so that the new tag is among them before it is selected.
            this.tagSelector.AvailableItems = this.pmEnt.Tags.Select(x => x.Name).OrderBy(x => x).ToList();
            this.tagSelector.Add(this.newTag.Text);
            this.newTag.Text = "";
        }

        void Ok_OnClick(object sender, RoutedEventArgs e)
        {

            if (string.IsNullOrEmpty(this.directory.Text) || !System.IO.Directory.Exists(this.directory.Text))
            {
                CyvaRia.Alerts.Error("Invalid directory");

                return;
            }

            // Only the add and remove options need a selection; replacing with no tags selected
            // clears every tag of each matched file.
            if ((this.addTagToExisting.IsChecked.GetValueOrDefault()
                || this.removeTags.IsChecked.GetValueOrDefault())
                && !this.tagSelector.SelectedItems.Any())
            {
                CyvaRia.Alerts.Error("Must select a tag");

                return;
            }

            int count = 0;
            bool cancel = false;
            MD5 crcCalc = new MD5CryptoServiceProvider();
            var wait = new CyvaRia.Wait {Auto = true, CanBeCancelled = true};

            wait.CancelRequest += () => { cancel = true; };
            wait.Start();

            try
            {
                // Each selected name is resolved to its Tag with Single, so a name with no stored
                // tag throws and is reported below.
                List<Tag> tags = this.tagSelector.SelectedItems.Select(item => this.pmEnt.Tags.Single(x => x.Name == item)).ToList();

                foreach (string file in this.directory.Text.EnumerateFiles(Properties.Settings.Default.SelectedExtensions, this.recursive.IsChecked.GetValueOrDefault()))
                {
                    // The flag is set from the wait indicator and checked before each file, so a
                    // cancel request takes effect before the next file.
                    if (cancel)
                    {
                        break;
                    }

                    string crc;

                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        crc = Convert.ToBase64String(crcCalc.ComputeHash(fs));
                    }

                    // Files are matched by content hash rather than by path, so a moved or renamed
                    // copy still matches; files not in the catalogue are skipped and not counted.
                    File ent = this.pmEnt.Files.FirstOrDefault(x => x.Crc == crc);

                    if (ent == null)
                    {
                        continue;
                    }

                    if (this.addTagToExisting.IsChecked.GetValueOrDefault())
                    {
                        foreach (Tag tag in tags)
                        {
                            if (ent.Tags.All(x => x.Id != tag.Id))
                            {
                                ent.Tags.Add(tag);
                            }
                        }
                    }
                    else if (this.removeTags.IsChecked.GetValueOrDefault())
                    {
                        foreach (Tag tag in tags)
                        {
                            if (ent.Tags.Any(x => x.Id == tag.Id))
                            {
                                ent.Tags.Remove(tag);
                            }
                        }
                    }
                    else
                    {
                        // With neither option checked, the file's tags are replaced by the
                        // selection.
                        ent.Tags.Clear();

                        foreach (Tag tag in tags)
                        {
                            ent.Tags.Add(tag);
                        }
                    }

                    ++count;
                }

                // One save covers every matched file; if the loop throws, nothing is saved.
                if (count > 0)
                {
                    this.pmEnt.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // Nothing was saved, so no count of updated images is shown.
                CyvaRia.Alerts.Error(ex);
                return;
            }
            finally
            {
                crcCalc.Dispose();
                wait.Stop();
            }

            CyvaRia.Alerts.Info($"{count} images updated");
        }

        void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void Browse_OnClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.directory.Text = dialog.SelectedPath;
                }
            }
        }
    }
}
