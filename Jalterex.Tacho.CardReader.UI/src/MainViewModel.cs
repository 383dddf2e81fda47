namespace Jalterex.Tacho.CardReader.UI
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Reactive.Linq;
    using Status = global::Tacho.CardReader.Remoting.Protocol.Status;

    /// <summary>
    /// Keeps one ReaderViewModel per reader name in step with each Status message from the status
    /// service. Messages are moved onto the dispatcher before SetStatus runs, so Readers, which the
    /// view binds to, changes on the UI thread. _readersByName and Readers hold the same models and
    /// are updated together.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase, IMainViewModel
    {
        const string UnknownVersionText = "(unknown)";
        readonly Dictionary<string, ReaderViewModel> _readersByName = new Dictionary<string, ReaderViewModel>();
        /// <summary>
        /// Version shows this text until a Status message carries a version, and again whenever one
        /// arrives with a null version.
        /// </summary>
        string _version = UnknownVersionText;

        public ObservableCollection<ReaderViewModel> Readers { get; } = new ObservableCollection<ReaderViewModel>();

        public MainViewModel(StatusService statusService)
        {
            statusService.Status
                .ObserveOnDispatcher()
                .Subscribe(SetStatus);
        }

        public string Version
        {
            get { return _version; }
            set { RaiseAndSetIfChanged(ref _version, value); }
        }

        void SetStatus(Status value)
        {
            lock (this)
            {
                Version = value.Version ?? UnknownVersionText;
                // Starts with every known name; each name seen in this message is removed, so the
                // names left over belong to readers that are gone.
                var names = new HashSet<string>(_readersByName.Keys);

                foreach (var item in value.Entries)
                {
                    if (item.Reader == null)
                        continue;

                    if (_readersByName.TryGetValue(item.Reader, out var model))
                    {
                        model.SetStatus(item);
                    }
                    else
                    {
                        model = new ReaderViewModel();
                        // A new model goes into both the lookup and the bound collection so later
                        // messages update the same row.
                        _readersByName.Add(item.Reader, model);
                        Readers.Add(model);
                    }

                    model.SetStatus(item);
                    names.Remove(item.Reader);
                }

                // ToArray takes a snapshot of the matches, because removing from Readers while
                // enumerating it would throw.
                foreach (var model in Readers.Where(x => names.Contains(x.Name)).ToArray())
                {
                    Readers.Remove(model);
                }

                // Pruned after the collection pass, which still needs the leftover names.
                foreach (var name in names)
                {
                    _readersByName.Remove(name);
                }
            }
        }
    }
}
