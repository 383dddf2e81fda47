/*
 * Wraps one PC/SC reader, named by its port string, and keeps the shared CardRegistry informed
 * about the card in it. Connect establishes a system-scope context, connects the reader in shared
 * mode, registers a slot under ConnectionId and reads the ICC and IC files to build a card id. It
 * then starts a one-second timer whose ticks poll card presence and read the card again after it
 * returns. Transmit re-serializes each APDU for the active protocol and follows up on status words
 * with a retry or GET RESPONSE. Every reader call depends on _reader, so Connect must succeed
 * first; Dispose unsubscribes from the registry and releases the reader, context and timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using PCSC;
using PCSC.Exceptions;
using PCSC.Iso7816;
using Tacho.CardReader.Apdu;
using Tacho.CardReader.Apdu.Commands;
using Tacho.CardReader.Pcsc.Extensions;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Constants;
using Tacho.CardReader.Shared.Enums;
using Tacho.CardReader.Shared.Extensions;
using Tacho.CardReader.Shared.Interfaces;
using Timer = System.Timers.Timer;

namespace Tacho.CardReader.Pcsc
{
    public class PcscReaderContext : IReaderContext
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly CardRegistry _cardRegistry;
        private readonly Timer _timer;
        private ICardReader _reader;
        private ISCardContext _context;
        /// <summary>
        /// A binary semaphore held by a running timer tick; Wait(0) in Timer_Elapsed either takes
        /// it without blocking or reports it busy.
        /// </summary>
        private readonly SemaphoreSlim _tick = new SemaphoreSlim(1);
        /// <summary>
        /// Connect sets this to its stopping token, which is then passed to the Task.Run calls in
        /// IsCardInserted and Transmit; until Connect runs, those calls cannot be cancelled.
        /// </summary>
        private CancellationToken _cancellationToken = CancellationToken.None;

        public PcscReaderContext(string port, CardRegistry cardRegistry)
        {
            this._cardRegistry = cardRegistry;

            // The registry's release and connect events are subscribed only when a registry was
            // given.
            if (this._cardRegistry != null)
            {
                this._cardRegistry.OnCardReleaseImei += this.CardRegistry_OnCardReleaseImei;
                this._cardRegistry.OnCardConnectImei += this.CardRegistry_OnCardConnectImei;
            }

            this.DevicePort = port;
            // Ticks every 1000 ms and re-arms itself, but stays stopped until a successful Connect
            // starts it.
            this._timer = new Timer
            {
                AutoReset = true,
                Enabled = false,
                Interval = 1000
            };
            this._timer.Elapsed += this.Timer_Elapsed;
            // Fixed for the life of the instance; it is the key for every CardRegistry call and
            // the prefix of most log lines.
            this.ConnectionId = Guid.NewGuid();
        }

        /// <summary>
        /// Last presence seen: Connect sets it true and timer ticks update it; a change to false
        /// removes the card id from slot 0.
        /// </summary>
        public bool IsInserted { get; set; }

        public string DevicePort { get; }

        public bool IsOpen => this._reader != null && this._reader.IsConnected;

        public Guid ConnectionId { get; }

        public Task<Guid> Connect(CancellationToken stoppingToken)
        {
            this._cancellationToken = stoppingToken;
            // Runs on the thread pool. The result is ConnectionId on success and Guid.Empty on any
            // failure; a failure is logged unless it came from a removed card.
            return Task.Run(async () =>
            {
                ISCardContext context = null;
                try
                {
                    // The established context is kept, not disposed here, because the reader
                    // connection made from it stays in use after this method returns; Dispose
                    // releases it.
                    this._context = context = ContextFactory.Instance.Establish(SCardScope.System);
                    this._reader = context.ConnectReader(this.DevicePort, SCardShareMode.Shared, SCardProtocol.Any);
                    Log.Trace($"Connect() -> Opening connection {this.ConnectionId} using protocol [{this._reader.Protocol}]");
                    // The slot is registered before the card is read so that ReadDataFromCard can
                    // store the card id against it; address 0 is the only slot this class uses.
                    this._cardRegistry.RegisterCardSlot(this.ConnectionId, new CardModel
                    {
                        Address = 0,
                        Name = this._reader.Name,
                        Type = ReaderType.SmartCard
                    });

                    await this.ReadDataFromCard().ConfigureAwait(false);
                    // The reader connected to a card, so a removal before the first tick is seen too.
                    this.IsInserted = true;
                    this._timer.Start();
                    return this.ConnectionId;
                }
                catch (RemovedCardException)
                {
                    // A failed connect gives its context back: pcscd holds only a few for all its clients.
                    context?.Dispose();
                    this.IsInserted = false;
                    return Guid.Empty;
                }
                catch (Exception ex)
                {
                    context?.Dispose();
                    Log.Error(ex, ex.Message);
                    return Guid.Empty;
                }
            }, stoppingToken);
        }

        public void Disconnect()
        {
            try
            {
                Log.Trace($"Closing connection {this.ConnectionId}");
                // Removes every card entry for this connection from the registry, then disconnects
                // the reader with the Reset disposition; a failure in either step is swallowed.
                this._cardRegistry.UnregisterAllCards(this.ConnectionId);
                this._reader?.Disconnect(SCardReaderDisposition.Reset);
            }
            catch
            {
                // ignore
            }
        }

        public Task<byte[]> GetAttribute(byte address)
        {
            return this.GetAttribute(address, CancellationToken.None);
        }

        public Task<byte[]> GetAttribute(byte address, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // The address is not used: the result is always the ATR string attribute of the
                // card in this reader.
                return this._reader.GetAttrib(SCardAttribute.AtrString);
            }, cancellationToken);
        }

        public Task<bool> IsCardInserted(byte address)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The address is not used. A card counts as inserted only when the reader is
                    // open, reports the Specific state and returns a non-empty ATR.
                    if (!this.IsOpen)
                    {
                        return this.IsOpen;
                    }

                    var status = this._reader.GetStatus();

                    return status.State == SCardState.Specific && status.GetAtr().Length != 0;
                }
                catch (RemovedCardException e)
                {
                    // Warns only while the card was last seen as inserted, so polling an empty
                    // reader on every tick does not repeat the warning.
                    if (this.IsInserted)
                    {
                        Log.Warn("Failed to get card state " + (this._reader?.Name) + ", " + e.Message);
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to get card state " + (this._reader?.Name) + ", " + ex.Message);
                    // Any other failure disconnects the reader and clears this connection's cards
                    // from the registry.
                    this.Disconnect();
                    return false;
                }

            }, this._cancellationToken);
        }

        public void LoadCard(byte address)
        {
            // Blocks the caller until both card files have been read; the address is not used.
            this.ReadDataFromCard().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Task<byte[]> Transmit(byte address, byte[] apdu)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The raw bytes are parsed into a command object so the exchange can depend on
                    // the command type and be serialized again for the reader's protocol.
                    var command = ApduCommandSerializer.Deserialize(apdu);
                    Log.Debug($"[{this.ConnectionId}] APDU COMMAND TYPE: {command.GetType().Name}");
                    if (command == Command.Empty)
                    {
                        return Array.Empty<byte>();
                    }

                    if (command is ExternalAuthenticateCommand)
                    {
                        // Before an external authenticate, the reader is reconnected with the
                        // Leave disposition, which renews the connection without resetting the
                        // card.
                        this._reader.Reconnect(SCardShareMode.Shared, SCardProtocol.Any, SCardReaderDisposition.Leave);
                    }

                    // The bytes actually sent can differ from the caller's apdu depending on the
                    // protocol; the difference is only logged.
                    var commandBytes = command.ToByteArray(this._reader.Protocol);
                    if (!commandBytes.SequenceEqual(apdu))
                    {
                        Log.Debug($"[{this.ConnectionId}] APDU changed from [{BitConverter.ToString(apdu)}] to  [{BitConverter.ToString(commandBytes)}] for command type {command.GetType().Name}");
                    }

                    var response = this.Transmit(commandBytes);
                    // A reply shorter than two bytes has no status word and ends the call with an
                    // empty array.
                    if (!response.LogResponseStatusAndTryGet(this.ConnectionId, out var status))
                    {
                        return Array.Empty<byte>();
                    }

                    switch (status.sw1code)
                    {
                        // Wrong length: the command is sent again once with a zero byte appended,
                        // so a 4-byte command goes out as 5 bytes ending in 00; the new reply
                        // replaces the old one.
                        case SW1Code.ErrorWrongLength:
                            var commandLength = command.ToByteArray(this._reader.Protocol).Length;
                            var correctedAPDU = new byte[commandLength + 1];
                            Array.Copy(command.ToByteArray(this._reader.Protocol), correctedAPDU, commandLength);
                            response = this.Transmit(correctedAPDU);
                            break;
                        case SW1Code.ErrorP3Incorrect:
                            // Wrong P3: SW2 holds the length the card expects. A read-binary
                            // command is resent with that Le and its reply is returned directly,
                            // skipping the final status log; any other command fetches the pending
                            // data with a GET RESPONSE of SW2 bytes.
                            Log.Warn($"Response to {command.GetType().Name} is {SW1Code.ErrorP3Incorrect}, expected Le: {status.sw2code}");
                            if (command is ReadBinaryCommand)
                            {
                                apdu = AddLeToReadBinaryCommand(status.sw2code, commandBytes);
                                return this.Transmit(apdu);
                            }
                            response = this.RequestAndAppendAdditionalData(response);
                            break;
                        case SW1Code.NormalDataResponse:
                            // Data still waiting: SW2 gives how many bytes to fetch with GET
                            // RESPONSE. A status not matched by any case is returned unchanged.
                            response = this.RequestAndAppendAdditionalData(response);
                            break;
                    }

                    // Logs the status of the final reply; the bool result is not needed here.
                    response.LogResponseStatusAndTryGet(this.ConnectionId, out status);
                    return response;

                }
                catch (Exception ex)
                {
                    // Any exception, including one from a removed card, is logged and turned into
                    // an empty reply, so callers detect failure by length or status.
                    Log.Error(ex, $"[{this.ConnectionId}] {ex.Message}");
                    return Array.Empty<byte>();
                }
            }, this._cancellationToken);
        }

        private static byte[] AddLeToReadBinaryCommand(byte le, byte[] commandBytes)
        {
            // Makes Le the last byte of the command. A command shorter than 5 bytes is first
            // copied into a zero-padded 5-byte array, so 4 header bytes with Le 0x20 become 5
            // bytes ending in 20. At 5 bytes or more, the last byte of the given array is
            // overwritten in place.
            Log.Info($"{nameof(AddLeToReadBinaryCommand)}(Le:{le}/0x{le:X2}), {nameof(commandBytes)}: {BitConverter.ToString(commandBytes)}");
            if (commandBytes.Length < 5)
            {
                var padded = new byte[5];
                Array.Copy(commandBytes, padded, commandBytes.Length);
                commandBytes = padded;
            }

            commandBytes[commandBytes.Length - 1] = le;
            Log.Info($"{nameof(AddLeToReadBinaryCommand)}(Le:{le}/0x{le:X2}), change result: {BitConverter.ToString(commandBytes)}");
            return commandBytes;
        }

        private byte[] RequestAndAppendAdditionalData(byte[] response)
        {
            // Sends one GET RESPONSE asking for SW2 bytes of the previous reply.
            var getAdditionalDataCommand = new GetResponseCommand(response[response.Length - 1]);
            Log.Debug($"[{this.ConnectionId}] APDU COMMAND TYPE: {getAdditionalDataCommand.GetType().Name}");
            var additionalResponse = this.Transmit(getAdditionalDataCommand.ToByteArray(this._reader.Protocol));
            if (additionalResponse.Length > 1)
            {
                // The old status word is dropped and the whole new reply appended: a 2-byte reply
                // with SW2 0x10, followed by 16 data bytes plus 90 00, gives 18 bytes.
                response = response.Take(response.Length - 2).Concat(additionalResponse).ToArray();
                Log.Info($"RequestAndAppendAdditionalData() -> Additional data response added, final response: {BitConverter.ToString(response)}");
            }
            else
            {
                Log.Error("RequestAndAppendAdditionalData() -> Additional data response does not return any data, returning previous response");
            }

            return response;
        }

        private void CardRegistry_OnCardReleaseImei(object sender, CardContainer e)
        {
            // A release event for this connection resets the card by reconnecting with the Reset
            // disposition; events for other connections are ignored.
            if (e.ConnectionId == this.ConnectionId)
            {
                this._reader.Reconnect(SCardShareMode.Shared, SCardProtocol.Any, SCardReaderDisposition.Reset);
            }
        }

        private void CardRegistry_OnCardConnectImei(object sender, CardContainer e)
        {
        }

        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that comes while the last one still runs is skipped, so two never use the
            // reader at once.
            if (!this._tick.Wait(0))
            {
                return;
            }

            try
            {
                // Presence is checked through the same path outside callers use; a change to
                // absent removes the card id from slot 0 before the flag is updated.
                var isInserted = await this.IsCardInserted(0).ConfigureAwait(false);
                if (this.IsInserted != isInserted)
                {
                    if (!isInserted)
                    {
                        this._cardRegistry.RemoveCardId(this.ConnectionId, 0);
                    }

                    this.IsInserted = isInserted;
                }

                // Runs on every tick without a card: the reader is reconnected, leaving the card as
                // it is, which fails while the reader is empty; once it succeeds the identity files
                // are read again, so a newly inserted card is picked up.
                if (!isInserted)
                {
                    this._reader.Reconnect(SCardShareMode.Shared, SCardProtocol.Any, SCardReaderDisposition.Leave);
                    await this.ReadDataFromCard().ConfigureAwait(false);
                }
            }
            catch (RemovedCardException)
            {
                // A reconnect that fails on an empty reader ends up here and keeps the flag false,
                // so the next tick tries again.
                this.IsInserted = false;
            }
            catch (Exception ex)
            {
                // An exception left uncaught in an async void handler cannot be observed by any
                // caller, so every other failure stops here.
                Log.Error(ex, ex.Message);
            }
            finally
            {
                // Released on every path, including failures, so later ticks are not skipped for
                // good.
                this._tick.Release();
            }
        }

        private async Task ReadDataFromCard()
        {
            // ICC is read before IC and both must succeed. The id is the uppercase hex of the ICC
            // bytes followed by the IC bytes, so 01 02 and 0A give "01020A". If either read is
            // empty, the registry keeps whatever id it had.
            var iccData = await this.ReadIcc().ConfigureAwait(false);
            var icData = await this.ReadIc().ConfigureAwait(false);
            if (iccData.Length > 0 && icData.Length > 0)
            {
                var bytes = iccData.Concat(icData);

                var cardId = BitConverter.ToString(bytes.ToArray()).Replace("-", string.Empty, StringComparison.Ordinal);
                this._cardRegistry.SetCardId(this.ConnectionId, 0, cardId);
            }
        }

        private async Task<byte[]> ReadIc()
        {
            // Selects the IC file, then reads it. Both steps go through the public Transmit, so
            // its status handling and GET RESPONSE follow-ups apply.
            var selectResult = await this.Transmit(0, ReaderCommands.SelectIcFile).ConfigureAwait(false);

            Log.Trace($"[{this.ConnectionId}] IC>>: {BitConverter.ToString(ReaderCommands.SelectIcFile).Replace("-", string.Empty, StringComparison.Ordinal)}");

            Log.Info($"[{this.ConnectionId}] Requesting to select IC file. {this._reader.Name}");

            // Only an exact 9000 status counts as success; a reply with no status word gives null
            // and fails too.
            if (selectResult.GetResponseStatus() != 0x9000)
            {
                Log.Warn($"[{this.ConnectionId}] Request to select IC file has failed. {this._reader.Name}");
                return Array.Empty<byte>();
            }

            var read = await this.Transmit(0, ReaderCommands.ReadIcFile).ConfigureAwait(false);

            Log.Trace($"[{this.ConnectionId}] IC>>: {BitConverter.ToString(ReaderCommands.ReadIcFile).Replace("-", string.Empty, StringComparison.Ordinal)}");

            Log.Info($"[{this.ConnectionId}] Requesting to read IC file. {this._reader.Name}");

            if (read.GetResponseStatus() != 0x9000)
            {
                Log.Warn($"[{this.ConnectionId}] Request to read IC file has failed. {this._reader.Name}");
                return Array.Empty<byte>();
            }

            // Strips the trailing status word, leaving only the file data.
            return read.Slice(0, read.Length - 2);
        }

        private async Task<byte[]> ReadIcc()
        {
            // The same select-then-read sequence as ReadIc, applied to the ICC file; it returns an
            // empty array if either step fails.
            var selectResult = await this.Transmit(0, ReaderCommands.SelectIccFile).ConfigureAwait(false);

            Log.Trace($"[{this.ConnectionId}] ICC>>: {BitConverter.ToString(ReaderCommands.SelectIccFile).Replace("-", string.Empty, StringComparison.Ordinal)}");

            Log.Info($"[{this.ConnectionId}] Requesting to select ICC file. {this._reader.Name}");

            if (selectResult.GetResponseStatus() != 0x9000)
            {
                Log.Warn($"[{this.ConnectionId}] Request to select ICC file has failed. {this._reader.Name}");
                return Array.Empty<byte>();
            }

            var read = await this.Transmit(0, ReaderCommands.ReadIccFile).ConfigureAwait(false);

            Log.Trace($"[{this.ConnectionId}] ICC>>: {BitConverter.ToString(ReaderCommands.ReadIccFile).Replace("-", string.Empty, StringComparison.Ordinal)}");

            Log.Info($"[{this.ConnectionId}] Requesting to read ICC file. {this._reader.Name}");

            if (read.GetResponseStatus() != 0x9000)
            {
                Log.Warn($"[{this.ConnectionId}] Request to read ICC file has failed. {this._reader.Name}");
                return Array.Empty<byte>();
            }

            return read.Slice(0, read.Length - 2);
        }

        private byte[] Transmit(byte[] apdu)
        {
            Log.Trace($"[{this.ConnectionId}] [{this._reader.Protocol}] >>: {BitConverter.ToString(apdu).Replace("-", string.Empty, StringComparison.Ordinal)}");
            // Room for 256 data bytes and the two status bytes.
            var output = new byte[258];
            // Sends raw bytes with no status handling; the reply is copied out of the fixed buffer
            // at exactly the length the reader reports.
            var outputLength = this._reader.Transmit(apdu, output);
            var buffer = output.AsSpan(0, outputLength).ToArray();
            Log.Trace($"[{this.ConnectionId}] [{this._reader.Protocol}] <<: {BitConverter.ToString(buffer).Replace("-", string.Empty, StringComparison.Ordinal)}");
            return buffer;
        }

        protected virtual void Dispose(bool dispose)
        {
            // The flag is not used. Every call unsubscribes from the registry, then disposes the
            // reader, the context it came from and the timer, in that order.
            this._cardRegistry.OnCardReleaseImei -= this.CardRegistry_OnCardReleaseImei;
            this._cardRegistry.OnCardConnectImei -= this.CardRegistry_OnCardConnectImei;
            this._reader?.Dispose();
            this._context?.Dispose();
            this._timer?.Dispose();
        }
    }
}
