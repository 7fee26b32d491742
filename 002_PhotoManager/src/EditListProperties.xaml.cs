/*
 * Window that applies one set of properties to every file in a list: rating, camera, lens, tags,
 * faces and description, each with a keep option that leaves that field untouched. Apply checks
 * the camera and lens text and turns the chosen camera, lens, tags and faces into entity rows
 * once. It then walks the files, writes the rating into each file's EXIF through the shared
 * ExifTool before storing it, and saves all database edits with one SaveChanges at the end. The
 * entity context and the file list come from the caller. The add-tag and add-face buttons save new
 * rows at once and set flags the caller can read after the window closes.
 */
using CyvaRia;
using PhotoTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PhotoManager.Properties;

namespace PhotoManager
{
    public partial class EditListProperties : Window
    {
        /// <summary>
        /// Context shared with the caller; every lookup, added row and file edit in this window
        /// goes through it.
        /// </summary>
        readonly PhotoManagerEntities pmEnt;
        readonly FileList fileList;

        /// <summary>
        /// Set when rows were added here, so the caller can tell after closing that its tag, face,
        /// camera or lens lists are out of date.
        /// </summary>
        public bool NewTagAdded { get; private set; }
        public bool NewFaceAdded { get; private set; }
        public bool NewCameraAdded { get; private set; }
        public bool NewLensAdded { get; private set; }

