/*
 * Shared by MainViewModel and MockMainViewModel: the reader list the main view binds to.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System.Collections.ObjectModel;

    public interface IMainViewModel
    {
        ObservableCollection<ReaderViewModel> Readers { get; }
    }
}
