using PCSC;
using System;
using Tacho.CardReader.Apdu.Exceptions;

namespace Tacho.CardReader.Apdu.Commands
{
    /// <summary>
    /// Command abstract class. Base class for all command types.
    /// </summary>
    public abstract class Command
    {
        /// <summary>
        /// Byte of APDU class.
        /// </summary>
        /// <value> The CLA. </value>
        public byte CLA { get; set; }

        /// <summary>
        /// Gets or sets the instruction byte of APDU.
        /// </summary>
        /// <value> The INS. </value>
        public byte INS { get; set; }

        /// <summary>
        /// Gets or sets the byte P1 of APDU.
        /// </summary>
        /// <value> The P1. </value>
        public byte P1 { get; set; }

        /// <summary>
        /// Gets or sets the byte P2 of APDU.
        /// </summary>
        /// <value> The P2. </value>
        public byte P2 { get; set; }

        /// <summary>
        /// Transform command to apdu packet.
        ///
        /// We need protocol in order to add Le byte to packet if it is mandatory
        /// (General authentication, External authentication, Select file etc). 
        /// </summary>
        /// <param name="protocol"> The protocol. </param>
        /// <returns>   A <see cref="byte"/> array. </returns>
        public abstract byte[] ToByteArray(SCardProtocol protocol);

        /// <summary>
        /// Parse specified APDU packet.
        /// </summary>
        /// <param name="apdu"> The apdu. </param>
        public virtual void ParseData(Span<byte> apdu)
        {
            // All subclasses rely on these four header bytes having been read before they parse
            // their own fields.
            if (apdu.Length < 4)
            {
                throw new InvalidApduCommandException("Apdu length is less than 4 bytes");
            }

            CLA = apdu[0];
            INS = apdu[1];
            P1 = apdu[2];
            P2 = apdu[3];
        }

        /// <summary>
        /// The single empty command instance.
        /// </summary>
        internal static readonly Command EmptyInstance = new EmptyCommand();

        /// <summary>
        /// Gets the empty command object. Singleton type.
        /// </summary>
        /// <value> The empty. </value>
        public static Command Empty => EmptyInstance;

        /// <summary>
        /// Empty command.
        /// </summary>
        private class EmptyCommand : Command
        {
            /// <summary>
            /// Empty is only a marker for a failed or unknown parse; serializing it always throws.
            /// </summary>
            public override byte[] ToByteArray(SCardProtocol protocol)
            {
                throw new NotSupportedException("Empty command cannot be serialized");
            }
        }
    }
}
