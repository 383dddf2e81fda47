/*
 * Wraps a SignalR hub connection: incoming hub messages are mapped to CardModel objects and
 * re-raised as .NET events, and Start keeps trying until the connection is up and the version and
 * card list have been requested. When the connection closes, the Closed handler reports the new
 * state and calls Start again after a short random pause. The events are raised from SignalR
 * callbacks, so subscribers must marshal UI changes themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.SignalR.Client;
using Monitor.Models;
using Tacho.CardReader.Shared;
using CardModel = Monitor.Models.CardModel;

namespace Monitor.Services
{
    public class CardReaderService
    {
        private readonly HubConnection _serviceConnection;

        public CardReaderService(HubConnection serviceConnection, IMapper cardMapper)
        {
            _serviceConnection = serviceConnection;
            _serviceConnection.Closed += async error =>
                                         {
                                             OnConnectionStateChanged?.Invoke(this, _serviceConnection.State);
                                             // Random.Next(0, 5) yields 0 to 4, so the pause
                                             // before reconnecting is 0, 1, 2, 3 or 4 seconds.
                                             await Task.Delay(new Random().Next(0, 5) * 1000);
                                             await Start();
                                         };

            _serviceConnection.On<string>("OnVersion", version => { OnVersion?.Invoke(this, version); });

            _serviceConnection.On<List<CardStateModel>>("OnGetCards",
                cards => OnCardsArrival?.Invoke(this, cardMapper.Map<ObservableCollection<CardModel>>(cards)));

            _serviceConnection.On<CardStateModel>("OnCardStateChanged",
                card => OnCardStateChanged?.Invoke(this, cardMapper.Map<CardModel>(card)));

            _serviceConnection.On<CardStateModel>("OnCardRemoved",
                card => OnCardRemoval?.Invoke(this, cardMapper.Map<CardModel>(card)));
        }

        public event EventHandler<string> OnVersion;

        public event EventHandler<HubConnectionState> OnConnectionStateChanged;

        public event EventHandler<IList<CardModel>> OnCardsArrival;

        public event EventHandler<CardModel> OnCardStateChanged;

        public event EventHandler<CardModel> OnCardRemoval;

        /// <summary>
        /// Every exception is caught and the whole round retried after five seconds, so the
        /// returned task completes only after one successful round and never faults.
        /// </summary>
        public async Task Start()
        {
            while (true)
            {
                try
                {
                    // A connection that started before a failed request is not started again.
                    if (_serviceConnection.State == HubConnectionState.Disconnected)
                    {
                        await _serviceConnection.StartAsync();
                    }
                    OnConnectionStateChanged?.Invoke(this, _serviceConnection.State);
                    // The replies arrive through the OnVersion and OnGetCards handlers registered
                    // in the constructor.
                    await _serviceConnection.SendAsync("GetVersion");
                    await _serviceConnection.SendAsync("GetCards");
                    break;
                }
                catch (Exception)
                {
                    await Task.Delay(5000);
                }
            }
        }
    }
}
