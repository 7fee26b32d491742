/*
 * A WPF window for editing one photo's rating, camera, lens, tags, faces and notes against a
 * shared entity context. Window_Loaded fills the pick lists from the database and preselects the
 * file's current values. apply_Click reads the controls back, writes the rating into the image
 * through ExifTool, links or creates camera and lens rows, replaces the tag and face sets, then
 * saves and closes. Adding a face or tag saves at once, whether or not Apply is pressed later. The
 * New*Added flags tell the caller, after the window closes, that its lookup lists may be stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyvaRia;

namespace PhotoManager {
    /// <summary>
    /// Interaction logic for EditFileProperties.xaml
    /// </summary>
    public partial class EditFileProperties {
        private readonly PhotoManagerEntities pmEnt;
        private readonly File file;
        public bool NewTagAdded { get; private set; }
        public bool NewFaceAdded { get; private set; }
        public bool NewCameraAdded { get; private set; }
        public bool NewLensAdded { get; private set; }

        public EditFileProperties(PhotoManagerEntities pme, File f) {
            InitializeComponent();
            pmEnt = pme;
            file = f;
            NewFaceAdded = NewCameraAdded = NewTagAdded = false;
        }
        private void cancel_Click(object sender, RoutedEventArgs e) { Close(); }
        private void apply_Click(object sender, RoutedEventArgs e) {
            // The name is cut to 200 characters before the lookup, so the lookup and any new row
            // use the same text. Declining the prompt leaves apply_Click before anything is
            // written or saved.
            if (camera.Text.Length > 200) {
                if (!Alerts.Ask("Camera exceeds 200 characters, will be truncated. Continue?")) return;
                camera.Text = camera.Text.Remove(200);
            }
            // Empty text means the photo gets no camera. SingleOrDefault throws if more than one
            // row has the name, and a null result marks the name as new.
            var cameraRow = string.IsNullOrEmpty(camera.Text) ? null : pmEnt.Cameras.SingleOrDefault(x => x.Name == camera.Text);
            NewCameraAdded = !string.IsNullOrEmpty(camera.Text) && cameraRow == null;
            if (lens.Text.Length > 200) {
                if (!Alerts.Ask("Lens exceeds 200 characters, will be truncated. Continue?")) return;
                lens.Text = lens.Text.Remove(200);
            }
            var lensRow = string.IsNullOrEmpty(lens.Text) ? null : pmEnt.Lenses.SingleOrDefault(x => x.Name == lens.Text);
            NewLensAdded = !string.IsNullOrEmpty(lens.Text) && lensRow == null;
            // Single throws for a selected name with no row or with several rows. The selectors
            // are filled from these same tables, so each name normally matches one row.
            var selectedTags = tagSelector.SelectedItems.Select(item => pmEnt.Tags.Single(x => x.Name == item)).ToList();
            var selectedFaces = faceSelector.SelectedItems.Select(item => pmEnt.Faces.Single(x => x.Name == item)).ToList();
            // The buttons are tested in order and the first checked one wins. If none is checked,
            // the rating stays 0.
            byte rating = 0;
            if (unrated.IsChecked.GetValueOrDefault()) rating = 0;
            else if (rate1.IsChecked.GetValueOrDefault()) rating = 1;
            else if (rate2.IsChecked.GetValueOrDefault()) rating = 2;
            else if (rate3.IsChecked.GetValueOrDefault()) rating = 3;
            else if (rate4.IsChecked.GetValueOrDefault()) rating = 4;
            else if (rate5.IsChecked.GetValueOrDefault()) rating = 5;

            // ExifTool is started only when the rating changed and it is not running. file.Rating
            // changes only if the write into the image succeeded, so the database keeps the
            // image's value when the write fails.
            if (file.Rating != rating) {
                if (MainWindow.ExifTool.Status != ExifToolWrapper.Statuses.Running) MainWindow.ExifTool.Start();

                if (MainWindow.ExifTool.SetExifInto(pmEnt.GetFullPath(file), @"Rating", rating.ToString(), true)) file.Rating = rating;
            }
            // The photo points to the camera and lens of those names (new rows when unknown, none when empty). The ids are
            // set too: a camera or lens that was never loaded is not cleared by setting it to null.
            if (NewCameraAdded) cameraRow = pmEnt.Cameras.Add(new Camera { Name = camera.Text });
            if (NewLensAdded) lensRow = pmEnt.Lenses.Add(new Lens { Name = lens.Text });
            file.Camera_id = cameraRow?.Id;
            file.Camera = cameraRow;
            file.Lens_id = lensRow?.Id;
            file.Lens = lensRow;
            // Clearing before adding makes the selector's current selection the whole tag set, so
            // deselected tags are removed.
            file.Tags.Clear();
            foreach (var item in selectedTags) file.Tags.Add(item);
            file.Faces.Clear();
            foreach (var item in selectedFaces) file.Faces.Add(item);
            // HasFaces is recomputed from the new face set, so a photo with all faces removed
            // becomes false rather than staying true.
            file.HasFaces = file.Faces.Count > 0;
            file.Obs = obsTxt.Text;
            pmEnt.SaveChanges();
            Close();
        }
        private void addNewFace_Click(object sender, RoutedEventArgs e) {
            if (newFace.Text == @"") {
                Alerts.Error(@"Can not add empty face");
                return;
            }
            // The duplicate check ignores case, so "Beach" is refused when "beach" exists.
            if (pmEnt.Faces.Any(x => x.Name.ToLower() == newFace.Text.ToLower())) {
                Alerts.Error(@"Face already defined");
                return;
            }
            pmEnt.Faces.Add(new Face { Name = newFace.Text });
            // The face is saved immediately, so it persists even if the window is later cancelled.
            pmEnt.SaveChanges();
            NewFaceAdded = true;
            // The list is refreshed before Add so the new name is among the available items when
            // it is selected.
            faceSelector.AvailableItems = pmEnt.GetValidFaces();
            faceSelector.Add(newFace.Text);
            newFace.Text = string.Empty;
        }
        private void addNewTag_Click(object sender, RoutedEventArgs e) {
            if (newTag.Text == @"") {
                Alerts.Error(@"Can not add empty tag");
                return;
            }
            if (pmEnt.Tags.Any(x => x.Name.ToLower() == newTag.Text.ToLower())) {
                Alerts.Error(@"Tag already defined");
                return;
            }
            pmEnt.Tags.Add(new Tag { Name = newTag.Text });
            pmEnt.SaveChanges();
            NewTagAdded = true;
            // Unlike Window_Loaded, this refresh does not sort the names.
            tagSelector.AvailableItems = pmEnt.Tags.Select(x => x.Name).ToList();
            tagSelector.Add(newTag.Text);
            newTag.Text = string.Empty;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            faceSelector.AvailableItems = pmEnt.GetValidFaces();
            tagSelector.AvailableItems = pmEnt.Tags.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            camera.ItemsSource = (from x in pmEnt.Cameras orderby x.Name select x.Name).ToList();
            lens.ItemsSource = (from x in pmEnt.Lenses orderby x.Name select x.Name).ToList();
            // A rating outside 0–5 leaves every button unchecked, and Apply would then store 0.
            switch (file.Rating) {
                case 0:
                    unrated.IsChecked = true;
                    break;
                case 1:
                    rate1.IsChecked = true;
                    break;
                case 2:
                    rate2.IsChecked = true;
                    break;
                case 3:
                    rate3.IsChecked = true;
                    break;
                case 4:
                    rate4.IsChecked = true;
                    break;
                case 5:
                    rate5.IsChecked = true;
                    break;
            }
            foreach (var item in file.Tags) tagSelector.Add(item.Name);
            foreach (var item in file.Faces) faceSelector.Add(item.Name);
            // A photo with no camera or lens leaves that combo box unselected, and applying empty
            // text clears the link.
            camera.SelectedItem = file.Camera?.Name;
            lens.SelectedItem = file.Lens?.Name;
            obsTxt.Text = file.Obs;
        }
    }
}
