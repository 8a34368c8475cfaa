/*
 * Collects the full registry paths of the values under the current user's Explorer WordWheelQuery
 * key, and of the values in each of its direct subkeys, into the inherited Items list. GetItems
 * checks the BackgroundWorker's cancellation flag while it iterates, and the type overrides label
 * results as registry items.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;

namespace AV.History {
    class SearchHistory : ScannerBase {
        public SearchHistory(BackgroundWorker worker) : base(worker) {
        }

        public override ItemType TypeOfItem()
        {
            return ItemType.Registry;
        }

        public override ScannerType TypeOfScanner()
        {
            return ScannerType.RecentFiles;
        }

        public override bool GetItems() {
            try {
                using (RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery")) {
                    // A missing key counts as success with nothing collected.
                    if(rootKey == null)
                        return true;

                    foreach(string valueName in rootKey.GetValueNames()) {
                        if(Worker.CancellationPending) {
                            // Cancelling still returns true, and any paths already added stay in
                            // Items.
                            return true;
                        }

                        // rootKey.Name holds the full key name, so each entry is an absolute path
                        // ending in the value name.
                        string fullPath = string.Format(@"{0}\{1}", rootKey.Name, valueName);
                        Items.Add(fullPath);
                    }

                    foreach(string subKeyName in rootKey.GetSubKeyNames()) {
                        if(Worker.CancellationPending)
                            break;

                        // A subkey that opens as null is skipped.
                        RegistryKey subKey = Registry.CurrentUser.OpenSubKey(RemoveHeader(string.Format(@"{0}\{1}", rootKey.Name, subKeyName)), true);
                        if(subKey != null) {
                            foreach(string valueName in subKey.GetValueNames()) {
                                string fullPath = string.Format(@"{0}\{1}\{2}", rootKey.Name, subKeyName, valueName);
                                Items.Add(fullPath);
                            }
                            subKey.Close();
                        }
                    }

                    return true;
                }
            }
            catch(Exception) {
                // Any exception reports failure, but items added before it remain in Items.
                return false;
            }
        }

        public override string ScannerName()
        {
            return "Search history";
        }
    }
}
