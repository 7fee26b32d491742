/*
 * Synchronizes the photo database with the files found under a list of folders. Synchronize loads
 * every database file into a dictionary, and EnumFiles walks each folder recursively, sorting disk
 * files into new and existing mappers. A background task (ParseFiles) hashes each file and reads
 * its metadata through UpdateFile, then queues the results. The calling thread drains that queue,
 * resolves cameras and lenses, adds or saves rows in batches, and forwards progress keys gathered
 * in a shared concurrent set. Database rows whose file was not seen on disk are removed, unless
 * the walk is limited to a file list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using CyvaRia;

namespace PhotoManager
{
    // Walks files on disk
    //   Update version if found in database
    //   otherwise add to database
    // Enumerates database and removes the ones with no file on disk
    internal class DirectoryWalker : IDisposable
	{
        /// <summary>
        /// Captures the leading run of digits and dots, so a focal length text such as "50.0 mm"
        /// yields "50.0".
        /// </summary>
        private readonly RegexCaptures regexCaptures = new RegexCaptures(@"^([\d\.]+)", RegexOptions.None);
        /// <summary>
        /// Hashes file contents in UpdateFile, and the Base64 of the digest is stored as the file's
        /// Crc. It is released and set to null in Dispose.
        /// </summary>
        private MD5 md5 = new MD5CryptoServiceProvider();
        /// <summary>
        /// Mappers for disk files that have no database row, keyed "directory id/file name".
        /// EnumFiles fills it and ParseFiles reads it.
        /// </summary>
        private readonly Dictionary<string, DiskFileToDbMapper> newFiles = new Dictionary<string, DiskFileToDbMapper>();
        /// <summary>
        /// Keyed by "directory id/file name", the same key shape and comparer used for the database
        /// dictionary in Synchronize, so lookups and the missing-file check line up.
        /// </summary>
        private readonly Dictionary<string, DiskFileToDbMapper> existingFiles = new Dictionary<string, DiskFileToDbMapper>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Filled by the parsing task in ParseFiles and drained by Synchronize on the calling thread;
        /// the database context is only touched by the draining side.
        /// </summary>
        private readonly ConcurrentQueue<DiskFileToDbMapper> parsedFilesQueue = new ConcurrentQueue<DiskFileToDbMapper>();
        /// <summary>
        /// Root folders walked by Synchronize; EnumFiles recurses into each one.
        /// </summary>
        private readonly DirectoryList directories;
        /// <summary>
        /// Supplies the cancellation checks and receives progress reports. Notify passes each key
        /// as the progress user state.
        /// </summary>
        private readonly BackgroundWorker bckWorker;
        /// <summary>
        /// Tag names requested from the exif reader for each file in UpdateFile.
        /// </summary>
        private readonly string[] usedExifTags =  { "Aperture", "Aperture Value", "Camera Model", "Camera Model Name", "Camera Orientation", "Date/Time Original", "F Number", "Flash", "Focal Length", "Focal Length In 35mm Format", "GPS Position", "Image Height", "Image Width", "ISO", "Lens", "Lens ID", "Lens Model", "Orientation", "Rating", "Shutter Speed", "Shutter Speed Value", "User Comment"  };
        /// <summary>
        /// Cache of database cameras by name, ignoring case. It is rebuilt at each Synchronize and
        /// extended when the drain loop meets an unknown model.
        /// </summary>
        private readonly Dictionary<string, Camera> cameras = new Dictionary<string, Camera>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Cache of database lenses by name, ignoring case. It is rebuilt at each Synchronize and
        /// extended for each new lens name.
        /// </summary>
        private readonly Dictionary<string, Lens> lenses = new Dictionary<string, Lens>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Set of pending progress keys; only the keys are used. Both the parsing task and the
        /// drain loop write to it, and Notify empties it. TryAdd makes a repeated key a no-op, so
        /// several widened bounds collapse into one "period_min" report.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> progressNotifications = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// When set, EnumFiles skips files not in this list, and Synchronize deletes no missing
        /// rows because the walk did not see every file.
        /// </summary>
        private readonly PhotoTools.FileList limitToFiles;
        /// <summary>
        /// Exif reader started in the constructor. Because it is static, every instance shares it,
        /// and Dispose of any instance disposes it and clears it.
        /// </summary>
        private static CyvaRia.ExifToolWrapper exif;

        /// <summary>
        /// When true, an existing file with the same size and a last write time within one second
        /// of the stored date counts as unchanged without being hashed.
        /// </summary>
        public bool UseFastFileChangeDetection { get; set; }
        /// <summary>
        /// When true, existing files are re-read even if their size, date or hash match.
        /// </summary>
        public bool ForcedUpdate { get; set; }
        /// <summary>
        /// Taken from the context's ChangesSaved at the end of Synchronize, even when an exception
        /// leaves the method.
        /// </summary>
        public bool ChangesFound { get; private set; }
        /// <summary>
        /// True only when Synchronize ran to its end without cancellation; the early returns and
        /// exceptions leave it false.
        /// </summary>
        public bool SyncCompleted { get; private set; }

        /// <summary>
        /// Running bounds of the photo set. Synchronize seeds them from the database, or from
        /// extreme values when the table is empty, and UpdateFile widens them; each widening queues
        /// a "period_min" or "period_max" key.
        /// </summary>
        private DateTime minDate;
		private DateTime maxDate;
		private int minRes;
		private int maxRes;
		private int minIso;
		private int maxIso;
		private double minFocLen;
		private double maxFocLen;
		private double minFnumber;
		private double maxFnumber;
		private double minExp;
		private double maxExp;
                    
        #region public

        /// <summary>
        /// Starts the exif reader at once, so the instance must be disposed to stop it. Fast change
        /// detection is on by default and forced update is off; a limitTo of null means the whole
        /// folder tree.
        /// </summary>
        public DirectoryWalker(BackgroundWorker bW, DirectoryList dirs, PhotoTools.FileList limitTo = null)
        {
            if (dirs == null) { throw new ArgumentNullException("dirs"); }
            exif = new ExifToolWrapper(null, false);
            exif.Start();
            bckWorker = bW;
            directories = dirs;
            UseFastFileChangeDetection = true;
            ForcedUpdate = false;
            limitToFiles = limitTo;
        }

        /// <summary>
        /// Recursively sorts the files of one folder. A file whose key is in dbFiles goes into
        /// existingFiles; any other file goes into newFiles with a fresh File row. Subfolders are
        /// handled before the folder's own files. The folder's Directory row is looked up or added
        /// first, because its Id forms the key.
        /// </summary>
        private void EnumFiles(PhotoManagerEntities pmEnt, Dictionary<string, File> dbFiles, String dir)
        {
            Directory dbDir = pmEnt.FindOrAddDirectory(dir);

            // start with subfolders
            foreach (String subDir in System.IO.Directory.EnumerateDirectories(dir))
            {
                // Cancellation returns from this level only, but each enclosing loop sees the flag
                // on its next pass and returns too.
                if (bckWorker.CancellationPending) { return; }
                EnumFiles(pmEnt, dbFiles, subDir);
            }

            // continue with our files
            foreach (String filePath in dir.EnumerateFiles(Properties.Settings.Default.SelectedExtensions, false))
            {
                if (bckWorker.CancellationPending){ return; }

                // With a limit list, files outside it are neither parsed nor updated.
                if (limitToFiles != null && !limitToFiles.Contains(filePath)) { continue; }

                var newMapper = new DiskFileToDbMapper { Path = filePath };
                var filename = Path.GetFileName(filePath);

                File dbFile;
                
                // check for existing file
                var id = string.Format("{0}/{1}", dbDir.Id, filename);
                // For example, directory 7 and "IMG_0001.JPG" give "7/IMG_0001.JPG". This is the
                // same shape as the dbFiles keys, and it is compared ignoring case.
                if (dbFiles.TryGetValue(id, out dbFile))
                {
                    // entry found in db so use this
                    newMapper.DbFile = dbFile;
                    // Indexer assignment, not Add, so a file reached twice replaces its mapper
                    // instead of throwing.
                    existingFiles[id] = newMapper;
                } else {
                    // new entry
                    newMapper.IsNew = true;
                    // The row is not added to the context here; the drain loop adds it after
                    // parsing.
                    newMapper.DbFile = new File { Directory_id = dbDir.Id, Name = filename };
                    // Keyed as existingFiles, so a photo reached twice (a watched folder and its subfolder) is added once.
                    newFiles[id] = newMapper;
                }
            }
        }

        /// <summary>
        /// Refreshes a mapper's File row from disk and returns false when the file counts as
        /// unchanged. With fast detection, unchanged means the same size and a write time within
        /// 10,000,000 ticks (one second) of File_date; otherwise it means the same MD5 as the
        /// stored Crc. New files and forced updates skip both checks. Metadata errors are logged
        /// and swallowed, while errors opening the file propagate to ParseFiles.
        /// </summary>
        private bool UpdateFile(DiskFileToDbMapper fm)
        {
            // first quick check if file hasn't changed based on file size & last write time
            FileInfo f = null;
            if (!fm.IsNew && !ForcedUpdate && UseFastFileChangeDetection)
            {
                f = new FileInfo(fm.Path);
                // Example: the stored file is 2,048,000 bytes at 10:00:00.4 and the disk file is
                // 2,048,000 bytes at 10:00:00.9. They differ by 5,000,000 ticks, so the file is
                // skipped without hashing.
                if (fm.DbFile.Filesize == f.Length && Math.Abs(fm.DbFile.File_date.GetValueOrDefault().Ticks - f.LastWriteTime.Ticks) < 10000000)
                    return false;
            }

            // calc CRC (MD5) for the file
            string crc;
            // The hash is needed both for the slow comparison below and as the stored Crc of every
            // updated file.
            using (var s = new FileStream(fm.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                crc = Convert.ToBase64String(md5.ComputeHash(s));

            // compare CRC next
            if (!fm.IsNew && !ForcedUpdate && !UseFastFileChangeDetection && crc == fm.DbFile.Crc) { return false; }

            // f is still null for new files, for forced updates and under slow detection.
            if (f == null)
            {
                // if not done already, get file info
                f = new FileInfo(fm.Path);
            }

            // update files size
            fm.DbFile.Filesize = f.Length;

            // assume creation date to be file date
            fm.DbFile.File_date = DateTime.Compare(f.CreationTime, f.LastWriteTime) > 0 ? f.CreationTime : f.LastWriteTime;

            // An exif failure stops the remaining fields, but the size, date and hash are still
            // set and the method returns true.
            try
            {
                // Values are strings keyed by tag name. Each field below is filled only when its
                // tag is present and, where needed, parses.
                var exifData = exif.FetchExifFrom(fm.Path, usedExifTags, true);

                // The date must match the dotted format exactly, apart from white space; any other
                // form falls back to File_date.
                if (exifData.TryGetValue("Date/Time Original", out var exifValue) && DateTime.TryParseExact(exifValue, "yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dt))
                    fm.DbFile.Creation_date = dt;
                else
                    fm.DbFile.Creation_date = fm.DbFile.File_date;

                // Creation_date is always set just above, so .Value is safe to take here.
                if (fm.DbFile.Creation_date < minDate) { minDate = fm.DbFile.Creation_date.Value; progressNotifications.TryAdd("period_min", true); }                    
                if (fm.DbFile.Creation_date > maxDate) { maxDate = fm.DbFile.Creation_date.Value; progressNotifications.TryAdd("period_max", true); }
                // Camera Model Name is preferred over Camera Model; the || stops at the first tag
                // found.
                if (exifData.TryGetValue("Camera Model Name", out exifValue) || exifData.TryGetValue("Camera Model", out exifValue)) { fm.Camera = exifValue; }
                // Tried in order: Lens ID, then Lens, then Lens Model. Only the name is stored
                // here, and the drain loop resolves it to a row because this thread never touches
                // the context.
                if (exifData.TryGetValue("Lens ID", out exifValue) || exifData.TryGetValue("Lens", out exifValue) || exifData.TryGetValue("Lens Model", out exifValue)) { fm.Lens = exifValue; }

                // A comment already in Obs is kept; only an empty one takes the exif User Comment.
                if (String.IsNullOrEmpty(fm.DbFile.Obs) && exifData.TryGetValue("User Comment", out exifValue)) { fm.DbFile.Obs = exifValue ?? ""; }
                
                if (exifData.TryGetValue("Image Height", out exifValue) && Int32.TryParse(exifValue, out var valueInt)) { fm.DbFile.Height = valueInt; }
                if (exifData.TryGetValue("Image Width", out exifValue) && Int32.TryParse(exifValue, out valueInt)) { fm.DbFile.Width = valueInt; }
                
                if (fm.DbFile.Height.HasValue && fm.DbFile.Width.HasValue)
                {
                    // Megapixels by integer division: 4000 × 3000 = 12,000,000 gives 12. This
                    // matches the Width * Height / 1000000 query that seeds minRes and maxRes.
                    valueInt = fm.DbFile.Height.Value * fm.DbFile.Width.Value / 1000000;
                    if (valueInt < minRes) { minRes = valueInt; progressNotifications.TryAdd("period_min", true); }
                    else if (valueInt > maxRes) { maxRes = valueInt; progressNotifications.TryAdd("period_max", true); }                    
                }
                
                // Stored in the text form produced by GpsPos.ToString.
                if (exifData.TryGetValue("GPS Position", out exifValue) && PhotoTools.GpsPos.TryParse(exifValue, out var gps))
                    fm.DbFile.Gps = gps.ToString();

                // The tag text is converted to degrees and then to the orientation position.
                // Without the tag, 1 is stored.
                if (exifData.TryGetValue("Orientation", out exifValue)) { fm.DbFile.Orientation = (byte)ExifToolWrapper.OrientationDeg2Pos(ExifToolWrapper.OrientationString2Deg(exifValue)); }
                else { fm.DbFile.Orientation = 1; }
                
                // Rating is reset to 0 when the tag is missing, so a rating removed from the file
                // is also cleared in the database.
                if (exifData.TryGetValue("Rating", out exifValue) && Int32.TryParse(exifValue, out valueInt)) { fm.DbFile.Rating = (byte)valueInt; }
                else { fm.DbFile.Rating = 0; }
                
                if (exifData.TryGetValue("ISO", out exifValue) && Int32.TryParse(exifValue, out valueInt)) { fm.DbFile.Iso = valueInt; if (valueInt < minIso) { minIso = valueInt; progressNotifications.TryAdd("period_min", true); } else if (valueInt > maxIso) { maxIso = valueInt; progressNotifications.TryAdd("period_max", true); } }
                
                double valueDouble;
                // The leading number is parsed with the invariant culture, so a dot decimal works
                // under any locale. Only the 35mm value below widens the focal-length bounds.
                if (exifData.TryGetValue("Focal Length", out exifValue)) { regexCaptures.Match(exifValue); if (regexCaptures.IsMatched && regexCaptures.NrOfCaptures == 1 && Double.TryParse(regexCaptures[0], NumberStyles.Float, CultureInfo.InvariantCulture, out valueDouble)) { fm.DbFile.Focal_length = valueDouble; } }
                if (exifData.TryGetValue("Focal Length In 35mm Format", out exifValue)) { regexCaptures.Match(exifValue); if (regexCaptures.IsMatched && regexCaptures.NrOfCaptures == 1 && Double.TryParse(regexCaptures[0], NumberStyles.Float, CultureInfo.InvariantCulture, out valueDouble)) { fm.DbFile.Focal_length_35 = valueDouble; if (valueDouble < minFocLen) { minFocLen = valueDouble; progressNotifications.TryAdd("period_min", true); } else if (valueDouble > maxFocLen) { maxFocLen = valueDouble; progressNotifications.TryAdd("period_max", true); } } }
                
                // Flash counts as fired unless the text is empty, starts with "No" or "Off", or
                // contains "Did not fire". For example, "Off, Did not fire" gives false and
                // "Fired" gives true.
                if (exifData.TryGetValue("Flash", out exifValue)) { fm.DbFile.Flash = !String.IsNullOrEmpty(exifValue) && !exifValue.StartsWith("No") && !exifValue.StartsWith("Off") && !exifValue.Contains("Did not fire"); }
                
                // Only the first tag present is parsed: F Number, then Aperture Value, then
                // Aperture. If that value fails to parse, the other tags are not tried.
                if ((exifData.TryGetValue("F Number", out exifValue) || exifData.TryGetValue("Aperture Value", out exifValue) || exifData.TryGetValue("Aperture", out exifValue)) && Double.TryParse(exifValue, NumberStyles.Float, CultureInfo.InvariantCulture, out valueDouble)) { fm.DbFile.Fnumber = valueDouble; if (valueDouble < minFnumber) { minFnumber = valueDouble; progressNotifications.TryAdd("period_min", true); } else if (valueDouble > maxFnumber) { maxFnumber = valueDouble; progressNotifications.TryAdd("period_max", true); } }
                
                // The text is parsed by Rational.FromString and converted to a double. That value
                // both sets Exposure and widens the exposure bounds.
                if ((exifData.TryGetValue("Shutter Speed Value", out exifValue) || exifData.TryGetValue("Shutter Speed", out exifValue) || exifData.TryGetValue("Exposure Time", out exifValue))) { var exposure = CyvaRia.Rational.FromString(exifValue).ToDouble(6); fm.DbFile.Exposure = exposure; if (exposure < minExp) { minExp = exposure; progressNotifications.TryAdd("period_min", true); } else if (exposure > maxExp) { maxExp = exposure; progressNotifications.TryAdd("period_max", true); } }
            }
            catch(Exception ex)
            {
                // Logged and swallowed, so one file's metadata does not stop the sync; the file
                // still returns true with its new hash.
                CyvaRia.Alerts.Log(ex);
            }

            // update crc
            fm.DbFile.Crc = crc;
            // True means the row changed and must be queued for saving.
            return true;
        }

        /// <summary>
        /// Sends each pending key to the worker's progress handler and takes it out of the set, so a key
        /// added meanwhile waits for the next call; called only from the draining thread.
        /// </summary>
        private void Notify()
        {
            foreach (var notify in progressNotifications.Keys)
            {
                if (progressNotifications.TryRemove(notify, out _)) bckWorker.ReportProgress(0, notify);
            }
        }

        /// <summary>
        /// Runs the whole sync on the calling worker thread. The order is: build the file list,
        /// start the parsing task, delete missing rows, then drain the queue until the task has
        /// ended. Cancellation points cancel the task and wait up to five seconds for it.
        /// </summary>
        public void Synchronize()
        {
            // Reset so that a reused instance reports only this run.
            ChangesFound = false;
            SyncCompleted = false;

            using (var pmEnt = new PhotoManagerEntities())
            {
                // Automatic change detection is off for speed over many files: Add, Remove and the
                // queries do not scan the tracked rows, and SaveChanges detects the changes before it saves.
                pmEnt.Configuration.AutoDetectChangesEnabled = false;
                
                // Without a valid licence, a database of more than 99 files blocks the scan
                // entirely, and SyncCompleted stays false.
                if (!LiteLicensePS.IsValid && pmEnt.Files.Count() > 99)
                {
                    CyvaRia.Alerts.Warning("Unregistered version can not scan for more photos");
                    return;
                }

                // Reported directly, since the parsing task that feeds the notification set has
                // not started yet.
                bckWorker.ReportProgress(0, "progress: Building file list");

                // get all files from db into a Dictionary<string,File>
                var dbFiles = pmEnt.Files.ToDictionary(x => $"{x.Directory_id}/{x.Name}", StringComparer.InvariantCultureIgnoreCase);

                // get all files into newFiles list and exitingFiles Dictionary<string,DiskToDbFileMapper>
                foreach (var dir in directories)
                {
                    // EnumFiles matches disk files against the dbFiles built just above. Every
                    // match lands in existingFiles, which later decides what is deleted.
                    EnumFiles(pmEnt, dbFiles, dir);
                }

                // Cancelled during the walk, so nothing has been parsed or deleted yet.
                if (bckWorker.CancellationPending) { return; }
        
                var cancellationSource = new CancellationTokenSource();
                // The task works on the finished newFiles and existingFiles dictionaries and hands
                // its results back through parsedFilesQueue.
                var parseTask = Task.Factory.StartNew(() => this.ParseFiles(cancellationSource.Token), cancellationSource.Token);
                
                cameras.Clear();
                foreach (var c in pmEnt.Cameras)
                {
                    // Indexer assignment lets a later row with the same name, ignoring case,
                    // replace an earlier one.
                    cameras[c.Name] = c;
                }

                lenses.Clear();
                foreach (var l in pmEnt.Lenses)
                {
                    lenses[l.Name] = l;
                }

                // Query minDate                    
                minDate = pmEnt.Files.Min(x => x.Creation_date) ?? DateTime.Now;
                // Each pair is seeded so that, on an empty table, the first parsed value widens
                // it: min starts high and max starts low. minDate starts at the current time, so
                // only older photos lower it.
                maxDate = pmEnt.Files.Max(x => x.Creation_date) ?? DateTime.MinValue;
                // Uses the same megapixel formula as UpdateFile, so the values compare directly.
                minRes = pmEnt.Files.Min(x => x.Width * x.Height / 1000000) ?? int.MaxValue;
                maxRes = pmEnt.Files.Max(x => x.Width * x.Height / 1000000) ?? int.MinValue;
                minFocLen = pmEnt.Files.Min(x => x.Focal_length_35) ?? double.MaxValue;
                maxFocLen = pmEnt.Files.Max(x => x.Focal_length_35) ?? double.MinValue;
                minIso = pmEnt.Files.Min(x => x.Iso) ?? Int32.MaxValue;
                maxIso = pmEnt.Files.Max(x => x.Iso) ?? Int32.MinValue;
                minFnumber = pmEnt.Files.Min(x => x.Fnumber) ?? double.MaxValue;
                maxFnumber = pmEnt.Files.Max(x => x.Fnumber) ?? double.MinValue;
                minExp = pmEnt.Files.Min(x => x.Exposure) ?? double.MaxValue;
                maxExp = pmEnt.Files.Max(x => x.Exposure) ?? double.MinValue;

                // if cancellation pending then stop forEach further below
                if (bckWorker.CancellationPending)
                {
                    // Stops the parsing task and waits at most five seconds before leaving; the
                    // using block then disposes the context.
                    cancellationSource.Cancel();
                    parseTask.Wait(5000);
                    return;
                }

                // remove db entries for files no longer on disk
                try
                {
                    // delete files no on disk
                    if (limitToFiles == null)
                    {
                        // select the DbFile of all entries that are NOT in the existingFiles dictionary
                        var missingFiles = dbFiles.Where(x => !existingFiles.ContainsKey(x.Key)).Select(x => x.Value).ToArray();
                        // Rows seen on disk are in existingFiles, and every other database row is
                        // removed. New files were never in dbFiles, so they are not affected.
                        foreach (var db in missingFiles)
                            pmEnt.Files.Remove(db);

                        // Saves only when something was removed.
                        if (missingFiles.Length > 0)
                            pmEnt.SaveChanges();
                    }

                    if (bckWorker.CancellationPending)
                    {
                        cancellationSource.Cancel();
                        parseTask.Wait(5000);
                        return;
                    }

                    // Number of new files to add before each batch save. It is reset after every
                    // save, including the saves forced by a new camera or lens.
                    var saveAfter = Properties.Settings.Default.SyncSaveAfter;

                    // Runs until the task has ended and no items remain.
                    while (!parseTask.IsCompleted || (parsedFilesQueue.IsEmpty == false))
                    {
                        // Cancellation inside the loop breaks rather than returns, so the rows
                        // handled so far are still saved after the loop.
                        if (bckWorker.CancellationPending) { cancellationSource.Cancel(); parseTask.Wait(5000); break; }
                        // Polls every 100 ms while the task is still producing.
                        if (parsedFilesQueue.IsEmpty) { Thread.Sleep(100); continue; }

                        DiskFileToDbMapper mapper;
                        // Only this thread dequeues, so a failed dequeue after IsEmpty was false
                        // is retried once after a second before the loop fails.
                        if (!parsedFilesQueue.TryDequeue(out mapper))
                        {
                            CyvaRia.Alerts.Debug("Can not dequeue next item");
                            Thread.Sleep(1000);
                            if (!parsedFilesQueue.TryDequeue(out mapper))
                                { throw new InvalidOperationException("Can not process next item"); }
                        }

                        #region if dbFile is null then this is just a signaling item
                        // Marker items from UpdateProgress and from the end of the new-file pass
                        // carry no row. One with IsNew set marks the end of new files and forces a
                        // save of the batch still pending.
                        if (mapper.DbFile == null)
                        {
                            if (mapper.IsNew)
                            {
                                // signal to save all files this far
                                pmEnt.SaveChanges();
                            }
                            if (progressNotifications.Count > 0)
                            {
                                this.Notify();
                            }
                            continue;  // to next entry
                        }
                        #endregion
    
                        #region Camera
                        //
                        //   Camera
                        //
                        if (!String.IsNullOrEmpty(mapper.Camera))
                        {
                            // Cache lookup by name, ignoring case; a hit attaches the existing
                            // Camera row.
                            if (cameras.ContainsKey(mapper.Camera))
                            {
                                mapper.DbFile.Camera = cameras[mapper.Camera];
                            }
                            else
                            {
                                var c = new Camera { Name = mapper.Camera };
                                pmEnt.Cameras.Add(c);
                                // Saving here also writes any pending file rows, which is why
                                // saveAfter is reset.
                                pmEnt.SaveChanges();    // so we can use the camera id later
                                saveAfter = Properties.Settings.Default.SyncSaveAfter;

                                // Cached so later files of the same model reuse this row, and
                                // "camera" is queued for the progress handler.
                                cameras[mapper.Camera] = mapper.DbFile.Camera = c;
                                progressNotifications.TryAdd("camera", true);
                            }
                        }

                        // The camera's coefficient works both ways. A file with 50 mm and no 35mm
                        // value on a camera with coef 1.5 gets 75 mm. A file with 50 mm and 80 mm
                        // on a camera whose coef is below 0.01 sets coef to 1.6. Only a coef above
                        // 0.9 is applied.
                        if (mapper.DbFile.Camera != null)
                        {
                            // check for and fill in missing values
                            if (!mapper.DbFile.Focal_length_35.HasValue)
                            { 
                                // not set so either calc it or use fixed value
                                if (mapper.DbFile.Focal_length.HasValue && mapper.DbFile.Camera.Focal_length_coef > 0.9)
                                {
                                    // focal length set and the camera has a coef, so calc focal_35
                                    mapper.DbFile.Focal_length_35 = mapper.DbFile.Focal_length.Value * mapper.DbFile.Camera.Focal_length_coef;
                                }
                            }

                            // The new coefficient is set on the tracked Camera row, so the next
                            // SaveChanges writes it.
                            if (mapper.DbFile.Focal_length.HasValue && mapper.DbFile.Focal_length.Value > 0 && mapper.DbFile.Focal_length_35.HasValue && mapper.DbFile.Focal_length_35.Value > 0 && mapper.DbFile.Camera.Focal_length_coef < 0.01)
                            {
                                // focal_length and focal_length_35 is set, by camera coef is not, so calc coef
                                mapper.DbFile.Camera.Focal_length_coef = Math.Round(mapper.DbFile.Focal_length_35.Value / mapper.DbFile.Focal_length.Value, 1);
                            }
                        }
                        #endregion

                        #region Lens
                        //
                        //   Lens
                        //
                        if (!String.IsNullOrEmpty(mapper.Lens))
                        {
                            // Same cache lookup as for cameras, ignoring case.
                            if (lenses.ContainsKey(mapper.Lens))
                            {
                                mapper.DbFile.Lens = lenses[mapper.Lens];
                            }
                            else
                            {
                                var l = new Lens { Name = mapper.Lens };
                                pmEnt.Lenses.Add(l);
                                // Saving here also writes pending file rows, hence the reset of
                                // saveAfter.
                                pmEnt.SaveChanges();    // so we can use the lens id later
                                saveAfter = Properties.Settings.Default.SyncSaveAfter;

                                // Cached for later files, and "lens" is queued for the progress
                                // handler.
                                lenses[mapper.Lens] = mapper.DbFile.Lens = l;
                                progressNotifications.TryAdd("lens", true);
                            }
                        }
                        #endregion

                        #region Save & Notify
                        //
                        //   Save & Notify
                        //
                        if (mapper.IsNew)
                        {
                            // New rows are saved every saveAfter files. With a setting of 100, the
                            // 100th added file triggers the save and then the pending
                            // notifications.
                            pmEnt.Files.Add(mapper.DbFile);
                            // A setting of 0 or less never reaches zero here, so new rows wait for
                            // the end-of-new-files marker or the final save.
                            if (--saveAfter == 0)
                            {
                                pmEnt.SaveChanges();
                                saveAfter = Properties.Settings.Default.SyncSaveAfter;

                                if (progressNotifications.Count > 0)
                                {
                                    this.Notify();
                                }
                            }
                        }
                        else
                        {
                            // Changed existing rows are saved one at a time, each followed by the
                            // pending notifications.
                            pmEnt.SaveChanges();
                            if (progressNotifications.Count > 0)
                            {
                                this.Notify();
                            }
                        }
                        #endregion
                    }

                    // Writes the last partial batch, including after a cancellation break.
                    pmEnt.SaveChanges();     // last in case not already done
                    if (progressNotifications.Count > 0)
                    {
                        this.Notify();
                    }

                    // The first file that could not be read is passed on to the caller once the others are done.
                    parseTask.GetAwaiter().GetResult();
                }
                finally
                {
                    // if there are changes to save, we got some, so notify main form
                    this.ChangesFound = pmEnt.ChangesSaved;
                }
            }
            // Checked after the context is disposed, so a cancellation that arrives after the loop
            // still marks the sync incomplete.
            SyncCompleted = !bckWorker.CancellationPending;
        }

        #endregion

        #region private

		/// <summary>
		/// Replaces any earlier "progress:" key with the new text, so only the latest status is
		/// pending. It then enqueues a marker so the drain loop calls Notify without waiting for a
		/// file.
		/// </summary>
		private void UpdateProgress(string newP)
		{
			var prev = progressNotifications.Where(x => x.Key.StartsWith("progress:")).Select(x => x.Key).ToList();
			if (prev.Count > 0)
			{
				foreach (var k in prev) { progressNotifications.TryRemove(k, out _); }
			}
			progressNotifications.TryAdd(string.Format("progress:{0}", newP), true);
			// after adding progress notification, add null values to parsedFilesQueue to trigger loop optimization
			parsedFilesQueue.Enqueue(new DiskFileToDbMapper { IsNew = false, DbFile = null });
		}

		// the thread that parses all files
		private void ParseFiles(CancellationToken cancelToken)
        {
            // All new files are processed and queued first, followed by a marker with IsNew set
            // that forces their save. Existing files are checked next, and only the changed ones
            // are queued. Progress goes out every 10 files, and a final "Finalizing sync" marker
            // follows. Cancellation returns at once, with no further markers and no collected
            // error.
            var totalNewFiles = newFiles.Count;
            var totalExistingFiles = existingFiles.Count;

            var idxFiles = 0;
            var idxExisting = 0;
            // A file locked or deleted during the scan is passed over, and its error thrown at the end.
            IOException readError = null;

            // With no new files, no save marker is queued; the final save after the drain loop
            // covers any other rows.
            if (totalNewFiles > 0)
            {
				// process new files
	            UpdateProgress(string.Format("Adding new files: 0 of {0}", totalNewFiles));

                foreach (var mapper in newFiles.Values)
				{
					if (cancelToken.IsCancellationRequested) { return; }
                    // returns false if file was not changed so no need to update db
                    try
                    {
                        // A new file is queued whatever UpdateFile returns, since it must be added
                        // to the database.
                        this.UpdateFile(mapper);
                        parsedFilesQueue.Enqueue(mapper);
                    }
                    catch (IOException ex) { readError = readError ?? ex; }

                    // Example: with 25 new files, progress is reported after files 10 and 20, and
                    // the count 25 itself is not shown.
                    if (++idxFiles % 10 == 0)
                    {
                        // update progress every 10 files
						UpdateProgress( string.Format("Adding new files: {0} of {1}", idxFiles, totalNewFiles) );
                    }
                }
                
                // signal that all new files are processed
                parsedFilesQueue.Enqueue(new DiskFileToDbMapper { IsNew = true, DbFile = null });
            }

            if (totalExistingFiles > 0)
            {
				// process existing files
				UpdateProgress( string.Format("Checking for changed files: 0 of {0}", totalExistingFiles) );

				foreach (var mapper in existingFiles.Values)
				{
					if (cancelToken.IsCancellationRequested) { return; }
					// returns false if file was not changed so no need to update db
					try
					{
						// Unchanged files are not queued, so they cost no database work.
						if (this.UpdateFile(mapper))
	                    {
	                        parsedFilesQueue.Enqueue(mapper);
	                    }
					}
					catch (IOException ex) { readError = readError ?? ex; }

                    if (++idxExisting % 10 == 0)
                    {
                        // update progress every 10 files
						UpdateProgress(string.Format("Checking for changed files: {0} of {1}", idxExisting, totalExistingFiles));
                    }
                }
            }

			UpdateProgress("Finalizing sync");
            // Thrown after every other file is queued, so the task faults and Synchronize rethrows
            // the error once the drain loop has saved the rest.
            if (readError != null) { throw readError; }
        }

        // implements IDisposable
        public void Dispose()
        {
            // Both fields are set to null after disposal, so a second Dispose does nothing.
            // Because the exif reader is static, disposing any instance stops it for all of them.
            if (this.md5 != null)
            {
            	this.md5.Dispose(); 
            	this.md5 = null; 
            }
            
            if (DirectoryWalker.exif != null)
            {
            	DirectoryWalker.exif.Dispose();
            	DirectoryWalker.exif = null; 
            }
        }

        #endregion
    }

}	// end of namespace
