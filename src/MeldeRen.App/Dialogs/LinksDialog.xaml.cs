using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MeldeRen.App.Controls;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Dialogs;

/// <summary>
/// Lets the user pick which of the URLs found on a page to download — the
/// answer to "a page has 40 links" without queueing all 40 by accident.
/// </summary>
public partial class LinksDialog : ZalnenixWindow
{
    private readonly List<Item> _items;

    /// <summary>
    /// The requests the user ticked, in page order.
    /// </summary>
    public IReadOnlyList<DownloadRequest> Selected =>
        _items.Where(i => i.Selected).Select(i => i.Request).ToList();

    /// <summary>
    /// Start the downloads now, or only queue them so they wait for schedule or the queue.
    /// </summary>
    public bool StartNow { get; private set; }

    public LinksDialog(IReadOnlyList<DownloadRequest> requests)
    {
        InitializeComponent();

        var settings = App.Current.Settings;
        _items = requests
            .Select(r =>
            {
                // Display name falls back from the request's FileName, to a name taken from the
                // URL, to the host. The category is derived from that name.
                var name = r.FileName ?? FileNames.FromUrl(r.Url) ?? r.Url.Host;
                return new Item(r, name, settings.CategoryOf(name));
            })
            .ToList();

        // The grid shows this same list. Check-all and uncheck-all flip items in place and rely on
        // PropertyChanged to update the boxes.
        List.ItemsSource = _items;
        HeaderText.Text = Tr.T("{0} enlaces. Desmarcá los que no quieras bajar.", _items.Count);
    }

    private void CheckAll_Click(object sender, RoutedEventArgs e) => _items.ForEach(i => i.Selected = true);
    private void UncheckAll_Click(object sender, RoutedEventArgs e) => _items.ForEach(i => i.Selected = false);

    private void Start_Click(object sender, RoutedEventArgs e) => Finish(true);
    private void Later_Click(object sender, RoutedEventArgs e) => Finish(false);

    private void Finish(bool startNow)
    {
        // With nothing ticked (always the case for an empty request list), the dialog warns and
        // stays open.
        if (!_items.Any(i => i.Selected))
        {
            Modal.Warning(this, Tr.T("No hay ningún enlace marcado"), Tr.T("Marcá los archivos que querés descargar."));
            return;
        }

        // StartNow is set before DialogResult, because setting DialogResult closes the window and
        // the caller reads StartNow afterwards.
        StartNow = startNow;
        DialogResult = true;
    }

    /// <summary>
    /// One row of the list: the request plus its checkbox state.
    /// </summary>
    public sealed class Item : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every row starts ticked, so confirming without changes takes all links.
        /// </summary>
        private bool _selected = true;

        public Item(DownloadRequest request, string name, string category)
        {
            Request = request;
            Name = name;
            Category = category;
        }

        public DownloadRequest Request { get; }
        public string Name { get; }
        public string Category { get; }
        public string Url => Request.Url.ToString();

        /// <summary>Bound to the checkbox; write-back is by property name.</summary>
        public bool Selected
        {
            get => _selected;
            set { _selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
