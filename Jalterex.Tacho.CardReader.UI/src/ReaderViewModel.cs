/*
 * Presents one reader's status entry. SetStatus turns the entry into display text, visibility
 * flags and a ReaderStatus, then raises PropertyChanged for each, because the property setters
 * raise nothing themselves. The Copy command puts the card identifier on the clipboard and shows a
 * confirmation for about one second.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using Status = global::Tacho.CardReader.Remoting.Protocol.Status;

    public class ReaderViewModel : ViewModelBase
    {
        public ReaderViewModel()
        {
            // The command parameter is cast to string before DoCopy runs.
            Copy = Command.Create<string>(DoCopy);
            CopyNotificationVisibility = Visibility.Collapsed;
        }

        public ICommand Copy { get; }

        public string CardId { get; private set; }

        public CompanyStatus Company { get; private set; }

        public Visibility CopyButtonVisibility { get; private set; }

        /// <summary>
        /// Has a public setter but raises nothing when set; DoCopy raises the change itself.
        /// </summary>
        public Visibility CopyNotificationVisibility { get; set; }

        public string Device { get; private set; }

        public Visibility DeviceVisibility { get; private set; }

        public string Name { get; private set; }

        public ReaderStatus State { get; private set; }
        
        /// <summary>
        /// Runs on the UI thread where the command was invoked, and after the one-second await it
        /// resumes there to hide the notice again.
        /// </summary>
        async void DoCopy(string identifier)
        {
            Clipboard.SetText(identifier, TextDataFormat.Text);
            CopyNotificationVisibility = Visibility.Visible;
            RaisePropertyChanged("CopyNotificationVisibility");
            await Task.Delay(1000);
            CopyNotificationVisibility = Visibility.Collapsed;
            RaisePropertyChanged("CopyNotificationVisibility");
        }

        /// <summary>
        /// For an inserted card with bytes 01 AB this gives "01ab". A card that is not inserted
        /// gives the waiting text even if an identifier is present.
        /// </summary>
        static string FormatCardIdentifier(byte[] identifier, bool isInserted)
        {
            if (!isInserted)
                return @"waiting for company card";

            if (identifier == null || identifier.Length == 0)
                return @"invalid card inserted";

            return identifier.ToHexString();
        }

        /// <summary>
        /// The checks run in order, so each later state implies the earlier checks passed. For
        /// example, an inserted card with a 35-byte identifier, CompanyId 1 and Imei 0 gives
        /// Waiting.
        /// </summary>
        static ReaderStatus FormatReaderState(Status.Entry entry)
        {
            if (!entry.IsInserted)
                return ReaderStatus.Empty;
            if (entry.Identifier == null || entry.Identifier.Length == 0)
                return ReaderStatus.Invalid;
            if (entry.CompanyId <= 0)
                return ReaderStatus.Present;
            if (entry.Imei == 0)
                return ReaderStatus.Waiting;
            return ReaderStatus.Authenticating;
        }

        public void SetStatus(Status.Entry entry)
        {
            // A null entry clears every field but reports Waiting, not Empty.
            if (entry == null)
            {
                Name = null;
                CardId = null;
                CopyButtonVisibility = Visibility.Collapsed;
                Company = CompanyStatus.Unknown;
                Device = null;
                DeviceVisibility = Visibility.Collapsed;
                State = ReaderStatus.Waiting;
            }

            else
            {
                Name = entry.Reader;
                CardId = FormatCardIdentifier(entry.Identifier, entry.IsInserted);
                // The copy button shows only when CardId holds a hex identifier, not one of the
                // two messages.
                CopyButtonVisibility = entry.IsInserted && entry.Identifier != null && entry.Identifier.Length > 0
                    ? Visibility.Visible : Visibility.Collapsed;
                Company = entry.CompanyId > 0 ? CompanyStatus.Detected : CompanyStatus.Unknown;
                // D15 pads to fifteen digits, the length of an IMEI, so 15 becomes
                // "000000000000015"; zero means no device.
                Device = entry.Imei > 0 ? entry.Imei.ToString(@"D15") : null;
                DeviceVisibility = Device != null ? Visibility.Visible : Visibility.Collapsed;
                State = FormatReaderState(entry);
            }

            // The events are raised after every field is set, so any handler that reads other
            // properties sees the whole new entry.
            RaisePropertyChanged("Name");
            RaisePropertyChanged("CardId");
            RaisePropertyChanged("CopyButtonVisibility");
            RaisePropertyChanged("Company");
            RaisePropertyChanged("Device");
            RaisePropertyChanged("DeviceVisibility");
            RaisePropertyChanged("State");
        }
    }
}
