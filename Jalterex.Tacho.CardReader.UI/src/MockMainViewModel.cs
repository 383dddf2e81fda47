/*
 * Builds a fixed reader list without a status service, with entries chosen so each ReaderStatus
 * value appears once. Reader #0 is Empty, and #1 is Invalid because it has no identifier. The
 * three #2 entries are Present, Waiting and Authenticating, as CompanyId and then Imei become
 * positive.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using Status = global::Tacho.CardReader.Remoting.Protocol.Status;
    using System.Collections.ObjectModel;

    public sealed class MockMainViewModel : ViewModelBase, IMainViewModel
    {
        public ObservableCollection<ReaderViewModel> Readers { get; } = new ObservableCollection<ReaderViewModel>();

        public MockMainViewModel()
        {
            var entries = new[]
            {
                new Status.Entry { Reader = @"Reader #0", IsInserted = false },
                new Status.Entry { Reader = @"Reader #1", IsInserted = true },
                new Status.Entry { Reader = @"Reader #2", IsInserted = true, Identifier = new byte[35] },
                new Status.Entry { Reader = @"Reader #2", IsInserted = true, Identifier = new byte[35], CompanyId = 1 },
                new Status.Entry { Reader = @"Reader #2", IsInserted = true, Identifier = new byte[35], CompanyId = 1, Imei = 15UL },
            };

            // Each entry gets its own model, unlike MainViewModel, so the repeated name still
            // shows three rows.
            foreach (var entry in entries)
            {
                var model = new ReaderViewModel();
                model.SetStatus(entry);
                Readers.Add(model);
            }
        }
    }
}
