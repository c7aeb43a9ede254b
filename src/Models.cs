/*
 * Plain data classes describe a download manifest: core package info, individual files, one or two
 * library bundles, library groups and library entries. File and bundle entries each build their
 * own download URL from the manifest's baseUrl unless they carry an http override. Selectable
 * wraps one choosable item for the UI, raising PropertyChanged and then its SelectionChanged
 * callback when the tick flips. ComponentGroup totals the sizes of its selected items for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Esp32Offline
{
    public class Manifest
    {
        public int schema { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string baseUrl { get; set; }
        public CoreInfo core { get; set; }
        public List<FileEntry> files { get; set; }
        public BundleInfo libraryBundle { get; set; }
        public BundleInfo libraryBundle2 { get; set; }
        public List<LibraryGroup> libraryGroups { get; set; }
        public List<LibEntry> libraries { get; set; }
    }

    public class CoreInfo
    {
        public string packager { get; set; }
        public string architecture { get; set; }
        public string platform { get; set; }
        /// <summary>
        /// Joins packager and architecture with a colon, so packager "a" and architecture "b" give
        /// "a:b"; a null part is concatenated as an empty string.
        /// </summary>
        public string PackageId { get { return packager + ":" + architecture; } }
    }

    public class FileEntry
    {
        public string id { get; set; }
        public string name { get; set; }
        public string file { get; set; }
        public string group { get; set; }
        public bool required { get; set; }
        public string desc { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string url { get; set; } // optional http url override
        // Resolve download URL: if url override present, use it; otherwise baseUrl + file.
        public string ResolveUrl(string baseUrl)
        {
            // The override wins only if it starts with "http" in any case, which also admits
            // "https"; any other non-blank value is ignored and the base URL is used instead.
            if (!string.IsNullOrWhiteSpace(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return url.Trim();
            // With neither a usable override nor a base URL there is no address, and callers get
            // null.
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            return baseUrl.TrimEnd('/', '\\') + "/" + Uri.EscapeDataString(file);
        }
    }

    public class BundleInfo
    {
        public string file { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string prefix { get; set; }
        public string desc { get; set; }
        public string url { get; set; } // optional http url override
        public string ResolveUrl(string baseUrl)
        {
            // Same resolution rules as FileEntry.ResolveUrl: an http override first, then null
            // without a base, else base plus escaped file name.
            if (!string.IsNullOrWhiteSpace(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return url.Trim();
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            return baseUrl.TrimEnd('/', '\\') + "/" + Uri.EscapeDataString(file);
        }
    }

    public class LibEntry
    {
        public string name { get; set; }
        public string version { get; set; }
        public string group { get; set; }
        public string author { get; set; }
        public string sentence { get; set; }
        public string folder { get; set; }
        public long size { get; set; }
        public string bundle { get; set; }
    }

    public class LibraryGroup
    {
        public string id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public long size { get; set; }
        public List<string> folders { get; set; }
    }

    // ==================== UI MODELS ====================
    public class Selectable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _sel;
        /// <summary>
        /// Called after the IsSelected notification, and only when the value actually changes.
        /// </summary>
        public Action SelectionChanged;  // callback khi tick thay doi
        public bool IsSelected
        {
            get { return _sel; }
            set
            {
                // Returning on an unchanged value keeps repeated assignments from raising events
                // or running the callback again.
                if (value == _sel) return;
                _sel = value;
                Raise("IsSelected");
                if (SelectionChanged != null) SelectionChanged();
            }
        }
        public bool IsRequired { get; set; }
        public bool ShowBadge { get; set; }
        public string Title { get; set; }
        public string Desc { get; set; }
        public long Size { get; set; }
        public string Key { get; set; }
        public string Tag { get; set; }
        public string SizeText
        {
            // Zero or negative sizes show nothing; from 1 GiB upward the text is GB with two
            // decimals, below that MB with one, so 1572864 bytes shows "1.5 MB".
            get { if (Size <= 0) return ""; return Size >= (long)1024 * 1024 * 1024 ? (Size / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB" : (Size / 1024.0 / 1024.0).ToString("0.0") + " MB"; }
        }
        protected void Raise(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    public class ComponentGroup
    {
        public string Name { get; set; }
        public ObservableCollection<Selectable> Items { get; set; }
        public string SizeText
        {
            // Only ticked items count and the total is always in MB; nothing selected, or only
            // zero sizes, gives an empty string.
            get { long s = Items.Where(i => i.IsSelected).Sum(i => i.Size); return s > 0 ? (s / 1024.0 / 1024.0).ToString("0.0") + " MB" : ""; }
        }
    }
}
