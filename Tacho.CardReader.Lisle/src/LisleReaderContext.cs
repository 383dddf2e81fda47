using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Constants;
using Tacho.CardReader.Shared.Enums;
using Tacho.CardReader.Shared.Interfaces;
using Tacho.CardReader.Shared.ReaderPackets;
using Timer = System.Timers.Timer;

namespace Tacho.CardReader.Lisle
{
    /// <summary>
    /// One reader context per Lisle serial port. Each card slot of the reader is an address; the
    /// slots answer from address 0 up, and the first address that gives no valid reply ends them.
    /// Every command is a frame from ReaderCommands.CreateCommand, every reply a frame of the same
    /// form from the same address. The slots are polled once a second for insertion and removal.
    /// </summary>
    public class LisleReaderContext : IReaderContext
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private const int BaudRate = 115200;
        private const int ReplyTimeout = 1000;

        private readonly CardRegistry _cardRegistry;
        private readonly Timer _timer;
        private readonly object _lineLock = new object();
        private readonly List<byte> _addresses = new List<byte>();
        private readonly HashSet<byte> _inserted = new HashSet<byte>();
        private SerialPort _port;
        private CancellationToken _cancellationToken = CancellationToken.None;

        public LisleReaderContext(string port, CardRegistry cardRegistry)
        {
            this._cardRegistry = cardRegistry;

            if (this._cardRegistry != null)
            {
                this._cardRegistry.OnCardReleaseImei += this.CardRegistry_OnCardReleaseImei;
            }

            this.DevicePort = port;
            this._timer = new Timer
            {
                AutoReset = false,
                Enabled = false,
                Interval = 1000
            };
            this._timer.Elapsed += this.Timer_Elapsed;
            this.ConnectionId = Guid.NewGuid();
        }

        public string DevicePort { get; }

        public bool IsOpen => this._port != null && this._port.IsOpen;

        public Guid ConnectionId { get; }

        /// <summary>
        /// Opens the port, registers every slot that answers and reads the cards in them. Returns
        /// Guid.Empty on any failure or when no slot answers.
        /// </summary>
        public Task<Guid> Connect(CancellationToken stoppingToken)
        {
            this._cancellationToken = stoppingToken;
            return Task.Run(async () =>
            {
                try
                {
                    this._port = new SerialPort(this.DevicePort, BaudRate, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = ReplyTimeout,
                        WriteTimeout = ReplyTimeout
                    };
                    this._port.Open();

                    for (var address = 0; address < CardReaderConstants.MaxCardAddresses; address++)
                    {
                        try
                        {
                            this.Exchange(InstructionCode.GetAtr, (byte)address, Array.Empty<byte>());
                        }
                        catch (Exception ex) when (ex is TimeoutException || ex is InvalidDataException)
                        {
                            Log.Trace($"[{this.ConnectionId}] {this.DevicePort}: no slot at address {address}, {ex.Message}");
                            break;
                        }

                        this._addresses.Add((byte)address);
                    }

                    if (this._addresses.Count == 0)
                    {
                        Log.Warn($"[{this.ConnectionId}] {this.DevicePort}: no card slot answers");
                        this.Close();
                        return Guid.Empty;
                    }

                    Log.Trace($"Connect() -> Opening connection {this.ConnectionId} on {this.DevicePort} with {this._addresses.Count} slots");
                    foreach (var address in this._addresses)
                    {
                        this._cardRegistry.RegisterCardSlot(this.ConnectionId, new CardModel
                        {
                            Address = address,
                            Name = $"{this.DevicePort}:{address}",
                            Type = ReaderType.Lisle
                        });
                    }

                    await this.PollSlots().ConfigureAwait(false);
                    this._timer.Start();
                    return this.ConnectionId;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                    this.Close();
                    return Guid.Empty;
                }
            }, stoppingToken);
        }

