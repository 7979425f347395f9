/*
 * Runs a WPF screen that mirrors update files from an FTP server onto a chosen removable drive.
 * StartDownload sets the UI state, builds an FtpClient and starts a BackgroundWorker. On the
 * worker, SyncFtpToUsb first checks for a newer build of this program. It then lists remote
 * folders into a Folder tree, prunes the tree by brand, machine type and app, and hands it to
 * SynchronizeFiles. SynchronizeFiles downloads missing or resized files and deletes drive files
 * the listing lacks. Progress is marshalled to the UI thread into DownloadPercentage and
 * StatusText, and the worker's completion handler either relaunches through a generated batch file
 * or resets the screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Collections.ObjectModel;
using System.Reflection;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using CrimperUpdate.Exceptions;
using Trace = System.Diagnostics.Trace;

namespace CrimperUpdate.ViewModels
{
    public class DownloadViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Remote top-level folder names, also matched as folder names on the drive when
        /// SynchronizeFiles cleans up.
        /// </summary>
        private readonly string CrimperMenu = "CrimperMenu";
        private readonly string ECrimp = "ECrimp";
        /// <summary>
        /// Every FtpClient here is built from these three values, through GetHost and GetUsername.
        /// </summary>
        private const string Host = "ftp://files.example";
		private const string Username = "ftpuser";
		private const string Password = "<PASSWORD>";


        /// <summary>
        /// Remote Android app folder, chosen in StartDownload from IsPublishedSelected; the worker
        /// reads it, so it must be set before RunWorkerAsync.
        /// </summary>
        private string mAppUpdateFolder;

        public ObservableCollection<DriveInfo> AvailableRemovableDrives { get; private set; }
        public DriveInfo SelectedRemovableDrive { get; set; }

        /// <summary>
        /// Rebuilds the collection in place so bindings to it stay valid, and selects the first
        /// drive, or null when none is present. Both notifications are raised here by hand because
        /// SelectedRemovableDrive's setter raises none and CanStartDownloading depends on it.
        /// </summary>
        public void RefreshDrives()
        {
            AvailableRemovableDrives.Clear();
            var drives = DriveInfo.GetDrives().Where(s => s.DriveType == DriveType.Removable);
            foreach (DriveInfo driveInfo in drives)
            {
                AvailableRemovableDrives.Add(driveInfo);
            }
            SelectedRemovableDrive = AvailableRemovableDrives.FirstOrDefault();
            OnPropertyChanged("SelectedRemovableDrive");
            OnPropertyChanged("CanStartDownloading");
        }

        /// <summary>
        /// Chooses between the published and _Unpublished remote folders, both for the Android apps
        /// and for this program's own updates.
        /// </summary>
        private bool mIsPublishedSelected = true;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
			{
                PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
        }

        public event EventHandler DownloadCompletedEvent;
        public event EventHandler DownloadProgressChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsPublishedSelected
        {
            get
            {
                return mIsPublishedSelected;
            }
            set
            {
                mIsPublishedSelected = value;
                OnPropertyChanged("IsPublishedSelected");
            }

        }

        /// <summary>
        /// Recomputed on each read, and the setters of the values it depends on raise its
        /// notification. The RootDirectory check rejects a drive removed since the last refresh.
        /// </summary>
        public bool CanStartDownloading
        {
            get { return MachineTypeSelected && !IsDownloading && SelectedRemovableDrive != null && SelectedRemovableDrive.RootDirectory.Exists; }
        }

        private bool mMachineTypeSelected;
        private string mSelectedMachineType;
        /// <summary>
        /// Counts for the current sync: the total covers only files that need downloading, while
        /// the received count grows with progress events and also decides UsbAlreadyUpToDate.
        /// </summary>
        private long mTotalBytesToReceive;
        private long mTotalBytesReceived;
        /// <summary>
        /// Set when SynchronizeFiles starts; GetDownloadSpeed averages over the time since then.
        /// </summary>
        private DateTime mDownloadStartTime;

        /// <summary>
        /// When true, the whole brand folder under CrimperMenu is listed instead of one machine
        /// type, and MachineTypeSelected reads true.
        /// </summary>
        private bool mDownloadAllMachineTypes;
        public bool DownloadAllMachineTypes
        {
            get
            {
                return mDownloadAllMachineTypes;
            }
        }

        /// <summary>
        /// Reading true when all types are requested lets a download start with no single type
        /// chosen.
        /// </summary>
        public bool MachineTypeSelected
        {
            get { return (mMachineTypeSelected|| mDownloadAllMachineTypes ); }				
            set
			{ 
				mMachineTypeSelected = value;
                OnPropertyChanged("MachineTypeSelected");
                OnPropertyChanged("CanStartDownloading");
			}
        }

        private List<string> mMachineTypes;
        public List<string> MachineTypes
        {
            get { return mMachineTypes; }
        }

        private double mDownloadPercentage;

        /// <summary>
        /// Ranges from 0 to 100 during a sync; the equality check skips notifications when a
        /// progress report leaves the value unchanged.
        /// </summary>
        public double DownloadPercentage
		{
            get { return mDownloadPercentage; }
			set
			{
                if (value != mDownloadPercentage)
				{
                    mDownloadPercentage = value;
					OnPropertyChanged("DownloadPercentage");
				}
			}
		}

        /// <summary>
        /// Shows a percentage only while a download runs and its byte total is known; both
        /// IsDownloading and IsProgressIndeterminate raise this notification.
        /// </summary>
        public bool ShowProgressPercent
        {
            get { return IsDownloading && !IsProgressIndeterminate; }
        }

        /// <summary>
        /// True while remote folders are being listed, before any byte total exists.
        /// </summary>
        private bool mIsProgressIndeterminate;
        public bool IsProgressIndeterminate
        {
            get { return mIsProgressIndeterminate; }
            set
			{
                if( value != mIsProgressIndeterminate )
				{
                    mIsProgressIndeterminate = value;
					OnPropertyChanged("IsProgressIndeterminate");
                    OnPropertyChanged("ShowProgressPercent");
				}
			}
        }

        private bool mIsDownloading = false;
        public bool IsDownloading
        {
            get { return mIsDownloading; }
            set
			{
                if( value != mIsDownloading )
				{
                    mIsDownloading = value;
					OnPropertyChanged("IsDownloading");
                    OnPropertyChanged("ShowProgressPercent");
                    OnPropertyChanged("CanStartDownloading");
				}
			}
        }

        private string mStatusText;
        public string StatusText
        {
            get { return mStatusText; }
            set
			{
                if( value != mStatusText )
				{
                    mStatusText = value;
					OnPropertyChanged("StatusText");
				}
			}
        }

        /// <summary>
        /// mClient is replaced on each StartDownload and carries the progress handler, while
        /// directory listings use their own clients from GetDirectoryListing. mSyncWorker runs
        /// SyncFtpToUsb off the UI thread.
        /// </summary>
        private FtpClient mClient;
        private BackgroundWorker mSyncWorker;

        /// <summary>
        /// Set only after SynchronizeFiles returns without throwing; the completion handler uses it
        /// to choose between the up-to-date notice and going back to the options.
        /// </summary>
        private bool mCompleted;

        /// <summary>
        /// Builds the drive list, wires the worker, and selects the first machine type, which also
        /// marks a type as chosen.
        /// </summary>
        public DownloadViewModel()
        {
            AvailableRemovableDrives = new ObservableCollection<DriveInfo>();
            RefreshDrives();

            IsDownloading = false;

            mSyncWorker = new BackgroundWorker();
            mSyncWorker.DoWork += SyncFtpToUsb;
            // Runs on the UI thread after SyncFtpToUsb returns. A relaunch batch written by
            // CheckForUpdatedApp takes priority: the user is told, the batch is started and the
            // window closes, so no error or status update follows.
            mSyncWorker.RunWorkerCompleted += (sender, args) =>
                                                  {
                                                      if (System.IO.File.Exists(RelaunchBatchFilePath))
                                                      {
                                                          MessageBox.Show("A new version of this application has been downloaded.\r\nPress OK to re-launch it.", "Crimper Update", MessageBoxButton.OK, MessageBoxImage.Information);
                                                          Process.Start(RelaunchBatchFilePath);
                                                          Application.Current.MainWindow.Close();
                                                          return;
                                                      }

                                                      // args.Error holds only exceptions that escaped
                                                      // SyncFtpToUsb, such as those from the self-update
                                                      // check; failures inside its try blocks were already
                                                      // shown, and ShowErrorMessage ignores null.
                                                      ShowErrorMessage(args.Error);
                                                      IsDownloading = false;
                                                      // A finished sync re-reads UsbAlreadyUpToDate so the
                                                      // view can report that nothing needed copying.
                                                      // Otherwise the options screen returns with the
                                                      // status cleared.
                                                      if (Completed)
                                                      {
                                                          OnPropertyChanged("UsbAlreadyUpToDate");
                                                      }
                                                      else
                                                      {
                                                          SelectingOptions = true;
                                                          StatusText = "";
                                                          IsProgressIndeterminate = false;
                                                      }
                                                      
                                                  };

            mMachineTypes = new List<string> { "GC-32TSi", "GC-96" };
            SelectedMachineType = mMachineTypes.First();
        }

        /// <summary>
        /// Any assignment, even null, marks a machine type as chosen; SyncFtpToUsb appends this
        /// value to the brand path under CrimperMenu.
        /// </summary>
        public string SelectedMachineType
        {
            get
            {
                return mSelectedMachineType;
            }
            set
            {
                mSelectedMachineType = value;
                OnPropertyChanged("SelectedMachineType");
                MachineTypeSelected = true;
            }
        }

        private void RaiseDownloadCompleteEvent()
        {
            if(DownloadCompletedEvent != null)
			{
                DownloadCompletedEvent(this, new EventArgs());
			}
        }

        /// <summary>
        /// Downloads run on the worker thread, so each update goes through Dispatcher.Invoke, which
        /// blocks the worker until the UI has applied it. Only the delta is summed, because the
        /// running total spans every file in the sync. Example: 50,000 received of 200,000 gives
        /// (100 / 200,000) * 50,000 = 25.
        /// </summary>
        private void MClientOnFtpDownloadProgressChanged(object sender, FtpDownloadProgressChangedEventArgs ftpDownloadProgressChangedEventArgs)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                mTotalBytesReceived += ftpDownloadProgressChangedEventArgs.BytesReceivedSinceLastProgressUpdate;
                DownloadPercentage = (100f / mTotalBytesToReceive) * mTotalBytesReceived;

                StatusText = String.Format("Speed: {0}/s", GetFormattedSpeed());
                RaiseDownloadProgressChangedEvent();
            });
        }

        private void RaiseDownloadProgressChangedEvent()
        {
            if (DownloadProgressChanged != null)
            {
                DownloadProgressChanged(this, new EventArgs());
            }
        }

        private string GetFormattedSpeed()
        {
            return HumanReadableByteCount(GetDownloadSpeed(), true);
        }

        /// <summary>
        /// Picks the unit power as the floor of the logarithm of bytes in that unit, then divides
        /// by that power and prints one decimal in the current culture. With si true, 1,500 gives
        /// exp 1, prefix k and "1.5 kB"; with si false, 2,048 gives prefix Ki and "2.0 KiB". Values
        /// below the unit, including 0 and negatives, print as plain bytes.
        /// </summary>
        public static String HumanReadableByteCount(long bytes, bool si)
        {
            int unit = si ? 1000 : 1024;
            if (bytes < unit)
                return bytes + " B";
            int exp = (int)(Math.Log(bytes) / Math.Log(unit));
            String pre = (si ? "kMGTPE" : "KMGTPE")[exp - 1] + (si ? "" : "i");
            return string.Format("{0:F1} {1}B", bytes / Math.Pow(unit, exp), pre);
        }

        /// <summary>
        /// Average bytes per second since the sync began, not the current rate: 5,000,000 bytes
        /// after 2,000 ms gives 2,500,000, shown as 2.5 MB/s.
        /// </summary>
        private int GetDownloadSpeed()
        {
            TimeSpan deltaTime = DateTime.Now - mDownloadStartTime;
            return (int)(1000.0f * mTotalBytesReceived / deltaTime.TotalMilliseconds);
        }

        /// <summary>
        /// Runs on the worker thread. It first downloads every listed file that the drive lacks or
        /// holds at a different length. Then, for each top-level remote folder, it deletes drive
        /// files missing from the listing and prunes empty folders. File names from
        /// GetListOfFilesWithPaths serve as both the remote path and the path relative to the drive
        /// root.
        /// </summary>
        private void SynchronizeFiles(Folder FilesOnFtp, string path)
        {
            List<File> allFiles = FilesOnFtp.GetListOfFilesWithPaths();
            
            // The total leaves out skipped files, so the percentage reaches 100 on the files
            // actually fetched.
            List<File> filesToDownload = RemoveExistingFiles(allFiles, path);
            mTotalBytesToReceive = GetTotalBytes(filesToDownload);
            mTotalBytesReceived = 0;

            // Reset for each sync so the speed averages over this run only.
            mDownloadStartTime = DateTime.Now;

            foreach(File file in filesToDownload)
            {
                string destination = Path.Combine(path, file.Name);
                mClient.Download(file.Name, destination);
            }


            foreach(Folder folder in FilesOnFtp.Files)
            {
                string pathToSearch = Path.Combine(path, folder.Name);

                // A folder such as CrimperMenu\brand\type is cleaned from its first segment, so
                // every file under CrimperMenu on the drive is checked against the listing, not
                // just the selected type's files. A name starting with a backslash is not split.
                if(folder.Name.IndexOf("\\") > 0)
                {
                    pathToSearch = Path.Combine(path, folder.Name.Substring(0, folder.Name.IndexOf("\\")));
                }

                // Nothing to clean when the drive has no such folder yet.
                if(!Directory.Exists(pathToSearch))
                {
                    continue;
                }

                string[] allFilesOnUsb = Directory.GetFiles(pathToSearch, "*.*", SearchOption.AllDirectories);
                foreach(string file in allFilesOnUsb)
                {
                    // The comparison ignores case on the full path, so a drive file that differs
                    // only in case from a listed name is kept.
                    if(!FileIsOnFtp(path, file, allFiles))
                    {
                        System.IO.File.Delete(file);
                        Trace.WriteLine(String.Format("Deleting {0}", file));
                    }
                }
                // Runs after the deletions so folders they emptied are removed too.
                deleteEmptyDirectories(pathToSearch);
            }
        }
        /// <summary>
        /// Recurses into children before testing a folder, so nested empty folders are removed
        /// bottom-up in one pass. startLocation itself is never deleted, and the non-recursive
        /// Delete is reached only for folders already found empty.
        /// </summary>
        static void deleteEmptyDirectories(string startLocation)
        {
            foreach(var directory in Directory.GetDirectories(startLocation))
            {
                deleteEmptyDirectories(directory);
                if(Directory.GetFiles(directory).Length == 0 &&
                    Directory.GetDirectories(directory).Length == 0)
                {
                    Directory.Delete(directory, false);
                    Trace.WriteLine(String.Format("Deleting empty folder {0}", directory));
                }
            }
        }


        /// <summary>
        /// Scans the whole listing for each drive file, combining every listed name with the drive
        /// root the same way the download did.
        /// </summary>
        private bool FileIsOnFtp(string rootPath, string file, List<File> filesOnFtp)
        {
            foreach(File ftpFile in filesOnFtp)
            {
                if(file.ToLowerInvariant() == Path.Combine(rootPath, ftpFile.Name).ToLowerInvariant())
                {
                    return true;
                }
            }
            return false;
        }

        private long GetTotalBytes(List<File> files)
        {
            return files.Sum(file => file.Bytes);
        }

        private List<File> RemoveExistingFiles(List<File> files, string path)
        {
            return files.Where(file => !FileMatches(file, path)).ToList();
        }

        /// <summary>
        /// A drive file counts as current when it exists with the listed byte count. Contents and
        /// timestamps are not compared, so a changed file of equal size is not fetched again.
        /// </summary>
        private bool FileMatches(File file, string path)
        {
            string fullPath = Path.Combine(path, file.Name);
            if (System.IO.File.Exists(fullPath))
            {
                var info = new FileInfo(fullPath);
                if (info.Length == file.Bytes)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Worker entry point, and the order of its steps matters. An old relaunch batch is deleted
        /// first, so a batch present afterwards means CheckForUpdatedApp just wrote one; the sync
        /// is then skipped and the completion handler relaunches. Exceptions from the self-update
        /// check reach that handler as args.Error, while the listing and sync stages each catch and
        /// show their own errors.
        /// </summary>
        private void SyncFtpToUsb(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            if (System.IO.File.Exists(RelaunchBatchFilePath))
            {
                System.IO.File.Delete(RelaunchBatchFilePath);
            }

            CheckForUpdatedApp();

            if (System.IO.File.Exists(RelaunchBatchFilePath))
            {
                return;
            }

            // Root of the tree passed to SynchronizeFiles; each child is a listing named by its
            // full remote path.
            var FilesOnFtp = new Folder();
            try
            {
                List<string> updateFoldersToDownload = new List<string>{ECrimp};
                if (BrandInfo.AppFoldersToDownload.Contains(CrimperMenu))
                {
                    // A single machine type adds one more level, e.g. CrimperMenu\brand\GC-96.
                    var crimperMenuMachineTypeFolder = CrimperMenu + "\\" + BrandInfo.LowerCaseBrandName;
                    if(mDownloadAllMachineTypes)
					{
                        updateFoldersToDownload.Add(crimperMenuMachineTypeFolder);
					}
                    else
					{
                        updateFoldersToDownload.Add(crimperMenuMachineTypeFolder + "\\" +
                                                    SelectedMachineType);
					}

                    foreach (var folder in updateFoldersToDownload)
                    {
                        FilesOnFtp.Files.Add(GetDirectoryListing(folder));
                    }
                }

                // Keeps only ECrimp entries whose names contain the lowercase brand name, ignoring
                // case on the entry name.
                var eCrimpFolder = FilesOnFtp.Files.FirstOrDefault(s => s.Name == ECrimp) as Folder;
                if (eCrimpFolder != null )
                {
                    eCrimpFolder.Files.RemoveAll(s => !s.Name.ToLowerInvariant().Contains(BrandInfo.LowerCaseBrandName));
                }

                var appsFolder = GetDirectoryListing(mAppUpdateFolder);
                FilesOnFtp.Files.Add(appsFolder);

                // Uses an index because entries are removed while iterating; each RemoveAt is
                // followed by j-- so the entry shifted into slot j is still visited.
                for (int j = 0; j < appsFolder.Files.Count; j++)
                {
                    var appFolder = appsFolder.Files[j] as Folder;
                    // Plain files and empty app folders are dropped.
                    if (appFolder == null || appFolder.Files.Count == 0)
                    {
                        appsFolder.Files.RemoveAt(j);
                        j--;
                        continue;
                    }
                    if( AppFolderShouldBeDownloaded(appFolder))
                    {
                        // Keeps only the last entry in listing order, taken as the newest version
                        // folder, so earlier versions are not downloaded. Any entry sharing that
                        // name would also survive.
                        appFolder.Files.RemoveAll(s => s.Name != appFolder.Files.LastOrDefault().Name);

                        var latestApkFolder = appFolder.Files.First() as Folder;

                        // Same remove-and-step-back pattern as the outer loop; it keeps text files
                        // and brand-prefixed packages.
                        for (int i = 0; i < latestApkFolder.Files.Count; i++)
                        {
                            if (!ApkShouldBeDownloaded(latestApkFolder.Files[i].Name))
                            {
                                latestApkFolder.Files.RemoveAt(i);
                                i--;
                            }
                        }
                        
                    }
                    else
                    {
                        appsFolder.Files.RemoveAt(j);
                        j--;
                    }
                        
                }
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() => ShowErrorMessage(ex));
                return;
            }
			
			// Listing is finished and a byte total is about to exist, so the bar switches to a
			// percentage; the bound property is set on the UI thread.
			Application.Current.Dispatcher.Invoke(() =>
			{

				IsProgressIndeterminate = false;		
				

			});
			try
			{
				// Files land under the drive root, mirroring the remote paths.
				string drive = SelectedRemovableDrive.RootDirectory.FullName;
				
				SynchronizeFiles(FilesOnFtp, drive);					
				Completed = true;
				Application.Current.Dispatcher.Invoke(RaiseDownloadCompleteEvent);                
                
			}
			catch (Exception ex)
			{
				Application.Current.Dispatcher.Invoke(() => ShowErrorMessage(ex));                
			}
        
        }

        /// <summary>
        /// Sits beside the running executable; its existence is the signal passed between
        /// CheckForUpdatedApp, SyncFtpToUsb and the completion handler.
        /// </summary>
        string RelaunchBatchFilePath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "relaunch.bat");
            }
        }

        /// <summary>
        /// Lists this program's update folder and takes the last entry as the newest version
        /// folder. For each file there whose name carries a version above Version, it downloads the
        /// file beside the running exe and writes relaunch.bat. An empty listing, or a last entry
        /// that is a file, means no update.
        /// </summary>
        private void CheckForUpdatedApp()
        {
            string appFolder = String.Format("AppUpdates\\Windows{0}\\CrimperUpdate", IsPublishedSelected ? "" : "_Unpublished");
            Folder appsFolder = GetDirectoryListing(appFolder);
            string fullPath = Assembly.GetEntryAssembly().Location;

            Folder versionFolder = appsFolder.Files.LastOrDefault() as Folder;
            if(versionFolder == null)
            {
                return;
            }

            foreach (File file in versionFolder.Files)
            {
                float version = GetFileVersion(file.Name);
                if (version > Version)
                {
                    string destination = Path.Combine(Path.GetDirectoryName(fullPath), file.Name);
                    mClient.Download(String.Format("{0}\\{1}\\{2}", appFolder, versionFolder.Name, file.Name), destination);

                    // The batch stops the running process by an image name built from
                    // BrandInfo.BrandName, deletes the current exe and starts the downloaded one.
                    string commands = String.Format("taskkill /im \"{0}CrimperUpdate.exe\"\r\ndel \"{1}\"\r\nstart \"\" \"{2}\"", BrandInfo.BrandName, fullPath, destination);

                    System.IO.File.WriteAllText(RelaunchBatchFilePath, commands);
                }
            }
        }

        /// <summary>
        /// Reads the text between "_v" and ".exe" in a brand-prefixed name, using the invariant
        /// culture so a dot is the decimal separator. Names that don't match give 0, which never
        /// beats a positive Version; if Version is left at 0, any matching positive version counts
        /// as newer. A capture that isn't a number makes float.Parse throw out of the worker.
        /// </summary>
        private float GetFileVersion(string exeFileName)
        {
            Match match = Regex.Match(exeFileName, BrandInfo.BrandName + "CrimperUpdate_v(.+)\\.exe");
            if(match.Success)
            {
                return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            return 0;
        }

        /// <summary>
        /// The file name is lowercased, so both checks ignore its case; text files are always kept.
        /// </summary>
        private bool ApkShouldBeDownloaded(String fileName)
        {
            if(fileName.ToLowerInvariant().EndsWith(".txt"))
            {
                return true;
            }
            return fileName.ToLowerInvariant().StartsWith(BrandInfo.LowerCaseBrandName);
        }

        /// <summary>
        /// Compares the folder name, cut at its first underscore, with each entry of
        /// AppFoldersToDownload, ignoring case: "Viewer_Beta" becomes "viewer". An underscore at
        /// position 0 leaves the name whole.
        /// </summary>
        private bool AppFolderShouldBeDownloaded(Folder appFolder)
        {
            var name = appFolder.Name.ToLowerInvariant();
            var underscorePos = name.IndexOf("_");
            if(underscorePos > 0)
            {
                name = name.Substring(0, underscorePos);
            }
            foreach (var appFolderToDownload in BrandInfo.AppFoldersToDownload)
            {
                if(name == appFolderToDownload.ToLowerInvariant())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Call only while no sync runs, because RunWorkerAsync throws on a busy worker;
        /// CanStartDownloading guards this through IsDownloading. Everything the worker reads is
        /// set before it starts.
        /// </summary>
        public void StartDownload()
        {            
            SelectingOptions = false;
            IsDownloading = true;
            StatusText = "Searching for updates...";
            IsProgressIndeterminate = true;
            // A new client per run, so the progress handler is attached once to the client that
            // downloads.
            mClient = new FtpClient(GetHost(), GetUsername(), Password);
            mClient.FtpDownloadProgressChanged += MClientOnFtpDownloadProgressChanged;
            mAppUpdateFolder = "AppUpdates\\Android" + (IsPublishedSelected ? "" : "_Unpublished");
            mSyncWorker.RunWorkerAsync();
        }

        public bool Completed
        {
            get { return mCompleted; }
            set
			{
                mCompleted = value;
                OnPropertyChanged("Completed");
			}
        }

        private bool mSelectingOptions = true;
        public bool SelectingOptions
        {
            get { return mSelectingOptions; }
            set
			{
                mSelectingOptions = value;
                OnPropertyChanged("SelectingOptions");
			}
        }

	    /// <summary>
	    /// True when the last sync received no bytes, meaning every listed file already matched; it
	    /// also reads true before any sync has run.
	    /// </summary>
	    public bool UsbAlreadyUpToDate
        {
            get { return 0 == mTotalBytesReceived; }
	    }

        /// <summary>
        /// This program's version, compared as a float with versions parsed from remote exe names.
        /// </summary>
        private float mVersion;
        public float Version
        {
            get { return mVersion; }
            set { mVersion = value; }
        }

	    /// <summary>
	    /// Null is ignored so the completion handler can pass args.Error as it is. The main window
	    /// is the owner, so worker code calls this through the Dispatcher; the two FTP exception
	    /// types get their own titles, and anything else is reported as a failed drive update.
	    /// </summary>
	    private void ShowErrorMessage(Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            if (ex is FtpCannotConnectException)
            {
                MessageBox.Show(Application.Current.MainWindow, "Failed to connect to the ftp server please contact your network administrator.\n\n" + ex.Message, "Failed to connect to server", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (ex is FtpDownloadFailedException)
            {
                MessageBox.Show(Application.Current.MainWindow, "Failed to download one or more files from the ftp server.\n\n" + ex.Message, "Failed to download files", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(Application.Current.MainWindow, "Failed to update the USB drive.\n\n" + ex.Message, "Failed to update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        

        private string GetHost()
        {
            return Host;
        }

        private string GetUsername()
        {
            return Username;
        }

        /// <summary>
        /// Builds a Folder tree for one remote path, using a new client on each call, including
        /// each recursive call. It fetches a plain name list and a detailed list, and matches each
        /// name to its detail line to decide between folder and file and to read the size. The
        /// returned Folder is named by the path as passed, which SyncFtpToUsb relies on when
        /// looking up ECrimp.
        /// </summary>
        private Folder GetDirectoryListing(string directory)
        {
            FtpClient client = new FtpClient( GetHost(), GetUsername(), Password);
            List<string> items = client.DirectoryListing(directory, false);
            List<string> details = client.DirectoryListing(directory, true);

            Folder output = new Folder()
                                {
                                    Name = directory
                                };

            foreach (string name in items)
            {
                // Skips the "total" summary line that a detailed listing can contain.
                if (name.Trim().ToLower().StartsWith("total"))
				{
                    continue;
				}

                if (name.Equals(".") || name.Equals(".."))
                {
                    continue;
                }

                // Pairs a name with its detail line by suffix; Single throws when zero lines, or
                // more than one, end with that name, and that aborts the whole listing.
                if (IsDirectory(details.Single(s => s.EndsWith(" " + name))))
                {
                    // Recurses with a slash-terminated path; the child takes only the recursive
                    // call's entries and is named by its leaf name, not its full path.
                    output.Files.Add(new Folder
                    {
                        Name = name,
                        Files = GetDirectoryListing(directory + "/" + name + "/").Files
                    });
                }
                else
                {
                    long fileSize = GetFileSize(details.Single(s => s.EndsWith(" " + name)));
                    output.Files.Add(new File
                    {
                        Name = name,
                        Bytes = fileSize
                    });                    
                }
            }

            return output;
        }

        /// <summary>
        /// Splits on spaces, drops empty pieces and checks whether the first field, the Unix-style
        /// permission string, starts with "d".
        /// </summary>
        private bool IsDirectory(string details)
        {
            List<string> bits = details.Split(new[] { ' ' }).ToList();
            bits.RemoveAll(string.IsNullOrEmpty);
            return bits.First().StartsWith("d");
        }

        /// <summary>
        /// Takes the text starting three characters after the first colon; for a line ending "12:00
        /// name" that is " name", trimmed to "name".
        /// </summary>
        private string GetFileName(string details)
        {
            int pos = details.IndexOf(":") + 3;
            return details.Substring(pos).Trim();
        }

        /// <summary>
        /// Takes the fifth non-blank field, the size column of a Unix-style line (permissions,
        /// links, owner, group, size); "-rw-r--r-- 1 owner group 1234 ..." gives 1234. long.Parse
        /// throws if that field isn't a number.
        /// </summary>
        private long GetFileSize(string details)
        {
            string[] bits = details.Split(new[] {' '});
            string sizeString = bits.Where(s => !string.IsNullOrWhiteSpace(s)).ToList().ElementAt(4);
            return long.Parse(sizeString);
        }
    }
}
