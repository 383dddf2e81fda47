using System;
using Monitor.ViewModels;

namespace Monitor.Models
{
    /// <summary>
    /// A card slot in the main window's list. ShowNotification shows the Copied label, so it
    /// raises its change.
    /// </summary>
    public class CardModel : ViewModelBase
    {
        private bool _showNotification;

        public string Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public CardState State { get; set; }
        public ulong Imei { get; set; }
        public DateTime ModifiedAt { get; set; }

        public bool ShowNotification
        {
            get => _showNotification;
            set => SetProperty(ref _showNotification, value);
        }
    }
}
