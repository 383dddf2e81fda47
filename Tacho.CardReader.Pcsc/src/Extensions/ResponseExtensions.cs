/*
 * Helpers that read the status word (the last two bytes of a card reply) from a response array,
 * either as one number or as a logged SW1/SW2 pair.
 */
using System;
using System.Linq;
using NLog;
using PCSC.Iso7816;

namespace Tacho.CardReader.Pcsc.Extensions
{
    internal static class ResponseExtensions
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the response status from response byte array. Status always is the last two bytes
        /// </summary>
        /// <param name="array">Response byte array</param>
        public static int? GetResponseStatus(this byte[] array)
        {
            // A null reply, or one under two bytes, has no status word and gives null.
            if (array == null)
            {
                return null;
            }

            var length = array.Length;
            if (length < 2)
            {
                return null;
            }

            // SW1 becomes the high byte, so a reply ending 90 00 gives 0x9000.
            return (array[length - 2] << 8) | array[length - 1];
        }

        public static bool HasStatus(this byte[] array)
        {
            // A null array gives false, because the lifted comparison of null with 2 is false.
            return array?.Length >= 2;
        }

        public static bool LogResponseStatusAndTryGet(this byte[] response, Guid connectionId, out (SW1Code sw1code, byte sw2code) status)
        {
            status = default;
            if (!response.HasStatus())
            {
                Log.Warn($"[{connectionId}] response has not status.");
                return false;
            }

            // The SW1 byte is cast straight to the enum, so values with no named member pass
            // through as plain numbers.
            status = ((SW1Code)response[response.Length - 2], response[response.Length - 1]);
            Log.Debug($"[{connectionId}] response has status: SW:{status.sw1code}, SW2:{status.sw2code}/0x{status.sw2code:x2}.");
            return true;
        }
    }
}