        public void Disconnect()
        {
            try
            {
                Log.Trace($"Closing connection {this.ConnectionId}");
                this._timer.Stop();
                this._cardRegistry.UnregisterAllCards(this.ConnectionId);
                this.Close();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// The ATR of the card at the address; empty when there is none or the reply fails.
        /// </summary>
        public Task<byte[]> GetAttribute(byte address)
        {
            return this.Send(InstructionCode.GetAtr, address, Array.Empty<byte>());
        }

        /// <summary>
        /// The card's response APDU as the reader relays it; empty when there is no card or the
        /// reply fails.
        /// </summary>
        public Task<byte[]> Transmit(byte address, byte[] apdu)
        {
            return this.Send(InstructionCode.Transmit, address, apdu);
        }

        /// <summary>
        /// Resets the card at the address; the reader's answer, empty when there is no card or the
        /// reply fails.
        /// </summary>
        public Task<byte[]> Reset(byte address)
        {
            return this.Send(InstructionCode.Reset, address, Array.Empty<byte>());
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool dispose)
        {
            if (this._cardRegistry != null)
            {
                this._cardRegistry.OnCardReleaseImei -= this.CardRegistry_OnCardReleaseImei;
            }

            this._timer?.Dispose();
            this.Close();
        }

        private Task<byte[]> Send(InstructionCode instruction, byte address, byte[] payload)
        {
            return Task.Run(() =>
            {
                try
                {
                    return this.Exchange(instruction, address, payload);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"[{this.ConnectionId}] {instruction} at address {address}: {ex.Message}");
                    return Array.Empty<byte>();
                }
            }, this._cancellationToken);
        }

        /// <summary>
        /// Sends one frame and reads its reply. A reply with a bad sync byte or checksum, or from
        /// another address, throws InvalidDataException; no reply in time throws TimeoutException.
        /// </summary>
        private byte[] Exchange(InstructionCode instruction, byte address, byte[] payload)
        {
            var frame = ReaderCommands.CreateCommand(instruction, address, payload).ToArray();
            lock (this._lineLock)
            {
                if (!this.IsOpen)
                {
                    throw new InvalidOperationException($"{this.DevicePort} is not open");
                }

                // Whatever is left from a rejected or late reply is dropped before the next command.
                this._port.DiscardInBuffer();
                Log.Trace($"[{this.ConnectionId}] >>: {Convert.ToHexString(frame)}");
                this._port.Write(frame, 0, frame.Length);
                var reply = ReaderPacket.Read(this._port.BaseStream);
                Log.Trace($"[{this.ConnectionId}] <<: {Convert.ToHexString(reply.ToArray())}");
                if (reply.Address != address)
                {
                    throw new InvalidDataException($"Reply from address {reply.Address}, expected {address}");
                }

                return reply.Payload;
            }
        }

        private void Close()
        {
            try
            {
                this._port?.Close();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, ex.Message);
            }
        }

        private void CardRegistry_OnCardReleaseImei(object sender, CardContainer e)
        {
            if (e.ConnectionId == this.ConnectionId)
            {
                // The card is reset when the registry releases it.
                this.Send(InstructionCode.Reset, e.Card.Address, Array.Empty<byte>());
            }
        }

        /// <summary>
        /// async void: exceptions must be caught here or they would escape on the timer thread.
        /// The timer is started again after each round, so rounds never overlap.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                await this.PollSlots().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            if (this.IsOpen && !this._cancellationToken.IsCancellationRequested)
            {
                this._timer.Start();
            }
        }

        /// <summary>
        /// A slot whose card gives an ATR holds a card: a newly inserted one has its id read (it
        /// is tried again on the next round if that fails); a removed one has its id cleared.
        /// </summary>
        private async Task PollSlots()
        {
            foreach (var address in this._addresses)
            {
                var isInserted = (await this.GetAttribute(address).ConfigureAwait(false)).Length > 0;
                if (isInserted == this._inserted.Contains(address))
                {
                    continue;
                }

                if (!isInserted)
                {
                    Log.Info($"[{this.ConnectionId}] Card removed from {this.DevicePort}:{address}");
                    this._inserted.Remove(address);
                    this._cardRegistry.RemoveCardId(this.ConnectionId, address);
                }
                else if (await this.ReadDataFromCard(address).ConfigureAwait(false))
                {
                    this._inserted.Add(address);
                }
            }
        }

        /// <summary>
        /// The card id is the uppercase hex of the ICC file bytes followed by the IC file bytes,
        /// without separators. It is set only when both files were read.
        /// </summary>
        private async Task<bool> ReadDataFromCard(byte address)
        {
            var iccData = await this.ReadFile(address, "ICC", ReaderCommands.SelectIccFile, ReaderCommands.ReadIccFile).ConfigureAwait(false);
            var icData = await this.ReadFile(address, "IC", ReaderCommands.SelectIcFile, ReaderCommands.ReadIcFile).ConfigureAwait(false);
            if (iccData.Length == 0 || icData.Length == 0)
            {
                return false;
            }

            var cardId = Convert.ToHexString(iccData.Concat(icData).ToArray());
            Log.Info($"[{this.ConnectionId}] Card {cardId} in {this.DevicePort}:{address}");
            this._cardRegistry.SetCardId(this.ConnectionId, address, cardId);
            return true;
        }

        /// <summary>
        /// Selects the file and reads it; the data without the trailing 90 00, or empty when
        /// either step fails.
        /// </summary>
        private async Task<byte[]> ReadFile(byte address, string name, byte[] select, byte[] read)
        {
            var selectResult = await this.Transmit(address, select).ConfigureAwait(false);
            if (!IsSuccess(selectResult))
            {
                Log.Warn($"[{this.ConnectionId}] Request to select {name} file has failed. {this.DevicePort}:{address}");
                return Array.Empty<byte>();
            }

            var data = await this.Transmit(address, read).ConfigureAwait(false);
            if (!IsSuccess(data))
            {
                Log.Warn($"[{this.ConnectionId}] Request to read {name} file has failed. {this.DevicePort}:{address}");
                return Array.Empty<byte>();
            }

            return data.Take(data.Length - 2).ToArray();
        }

        private static bool IsSuccess(byte[] response)
        {
            return response.Length >= 2 && response[response.Length - 2] == 0x90 && response[response.Length - 1] == 0x00;
        }
    }
}
