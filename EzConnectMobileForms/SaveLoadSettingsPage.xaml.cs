/*
 * Modal page that saves, lists, renames, deletes or loads settings through the platform
 * ISaveAndLoad service. Each saved entry is a pair of files sharing one name: "PSettings_" plus
 * the name holds the pump settings, and "CLSettings_" plus the name holds the other set. The list
 * shows a name only when both files of its pair exist. The constructor fixes the mode, fills the
 * file-name entry from the device name and today's date, and wires every handler. UpdateFileList
 * rebuilds the shared SavedFiles collection after any change, and loading replaces the settings
 * held by EzConnectStatus.Instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SaveLoadSettingsPage : ContentPage
    {
        /// <summary>
        /// This is the list's item source, so clearing or adding here changes the visible list
        /// directly; entries hold names with the "PSettings_" prefix already removed.
        /// </summary>
        ObservableCollection<FileInfo> SavedFiles = new ObservableCollection<FileInfo>();
        private App _app;
        /// <summary>
        /// True for the save variant: it shows the save controls and offers Rename instead of Load
        /// in the action sheet.
        /// </summary>
        private bool _isSavePage;

        public SaveLoadSettingsPage(App app, bool IsSavePage)
        {
            InitializeComponent();

            _app = app;
            _isSavePage = IsSavePage;

            if (_isSavePage)
            {
                Title = "Save Settings";
                stackSaveSettings.IsVisible = true;
            }
            else
            {
                Title = "Load Settings";
                stackSaveSettings.IsVisible = false;
            }

            listView.ItemsSource = SavedFiles;

            // For example, a device named "Pump A" gives "PumpA_" followed by the date as yyyyMMdd
            // and then ".json".
            entryEnterFileName.Text = BuildFileName(_app._CommManager.GetEnteredDeviceName());

            UpdateFileList();  // Callback to get Save Files

            buttonBack.Clicked += async (sender, e) =>
            {
                await Navigation.PopModalAsync();
            };

            buttonSaveSettings.Clicked += async (sender, e) =>
            {
                //Check for duplicate filenames
                //if duplicate append (#) to end of name

                string newFileName = CheckFileNameDuplicates(entryEnterFileName.Text);

                //Save Files - Call back to save files
                DependencyService.Get<ISaveAndLoad>().SerializePumpSettings(EzConnectStatus.Instance.PumpSettings, "PSettings_" + newFileName);
                DependencyService.Get<ISaveAndLoad>().SerializeCLevelSettings(EzConnectStatus.Instance.CLevelSettings, "CLSettings_" + newFileName);

                await Navigation.PopModalAsync();
            };

            listView.ItemSelected += async (sender, e) =>
            {
                // Setting SelectedItem to null at the end of this handler raises ItemSelected
                // again; this guard turns that second call into a no-op.
                if (((ListView)sender).SelectedItem == null)
                    return; //ignore touches on selected background color

                var item = (FileInfo)e.SelectedItem;
                string[] options = new string[] { "Delete", "Load" };
                if (_isSavePage)
                {
                    options = new string[] { "Delete", "Rename" };
                }
                // On tablets the destruction button also reads "Cancel". Picking either Cancel
                // matches none of the branches below, so nothing changes.
                string cancelText = null;
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    cancelText = "Cancel";
                }

                var action = await DisplayActionSheet("Settings Options", "Cancel", cancelText, options);

                if(action == "Delete")
                {
                    // Both halves of the pair are deleted before the list is refreshed, so the
                    // name disappears from the list even if only one file remained.
                    if (await DisplayAlert("Delete File", "Are you sure you want to Delete (" + item.FileName + ")?", "Yes", "No"))
                    {
                        // Call Back to delete Files
                        DependencyService.Get<ISaveAndLoad>().DeleteFile(false, "PSettings_" + item.FileName);
                        DependencyService.Get<ISaveAndLoad>().DeleteFile(false, "CLSettings_" + item.FileName);
                        UpdateFileList();
                    }
                }
                else if(action == "Rename")
                {
                    // The new name comes from the entry field, not from a prompt, and is made
                    // unique so it cannot overwrite an existing pair.
                    string filename = CheckFileNameDuplicates(entryEnterFileName.Text);

                    if (await DisplayAlert("Rename File", "Are you sure you want to Rename (" + item.FileName + ") to (" + filename + ")?", "Yes", "No"))
                    {
                        //Copy both files to new filename
                        bool copiedBothFiles = false;
                        // Rename is copy-then-delete. The CLSettings copy runs only if the
                        // PSettings copy succeeded. If either copy fails, the partly created new
                        // files are removed and the originals stay untouched.
                        if (DependencyService.Get<ISaveAndLoad>().CopyFile(false, "PSettings_" + item.FileName, "PSettings_" + filename))
                        {
                            copiedBothFiles = DependencyService.Get<ISaveAndLoad>().CopyFile(false, "CLSettings_" + item.FileName, "CLSettings_" + filename);
                        }

                        // if copied both files, delete old files
                        // else delete incomplete renames
                        if (copiedBothFiles)
                        {
                            DependencyService.Get<ISaveAndLoad>().DeleteFile(false, "PSettings_" + item.FileName);
                            DependencyService.Get<ISaveAndLoad>().DeleteFile(false, "CLSettings_" + item.FileName);
                        }
                        else
                        {
                            DependencyService.Get<ISaveAndLoad>().DeleteFile(false, "PSettings_" + filename);
                            DependencyService.Get<ISaveAndLoad>().DeleteFile(false, "CLSettings_" + filename);
                        }

                        UpdateFileList();
                    }
                }
                else if(action == "Load")
                {
                    //Load Files - Call back to Load Files
                    EzConnectStatus.Instance.PumpSettings = DependencyService.Get<ISaveAndLoad>().DeserializePumpSettings("PSettings_" + item.FileName);
                    EzConnectStatus.Instance.CLevelSettings = DependencyService.Get<ISaveAndLoad>().DeserializeCLevelSettings("CLSettings_" + item.FileName);
                    EzConnectStatus.Instance.OnNeedToApplySettings(true);

                    await Navigation.PopModalAsync();
                }

                ((ListView)sender).SelectedItem = null; //de-select touched item to go back to normal background color
            };

            entryEnterFileName.TextChanged += async (sender, e) =>
            {
                string newText = e.NewTextValue;
                // Rejects any of \/:*?"<>| by restoring the previous text. Setting Text raises
                // TextChanged again with the old value, and that value passes this check.
                if (newText.Contains(@"\") || newText.Contains(@"/") || newText.Contains(@":") || newText.Contains(@"*")
                || newText.Contains(@"?") || newText.Contains(@"""") || newText.Contains(@"<") || newText.Contains(@">")
                || newText.Contains(@"|"))
                {
                    entryEnterFileName.Text = e.OldTextValue;
                    await DisplayAlert("Alert!", "File name can't contain any of the following characters: \\/:*?\"<>|", "OK");
                }
            };
        }

        /// <summary>
        /// Also rewrites FileName on the returned objects by stripping "PSettings_". For example,
        /// "PSettings_A.json" plus "CLSettings_A.json" lists "A.json", while a lone
        /// "PSettings_B.json" is skipped.
        /// </summary>
        private void UpdateFileList()
        {
            ObservableCollection<FileInfo> Files = DependencyService.Get<ISaveAndLoad>().GetListOfFiles(false);
            SavedFiles.Clear();
            if (Files != null)
            {
                //Only add items that have both PSettings and CLSettings
                foreach (var file in Files)
                {
                    if (file.FileName.Contains("PSettings_"))
                    {
                        file.FileName = file.FileName.Replace("PSettings_", "");
                        if (Files.FirstOrDefault(name => name.FileName == "CLSettings_" + file.FileName) != null)
                        {
                            SavedFiles.Add(file);
                        }
                    }
                }
            }
            // The count label shows only complete pairs, not the raw number of files.
            labelNumberOfFiles.Text = SavedFiles.Count.ToString();
        }

        /// <summary>
        /// Removes spaces and the same characters the entry rejects. A null device name falls back
        /// to "NoPanelName".
        /// </summary>
        private string BuildFileName(string deviceName)
        {
            //create a filename using Device Name
            //remove white spaces
            //add todays date
            //add .json at the end
            string tempPanelName = "NoPanelName";
            if (deviceName != null)
            {
                tempPanelName = deviceName.Replace(" ", "").Replace(@"/", "").Replace(@"\", "").
                    Replace(":", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").
                    Replace(">", "").Replace("|", "");
            }
            
            string filename = tempPanelName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".json";
            return filename;
        }

        /// <summary>
        /// Tries the base name, then appends (1), (2) and so on, checking only for the PSettings
        /// file. For example, if "PSettings_A.json" and "PSettings_A(1).json" exist, it returns
        /// "A(2).json".
        /// </summary>
        private string CheckFileNameDuplicates(string filename)
        {
            int counter = 0;
            string tempfilename = filename.Replace(".json", "");
            do
            {
                if(counter > 0)
                {
                    filename = "PSettings_" + tempfilename + "(" + counter + ")" + ".json";
                }
                else
                {
                    filename = "PSettings_" + tempfilename + ".json";
                }
                counter++;

            } while (DependencyService.Get<ISaveAndLoad>().FileExists(false, filename));

            // The prefix is only added for the existence check and is removed so callers can
            // prepend either prefix.
            return filename.Replace("PSettings_","");
        }
    }
}