        public EditListProperties(PhotoManagerEntities pme, FileList fl)
        {
            InitializeComponent();
            pmEnt = pme;
            fileList = fl;
            NewFaceAdded = NewCameraAdded = NewTagAdded = false;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void apply_Click(object sender, RoutedEventArgs e)
        {
            // With no files there is nothing to change, so the window closes without touching the
            // database.
            if (fileList.Count == 0)
            {
                Alerts.Error("No files to apply to");
                Close();
                return;
            }

            Camera cameraRow = null;
            Lens lensRow = null;
            // An unchecked keep box means the camera typed here replaces the camera on every file.
            if (keepCamera.IsChecked.Value == false)
            {
                // Empty text clears the camera on all files, so the user must confirm; answering
                // no leaves everything unchanged.
                if (string.IsNullOrEmpty(camera.Text))
                    if (!Alerts.Ask("Do you really want to clear camera info?"))
                        return;

                // Remove(200) keeps the first 200 characters. Declining returns before any file or
                // row has been touched.
                if (camera.Text.Length > 200)
                {
                    if (!Alerts.Ask("Camera exceeds 200 characters, will be truncated. Continue?"))
                        return;
                    else
                        camera.Text = camera.Text.Remove(200);
                }

                // The camera of the typed name, found once for all files; a new one is added before the
                // loop when none has the name, and an empty text means none. Truncation above must run
                // first so the lookup uses the stored text.
                cameraRow = string.IsNullOrEmpty(camera.Text) ? null : pmEnt.Cameras.SingleOrDefault(x => x.Name == camera.Text);
                NewCameraAdded = !string.IsNullOrEmpty(camera.Text) && cameraRow == null;
            }

            if (keepLens.IsChecked.Value == false)
            {
                if (string.IsNullOrEmpty(lens.Text))
                    if (!Alerts.Ask("Do you really want to clear lens info?"))
                        return;

                if (lens.Text.Length > 200)
                {
                    if (!Alerts.Ask("Lens exceeds 200 characters, will be truncated. Continue?"))
                        return;
                    else
                        lens.Text = lens.Text.Remove(200);
                }

                // Resolved the same way as the camera: an empty text means no lens, and a name
                // with no row marks a new lens to add.
                lensRow = string.IsNullOrEmpty(lens.Text) ? null : pmEnt.Lenses.SingleOrDefault(x => x.Name == lens.Text);
                NewLensAdded = !string.IsNullOrEmpty(lens.Text) && lensRow == null;
            }

            // The warning appears only when rating, camera, lens and description are all kept, no
            // tag or face is selected, and both tag and face modes are add or remove. In replace
            // mode, an empty selection still clears the files' tags or faces, so the code goes on.
            if (keepRating.IsChecked.Value == true)
            {
                if (keepCamera.IsChecked.Value == true)
                {
                    if (keepLens.IsChecked.Value == true)
                    {
                        if (keepDescription.IsChecked == true && tagSelector.SelectedItems.Length == 0)
                        {
                            if (addTagToExisting.IsChecked.Value == true || removeTags.IsChecked.Value == true)
                            {
                                if (faceSelector.SelectedItems.Length == 0)
                                {
                                    if (addFaceToExisting.IsChecked.Value == true || removeFaces.IsChecked.Value == true)
                                    {
                                        Alerts.Warning("Nothing to do");
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Wait wait = null;
            // The progress dialog is shown only for lists at or above the configured size. Its
            // maximum is the file count, and it moves one step per file.
            if (fileList.Count >= Settings.Default.SetPropertiesWaitDlgLimit)
            {
                wait = new Wait { Max = fileList.Count, Auto = false, CanBeCancelled = false };
                wait.Start();
            }

            // Single throws unless exactly one row has each selected name. Looking the rows up
            // before the loop lets every file share the same tag and face instances.
            var selectedTags = tagSelector
                .SelectedItems.Select(item =>
                    pmEnt.Tags.Single(x => x.Name == item)).ToList();

            var selectedFaces = faceSelector
                .SelectedItems.Select(item =>
                    pmEnt.Faces.Single(x => x.Name == item)).ToList();

            //setando o rating em variável pois o nome do RadioButton pode mudar
            byte rating = 0;

            // If no rating button is checked, the rating stays 0, the same as unrated.
            if (unrated.IsChecked.Value)
                rating = 0;
            else if (rate1.IsChecked.Value)
                rating = 1;
            else if (rate2.IsChecked.Value)
                rating = 2;
            else if (rate3.IsChecked.Value)
                rating = 3;
            else if (rate4.IsChecked.Value)
                rating = 4;
            else if (rate5.IsChecked.Value)
                rating = 5;

            // The new camera or lens is added once, before the loop, so all files point to one new
            // row and not one per file.
            if (keepCamera.IsChecked.Value == false && NewCameraAdded)
                cameraRow = pmEnt.Cameras.Add(new Camera { Name = camera.Text });
            if (keepLens.IsChecked.Value == false && NewLensAdded)
                lensRow = pmEnt.Lenses.Add(new Lens { Name = lens.Text });

            foreach (string filename in fileList)
            {
                // Throwing here means SaveChanges is never reached, while ratings already written
                // into earlier files' EXIF stay written.
                var fileDb = pmEnt.FindFile(filename);
                if (fileDb == null)
                    throw new InvalidOperationException("File deleted");

                if (keepRating.IsChecked.Value == false)
                {
                    // A file is written only when its rating differs, and ExifTool is started only
                    // on first need.
                    if (fileDb.Rating != rating)
                    {
                        if (MainWindow.ExifTool.Status != ExifToolWrapper.Statuses.Running)
                            MainWindow.ExifTool.Start();

                        // The database rating changes only if the EXIF write reports success, so a
                        // failed write leaves the old rating stored.
                        if (MainWindow.ExifTool.SetExifInto(filename, "Rating", rating.ToString(), true))
                            fileDb.Rating = rating;
                    }
                }

                // The file points to the chosen camera and lens rows. The ids are set too: a camera
                // or lens that was never loaded is not cleared by setting it to null.
                if (keepCamera.IsChecked.Value == false)
                {
                    fileDb.Camera_id = cameraRow?.Id;
                    fileDb.Camera = cameraRow;
                }

                if (keepLens.IsChecked.Value == false)
                {
                    fileDb.Lens_id = lensRow?.Id;
                    fileDb.Lens = lensRow;
                }

                // Add mode skips tags the file already has (matched by Id); remove mode removes
                // only tags it has; otherwise the selection replaces the file's tags.
                if (addTagToExisting.IsChecked.Value == true)
                {
                    foreach (var tag in selectedTags)
                        if (fileDb.Tags.All(x => x.Id != tag.Id))
                            fileDb.Tags.Add(tag);
                }
                else if (removeTags.IsChecked.Value == true)
                {
                    foreach (var tag in selectedTags)
                        if (fileDb.Tags.Any(x => x.Id == tag.Id))
                            fileDb.Tags.Remove(tag);
                }
                else
                {
                    // In replace mode with nothing selected, the file ends up with no tags.
                    fileDb.Tags.Clear();

                    foreach (var tag in selectedTags)
                        fileDb.Tags.Add(tag);
                }

                if (addFaceToExisting.IsChecked.Value == true)
                {
                    foreach (var face in selectedFaces)
                        if (fileDb.Faces.All(x => x.Id != face.Id))
                            fileDb.Faces.Add(face);
                }
                else if (removeFaces.IsChecked.Value == true)
                {
                    foreach (var face in selectedFaces)
                        if (fileDb.Faces.Any(x => x.Id == face.Id))
                            fileDb.Faces.Remove(face);
                }
                else
                {
                    fileDb.Faces.Clear();

                    foreach (var face in selectedFaces)
                        fileDb.Faces.Add(face);
                }
                // Derived after the face edits so the flag matches the final face set, e.g.
                // removing a file's only face sets it to false.
                fileDb.HasFaces = fileDb.Faces.Count > 0;

                // The description is replaced, empty text included, unless it is kept.
                if (keepDescription.IsChecked.Value == false)
                    fileDb.Obs = obsTxt.Text;

                if (wait != null)
                    wait++;
            }

            // One save for all files; rows added before the loop are stored in the same call.
            pmEnt.SaveChanges();
            if (wait != null)
                wait.Stop();

            Alerts.Info("Saved");
            Close();
        }

        private void addNewFace_Click(object sender, RoutedEventArgs e)
        {
            // Only an exactly empty text is refused here.
            if (newFace.Text == "")
            {
                Alerts.Error("Can not add empty face");
                return;
            }

            // Names are compared in lower case, so "Sky" is refused when "sky" exists.
            if (pmEnt.Faces.Any(x => x.Name.ToLower() == newFace.Text.ToLower()))
            {
                Alerts.Error("Face already defined");
                return;
            }

            pmEnt.Faces.Add(new Face
            {
                Name = newFace.Text
            });
            // Saved at once, outside Apply, so Cancel does not undo an added face.
            pmEnt.SaveChanges();
            NewFaceAdded = true;

            // The available list is refreshed first so the new name exists before it is selected.
            faceSelector.AvailableItems = pmEnt.GetValidFaces();
            faceSelector.Add(newFace.Text);
            newFace.Text = "";
        }

        private void addNewTag_Click(object sender, RoutedEventArgs e)
        {
            if (newTag.Text == "")
            {
                Alerts.Error("Can not add empty tag");
                return;
            }

            if (pmEnt.Tags.Any(x => x.Name.ToLower() == newTag.Text.ToLower()))
            {
                Alerts.Error("Tag already defined");
                return;
            }

            pmEnt.Tags.Add(new Tag
            {
                Name = newTag.Text
            });
            // As with faces, the new tag is saved immediately and stays even if the window is
            // cancelled.
            pmEnt.SaveChanges();
            NewTagAdded = true;

            tagSelector.AvailableItems = pmEnt.Tags.Select(x => x.Name).ToList();
            tagSelector.Add(newTag.Text);
            newTag.Text = "";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fills the selectors and the camera and lens choices from the context when the window
            // opens; tags, cameras and lenses are sorted by name.
            faceSelector.AvailableItems = pmEnt.GetValidFaces();
            tagSelector.AvailableItems = pmEnt.Tags.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            camera.ItemsSource = pmEnt.Cameras.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            lens.ItemsSource = pmEnt.Lenses.OrderBy(x => x.Name).Select(x => x.Name).ToList();
        }
    }
}
