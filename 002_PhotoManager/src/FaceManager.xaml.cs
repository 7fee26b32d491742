/*
 * Lets the user rename, add and delete faces in a grid copied from the database, and purge faces
 * linked to no files. The constructor copies every face into faceList, and Window_Loaded binds
 * that list to the grid. Edits stay in the list until save_Click writes them back through the
 * shared context and closes the window with a true dialog result. remove_Click saves at once and
 * then rebuilds the list from the database.
 */
namespace PhotoManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// Interaction logic for FaceManager.xaml
    /// </summary>
    public partial class FaceManager: Window
    {
        readonly PhotoManagerEntities pmEnt;

        /// <summary>
        /// Detached row for the grid; edits to it touch no entity until save_Click copies them
        /// across.
        /// </summary>
        class GridItem
        {
            public long Id { get; set; }
            public string Name { get; set; }
        }

        readonly List<GridItem> faceList;

        public FaceManager(PhotoManagerEntities pme)
        {
            InitializeComponent();
            this.pmEnt = pme;

            this.faceList = pmEnt.Faces.Select(x => new GridItem {Id = x.Id, Name = x.Name}).ToList();
        }

        void SetFaceCount(int nr)
        {
            this.itemCount.Text = $"{nr} faces";
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.grid.ItemsSource = this.faceList;
            this.SetFaceCount(faceList.Count);
        }

        void save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var left = new List<long>();

                // Rows with an empty name are skipped, so an existing face whose name was cleared
                // is left out of the kept ids and is deleted below.
                foreach (GridItem item in this.grid.ItemsSource)
                {
                    if (String.IsNullOrEmpty(item.Name))
                    {
                        continue;
                    }

                    // A row typed into the grid's new-row line keeps the default Id of 0, so it
                    // becomes a new Face.
                    if (item.Id > 0)
                    {
                        left.Add(item.Id);

                        Face ent = pmEnt.Faces.Single(x => x.Id == item.Id);
                        ent.Name = item.Name;
                    }
                    else
                    {
                        pmEnt.Faces.Add(new Face
                        {
                            Name = item.Name
                        });
                    }
                }

                // Every stored face whose id was not kept is removed; enumerating the set queries
                // the database, so faces added above and not yet saved are not visited.
                foreach (Face face in pmEnt.Faces)
                {
                    if (left.Contains(face.Id))
                    {
                        continue;
                    }

                    this.pmEnt.Faces.Remove(face);
                }

                this.pmEnt.SaveChanges();

                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                CyvaRia.Alerts.Error(ex);
            }
        }

        void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void grid_CurrentCellChanged(object sender, EventArgs e)
        {
            // One is subtracted from the grid's item count, which includes the blank row for
            // entering a new face; e.g. 5 items show as 4 faces.
            this.SetFaceCount(this.grid.Items.Count - 1);
        }

        void remove_Click(object sender, RoutedEventArgs e)
        {
            List<Face> faces = this.pmEnt.Faces.Where(x => x.Files.Count == 0).ToList();

            if (faces.Count == 0)
            {
                CyvaRia.Alerts.Info("No unused faces");

                return;
            }

            foreach (Face face in faces)
            {
                this.pmEnt.Faces.Remove(face);
            }

            pmEnt.SaveChanges();

            // The source is cleared before the list is refilled so that the grid reloads the plain
            // List, which raises no change notices.
            this.grid.ItemsSource = null;
            this.faceList.Clear();
            this.faceList.AddRange(pmEnt.Faces.Select(x => new GridItem
            {
                Id = x.Id,
                Name = x.Name
            }).ToList());

            this.grid.ItemsSource = this.faceList;
            this.SetFaceCount(this.faceList.Count);

            CyvaRia.Alerts.Info($"{faces.Count} faces removed");
        }
    }
}
