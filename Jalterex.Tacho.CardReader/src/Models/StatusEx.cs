/*
 * Converts reader states into the remoting protocol's Status message. Each ReaderState maps field
 * by field to a Status.Entry, the order of the input list is kept, and the whole message is
 * stamped with the executing assembly's version.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CardReader.Shared;
using Tacho.CardReader.Remoting.Protocol;

namespace Jalterex.Tacho.CardReader.Models
{
    public static class StatusEx
    {
        /// <summary>
        /// Computed once, when the class is first used, and shared by every Status that is built
        /// afterwards.
        /// </summary>
        private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static Status ToStatus(this IReadOnlyList<ReaderState> states)
        {
            var entries = new Status.Entry[states.Count];
            for (var i = 0; i < entries.Length; i++)
            {
                entries[i] = states[i].ToStatusEntry();
            }

            return new Status
            {
                Version = Version,
                Entries = entries
            };
        }

        public static Status.Entry ToStatusEntry(this ReaderState state)
        {
            return new Status.Entry
            {
                Reader = state.Name,
                Identifier = state.Identifier.ToByteArray(),
                IsInserted = state.IsInserted,
                CompanyId = state.CompanyId,
                Imei = state.Imei
            };
        }
    }
}
