/*
 * Installs or updates a browser extension from GitHub releases into a folder the user picks by
 * choosing its manifest.json. The window fetches the release list at startup and on request, tags
 * the first entry as latest and binds it to the version combo box. Picking a manifest sets the
 * shared extension folder and saves the path in the exe's app settings for the next launch. An
 * update downloads the release zip into that folder, empties its src folder, extracts the archive
 * over it and then re-reads the manifest to show the new installed version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LootTrackerUpdater
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Release objects bound to the version combo box through DataContext; each is a release
        /// JObject with an added display_value field used for the button caption.
        /// </summary>
        public ObservableCollection<JObject> Versions { get; set; }
        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            DebugLog.Text = "Please select version to install";
            // Created before InitializeProgram runs, because that method adds to it.
            Versions = [];
            InitializeProgram();
        }

        /// <summary>
        /// Set only by GetVersionFromManifestPath once the folder holding the manifest exists;
        /// StartUpdate_MouseDown refuses to run unless it names an existing directory.
        /// </summary>
        private string _extensionPath = "";
        private void InitializeProgram()
        {
            // If a path was saved by an earlier manifest selection, the installed version is shown
            // before the release list is fetched.
            var savedManifestPath = ConfigurationManager.AppSettings["ManifestLocation"];
            if (savedManifestPath != null)
            {
                var versionFromManifestPath = GetVersionFromManifestPath(savedManifestPath);
                PopulateFields(savedManifestPath, versionFromManifestPath);
            }

            // Blocks until the request completes; the awaits inside GetAllVersions use
            // ConfigureAwait(false), so the continuation does not need this UI thread.
            var result =  GetAllVersions().Result;
            // Only the exception branch of GetAllVersions returns text with this marker; a
            // non-success status returns an empty string instead.
            if (result.Contains("Error getting versions"))
            {
                DebugLog.Text += result;
                return;
            }
            // An empty string deserializes to null, so an HTTP error status ends up in the null
            // branch below.
            var jsonResult = JsonConvert.DeserializeObject<List<dynamic>>(result);
            var first = true;
            if (jsonResult == null)
            {
                DebugLog.Text += "\nAn error occured while trying to fetch latest version from github...";
                return;
            }
            // Json.NET materializes each JSON object in the array as a JObject, which lets the
            // loop write display_value into it.
            foreach (var jObject in jsonResult.Cast<JObject>())
            {
                jObject["display_value"] = jObject["tag_name"];
                // Only the first entry in the returned list is labelled Latest, e.g. tag "v2.4.0"
                // shows as "(Latest) v2.4.0".
                if (first)
                {
                    jObject["display_value"] = "(Latest) " + jObject["display_value"];
                    UpdateButton.Content = "Update to " + jObject["display_value"];
                    first = false;
                }
                Versions.Add(jObject);
            }
            SelectedVersion.SelectedIndex = 0;

        }
        /// <summary>
        /// Returns the raw JSON body on a success status, an error text containing "Error getting
        /// versions" on an exception, and an empty string for any other status.
        /// </summary>
        private static async Task<string> GetAllVersions()
        {
            Trace.WriteLine("Starting async");
            using var httpClient = new HttpClient();
            try
            {
                // GitHub's API rejects requests without a User-Agent, and these Accept and version
                // headers pick the JSON media type and API version.
                httpClient.DefaultRequestHeaders.Add("User-Agent", "Granblue-Fantasy-Tracker");
                httpClient.DefaultRequestHeaders.Add("Accept", "application/vnd.github+json");
                httpClient.DefaultRequestHeaders.Add("X-Github-Api-Version", "2022-11-28");
                var response = await httpClient.GetAsync("https://api.github.com/repos/lorrenex/Granblue-Fantasy-Tracker/releases").ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                Trace.WriteLine($"An error has occured: {response.StatusCode}, {response.ReasonPhrase}");
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error " + e.Message);
                return "\nError getting versions from https://api.github.com/repos/lorrenex/Granblue-Fantasy-Tracker/releases \n" + e.Message;
            }
            Trace.WriteLine("Return without response...");
                
            return string.Empty;
        }
        private string GetVersionFromManifestPath(string manifestPath)
        {
            // Returns a version string, "Unknown" when the manifest cannot be read or has no
            // version, or an error text; PopulateFields checks for the word "Error" in it.
            string retVersion;
            if (!File.Exists(manifestPath))
            {
                return "Error, file did not exist";
            }
            var extensionPath = "";
            try
            {
                // Cuts the last 14 characters (the length of "\manifest.json"), e.g.
                // "C:\ext\manifest.json" becomes "C:\ext"; a path shorter than that throws and
                // lands in the catch.
                extensionPath = manifestPath[..^"\\manifest.json".Length];
            }
            catch
            {
                return "Error, path was invalid";
            }
            DebugLog.Text += "\nExtension path: " + extensionPath;

            if (!Directory.Exists(extensionPath))
            {
                return "Directory for extension was not found";
            }

            // Recorded before the manifest is parsed, so the folder is usable for updates even if
            // its version cannot be read.
            _extensionPath = extensionPath;
            try // Cast into an object
            {
                using (var reader = new StreamReader(manifestPath))
                {
                    var json = reader.ReadToEnd();
                    dynamic manifest = JObject.Parse(json);
                    // A manifest without a version property yields null here, which is replaced
                    // with "Unknown".
                    retVersion = manifest.version;
                    if (retVersion == null)
                    {

                        retVersion = "Unknown";
                        DebugLog.Text += "\nERROR: could not detect version in the manifest json file";
                    }
                }
            }
            catch (Exception e)
            {
                DebugLog.Text += "\nERROR: "+ e.Message;
                retVersion = "Unknown";
            }
            return retVersion;
        }

        private void PopulateFields(string manifestPath, string installedVersion)
        {
            DebugLog.Text += "\nManifest path: " + manifestPath;
            DebugLog.Text += "\nInstalled version: " + installedVersion;
            LocationField.Content = manifestPath;
            // The version text is shown with a "v" prefix, matching the release tag format.
            if (!installedVersion.Contains("Error"))
            {
                InstalledVersion.Text = "v" + installedVersion;
            }
            else
            {
                InstalledVersion.Text = "Error, Could not locate manifest.json";
            }
        }
        /// <summary>
        /// Streams the response straight to disk and returns a success message or text starting
        /// with "Error:", which StartUpdate_MouseDown tests for.
        /// </summary>
        private static async Task<string> DownloadFileAsync(string sourceUrl, string destinationPath, IProgress<int> progress)
        {
            Trace.WriteLine("SourceURL: " + sourceUrl + "\nDestination Path: " + destinationPath);
            using var httpClient = new HttpClient();
            Trace.WriteLine("Adding Headers");
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Granblue-Fantasy-Tracker");
            httpClient.DefaultRequestHeaders.Add("Accept", "application/vnd.github+json");
            httpClient.DefaultRequestHeaders.Add("X-Github-Api-Version", "2022-11-28");
            Trace.WriteLine("Headers Added");
            Trace.WriteLine("Attempting the download connection");
            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is read in
                // chunks instead of being buffered whole in memory.
                var response = await httpClient.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                Trace.WriteLine("Connection Started");
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header no percentage can be computed; only the final
                // 100 is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                Trace.WriteLine("Total Bytes: " + totalBytes);
                var canReportProgress = totalBytes != -1;

                await using Stream contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // FileMode.Create overwrites an archive left from an earlier download of the same
                // release.
                await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
            
                long totalRead = 0;
                var buffer = new byte[8192];
                var isMoreToRead = true;

                do
                {
                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // A zero-byte read marks end of stream; 100 is reported here so the display
                    // finishes even when sizes were unknown.
                    if (read == 0)
                    {
                        isMoreToRead = false;
                        progress?.Report(100);
                        continue;
                    }

                    await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);

                    totalRead += read;
                    Trace.WriteLine($"Can report progress: {canReportProgress}");
                    if (!canReportProgress) continue;
                    // Doubles avoid integer division, e.g. 8192 of 20000 bytes gives 0.4096 * 100
                    // = 40 after truncation.
                    var percentage = (int)((totalRead * 1d) / (totalBytes * 1d) * 100);
                    Trace.WriteLine($"Reporting Progress: {percentage}");
                    progress?.Report(percentage);
                } while (isMoreToRead);
                return "File was successfully downloaded!";
            }
            catch (Exception e)
            {
                return "Error: "+e.Message;
            }
        }

        /// <summary>
        /// Checks the zip and the installed src folder, then validates the archive layout before
        /// touching any local file; every failure is returned as text, not thrown.
        /// </summary>
        private string UnpackUpdate(string? updateFilePath, string destinationDirectory)
        {
            DebugLog.Text += "\nUnpacking File " + updateFilePath + " to " + destinationDirectory;
            try
            {
                if (!File.Exists(updateFilePath))
                {
                    return "\nError, could not find update file zip at: " + updateFilePath;
                }

                DebugLog.Text += "\nDetected update file zip at: " + updateFilePath;

                var srcDestination = destinationDirectory + "\\src";

                if (!Directory.Exists(srcDestination))
                {
                    return "\nError, could not find src folder at: " + srcDestination;
                }
                
                DebugLog.Text += "\nDetected currently installed src folder at: " + srcDestination;

                using (var zipArchive = ZipFile.OpenRead(updateFilePath))
                {
                    // Directory entries end with a slash, so these lookups need the archive to
                    // hold explicit entries for the top folder and its src folder.
                    var mainFolder = zipArchive.GetEntry("GBF Loot Tracker/");
                    if (mainFolder is null)
                    {
                        return "\nDidn't find main folder \"GBF Loot Tracker\" in archive";
                    }
                    
                    DebugLog.Text += "\nFound main folder \"GBF Loot Tracker\" in archive";
                    
                    var manifestJson = zipArchive.GetEntry("GBF Loot Tracker/manifest.json");
                    if (manifestJson is null)
                    {
                        return "\nDidn't find manifest.json in archive";
                    }
                    
                    DebugLog.Text += "\nFound manifest.json in archive";
                    
                    var srcFolder = zipArchive.GetEntry("GBF Loot Tracker/src/");
                    if (srcFolder is null)
                    {
                        return "\nDidn't find src folder in archive";
                    }
                    
                    DebugLog.Text += "\nFound src folder in archive";
                    
                    // Only src is emptied, so files dropped from a release disappear there; other
                    // files in the extension folder are just overwritten by extraction.
                    var directory = new DirectoryInfo(srcDestination);
                    foreach (var file in directory.GetFiles()) file.Delete();
                    foreach (var subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
                    
                    DebugLog.Text += "\nLocal src folder was cleared";

                    // Entries outside the top folder are ignored, and the top folder name is
                    // stripped so its contents land directly in the extension folder.
                    var filesToExtract = zipArchive.Entries.Where(e =>
                        e.FullName.StartsWith("GBF Loot Tracker/", StringComparison.OrdinalIgnoreCase));

                    var extensionFullPath = Path.GetFullPath(destinationDirectory);
                    // The trailing separator keeps a sibling such as "C:\ext2" from passing the
                    // prefix check against "C:\ext".
                    if (!Path.EndsInDirectorySeparator(extensionFullPath))
                    {
                        extensionFullPath += Path.DirectorySeparatorChar;
                    }

                    foreach (var zipEntry in filesToExtract)
                    {
                        // An entry with an empty Name is a directory entry and has nothing to
                        // extract.
                        if (zipEntry.Name == string.Empty)
                            continue;

                        var destinationPath = Path.GetFullPath(Path.Combine(destinationDirectory, zipEntry.FullName.Substring("GBF Loot Tracker/".Length)));
                        // Normalized paths that climb out with ".." segments fail this check; the
                        // throw is caught below and reported, though src has already been emptied
                        // by then.
                        if (!destinationPath.StartsWith(extensionFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Archive entry " + zipEntry.FullName + " points outside the extension folder");
                        }

                        // check if it's a directory and not a file
                        if (string.IsNullOrEmpty(Path.GetFileName(destinationPath)))
                        {
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }
                        
                        // Parent folders are created because the archive need not list a directory
                        // entry before its files.
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? throw new InvalidOperationException("Path.GetDirectoryName(" + destinationPath + ") returned null"));
                        zipEntry.ExtractToFile(destinationPath, true);
                    }
                    
                    DebugLog.Text += "\nSuccessfully extracted archive";
                    DebugLog.Text += "\nRemoving downloaded archive for cleanup";
                }
                //Delete update file
                File.Delete(updateFilePath);
                
            } catch (Exception e) {
               DebugLog.Text += "\nAn error occured when attempting to unzip extension";
                return "\nERROR: " + e.Message;
            }

            return "\nSuccessfully installed extension!";
        }
        private static void AddUpdateAppSettings(string key, string value)
        {
            try
            {
                // Writes to the executable's own config file, the same source
                // ConfigurationManager.AppSettings reads at startup.
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                // Refreshing the section makes later AppSettings reads in this process see the new
                // value instead of the cached one.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                Trace.WriteLine("Error writing app settings");
            }
        }

        private void ChangeVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // AddedItems is empty when the selection is cleared, for example by Versions.Clear
                // on refresh; the index then throws and is ignored.
                dynamic item = e.AddedItems[0];
                UpdateButton.Content = "Update to " + item["display_value"];
                }
            catch { }
        }

        private void OpenFile_MouseDown(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json"
            };
            if (openFileDialog.ShowDialog() != true) return;
            var filePath = openFileDialog.FileName;
            var version = GetVersionFromManifestPath(filePath);
            PopulateFields(filePath, version);
            // The path is saved even when reading the version failed, so it is reloaded at the
            // next start.
            AddUpdateAppSettings("ManifestLocation", filePath);
        }
        

        private void UpdateCombobox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DebugLog.Text += "\nRechecking possible versions from Github";
            var result = GetAllVersions().Result;
            if (result.Contains("Error getting versions"))
            {
                DebugLog.Text += result;
                return;
            }
            var jsonResult = JsonConvert.DeserializeObject<List<dynamic>>(result);
            var first = true;
            // When the response cannot be parsed the current list is kept instead of being
            // cleared.
            if (jsonResult != null)
            {
                Versions.Clear();
                foreach (var jObject in jsonResult.Cast<JObject>())
                {
                    jObject["display_value"] = jObject["tag_name"];
                    if (first)
                    {
                        jObject["display_value"] = "(Latest) " + jObject["display_value"];
                        UpdateButton.Content = "Update to " + jObject["display_value"];
                        first = false;
                    }
                    Versions.Add(jObject);
                }
            }
            SelectedVersion.SelectedIndex = 0;
        }

        private async void StartUpdate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            dynamic version = SelectedVersion.SelectedItem;

            if (version == null)
            {
                DebugLog.Text += "\nError: No version was selected! Update Aborted...";
                return;
            }
            if (!Directory.Exists(_extensionPath))
            {
                DebugLog.Text += "\nError: manifest.json file was not selected or extension path was not valid";
                return;
            }

            // Tag "v2.4.0" becomes "2.4.0"; Replace removes every "v" in the tag, not only a
            // leading one.
            string versionNumber = version["tag_name"];
            versionNumber = versionNumber.Replace("v", "");
            
            DebugLog.Text += "\nUpdating to: " + version["tag_name"];

            DebugLog.Text += "\nProgress: 0%";
            // Progress<int> captures the UI synchronization context, so this handler runs on the
            // UI thread and may touch DebugLog.
            var progress = new Progress<int>(percent =>
            {
                // Replaces everything from the last "Progress: " onward, so the log shows one
                // progress line updated in place instead of one line per chunk.
                var index = DebugLog.Text.LastIndexOf("Progress: ", StringComparison.Ordinal);
                if (index == -1) return;
                DebugLog.Text = DebugLog.Text[..index] + $"Progress: {percent}%";
            });
            
            //https://github.com/lorrenex/Granblue-Fantasy-Tracker/releases/download/v2.4.0/GBF.Loot.Tracker.2.4.0.zip
            const string repoSource = "https://github.com/lorrenex/Granblue-Fantasy-Tracker/releases/download/";
            // For version "2.4.0" this gives "GBF.Loot.Tracker.2.4.0.zip", fetched from the
            // "v2.4.0" release and saved inside the extension folder.
            var releaseZip = "GBF.Loot.Tracker." + versionNumber + ".zip";
            var requestUri = repoSource + "v" + versionNumber + "/" + releaseZip;
            
            
            var destinationPath = _extensionPath + "\\" + releaseZip;
            var result = await DownloadFileAsync(requestUri, destinationPath, progress);
            DebugLog.Text += "\n" + result;
            if (result.Contains("Error:"))
            {
                return;
            }

            // Runs on the UI thread after the await, which UnpackUpdate needs because it writes to
            // DebugLog.
            var unpackResult = UnpackUpdate(destinationPath, _extensionPath);
            DebugLog.Text += unpackResult;
            var manifestPath = _extensionPath+ "\\manifest.json";
            // The manifest is re-read whatever the unpack result was, so the shown version
            // reflects what is now on disk.
            var updatedVersion = GetVersionFromManifestPath(manifestPath);
            PopulateFields(manifestPath, updatedVersion);
        }

        /// <summary>
        /// The hover handlers only act on Buttons; other senders are ignored, and leaving restores
        /// the gray background.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Button button)
            {
                button.Background = Brushes.LightGray;
            }
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Button button)
            {
                button.Background = Brushes.Gray;
            }
        }
    }
}
