// Stand-in for the Lisle device: a two-slot Lisle card reader on a serial port, answering the ReaderPacket frames of Tacho.CardReader.Shared.
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Tacho.CardReader.Shared.Constants;
using Tacho.CardReader.Shared.ReaderPackets;
using VirtualCard;

namespace LisleReader
{
    /// <summary>
    /// Slots at addresses 0 and 1, the card in slot 1. Each valid frame for a slot gets a reply
    /// frame from that slot with the same instruction; frames with a bad sync byte or checksum, and
    /// frames for other addresses, get none, as on a shared line. The card is VirtualCard's.
    /// </summary>
    public sealed class Reader
    {
        public const byte SlotCount = 2;
        public const byte CardSlot = 1;

        private readonly byte[] _icc;
        private readonly byte[] _ic;
        private Card _card;

        public Reader(byte[] icc, byte[] ic)
        {
            this._icc = icc;
            this._ic = ic;
            this._card = new Card(icc, ic);
        }

        /// <summary>Whether the card is in its slot; it starts inserted.</summary>
        public bool CardInserted { get; set; } = true;

        /// <summary>
        /// Answers on the serial port (e.g. one end of a socat pty pair) until cancelled.
        /// </summary>
        public static Task Run(string port, byte[] icc, byte[] ic, CancellationToken cancellationToken)
        {
            return new Reader(icc, ic).Serve(port, cancellationToken);
        }

        /// <summary>
        /// The port is open when this returns, so nothing sent after that is lost.
        /// </summary>
        public Task Serve(string port, CancellationToken cancellationToken)
        {
            var serial = new SerialPort(port) { ReadTimeout = 500 };
            serial.Open();
            return Task.Factory.StartNew(() =>
            {
                using var line = serial;
                while (!cancellationToken.IsCancellationRequested)
                {
                    // A read that times out may still take the bytes that come later, so reads
                    // start only once a frame is arriving.
                    if (serial.BytesToRead == 0)
                    {
                        Thread.Sleep(5);
                        continue;
                    }

                    ReaderPacket command;
                    try
                    {
                        command = ReaderPacket.Read(serial.BaseStream);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch (InvalidDataException)
                    {
                        serial.DiscardInBuffer();
                        continue;
                    }

                    if (command.Address >= SlotCount)
                    {
                        continue;
                    }

                    var reply = ReaderCommands.CreateCommand((InstructionCode)command.Instruction, command.Address, this.Answer(command)).ToArray();
                    serial.Write(reply, 0, reply.Length);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// An empty slot answers with an empty payload; so does an unknown instruction.
        /// </summary>
        private byte[] Answer(ReaderPacket command)
        {
            if (command.Address != CardSlot || !this.CardInserted)
            {
                return Array.Empty<byte>();
            }

            switch ((InstructionCode)command.Instruction)
            {
                case InstructionCode.GetAtr:
                    return Card.Atr;
                case InstructionCode.Reset:
                    // A reset card has no file selected.
                    this._card = new Card(this._icc, this._ic);
                    return Card.Atr;
                case InstructionCode.Transmit:
                    var response = this._card.Process(command.Payload);
                    // The frame's length byte holds at most 255 bytes.
                    return response.Length > 255 ? new byte[] { 0x67, 0x00 } : response;
                default:
                    return Array.Empty<byte>();
            }
        }
    }
}
