/*
 * Polls the PC/SC subsystem once a second and turns each snapshot of reader states into per-reader
 * transitions. A snapshot maps reader names to flags, or is null when there are no readers or the
 * query fails. BuildStates folds the snapshots so that a reader that disappears is reported as
 * None rather than dropped. The stream is then split by reader name, and each group emits a
 * StateChange pairing its previous and current flags whenever they differ.
 */
using PCSC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Jalterex.Tacho.CardReader.Models
{
    public static class ReaderMonitor
    {
        [Flags]
        public enum State
        {
            None = 0x0,
            Connected = 0x1,
            Present = 0x2,
        }

        public sealed class StateChange
        {
            public StateChange(string name, State previous, State current)
            {
                Name = name;
                Previous = previous;
                Current = current;
            }

            public string Name { get; }

            public State Previous { get; }

            public bool WasConnected => Previous.IsSet(State.Connected);

            public bool WasInserted => Previous.IsSet(State.Present);

            public State Current { get; }

            public bool IsConnected => Current.IsSet(State.Connected);

            public bool IsInserted => Current.IsSet(State.Present);
        }

        private static IReadOnlyDictionary<string, State> GetReaderStates()
        {
            // A fresh context is created and disposed on every poll; any failure is caught and
            // treated like having no readers.
            SCardContext context = null;
            try
            {
                context = new SCardContext();
                context.Establish(SCardScope.System);

                string[] readers = context.GetReaders();
                if (readers == null || readers.Length == 0)
                    return null;

                return
                    context
                    .GetReaderStatus(readers)
                    .ToDictionary(x => x.ReaderName, x => GetState(x.EventState));
            }
            catch
            {
                return null;
            }
            finally
            {
                context?.Dispose();
            }
        }

        private static State GetState(SCRState state)
        {
            // Every listed reader counts as Connected; Present is added only when the card-present
            // bit is set.
            return IsCardInserted(state)
                ? State.Connected | State.Present
                : State.Connected;
        }

        private static bool IsCardInserted(SCRState state)
        {
            return (state & SCRState.Present) == SCRState.Present;
        }

        /// <summary>
        /// This is the Scan accumulator, so previous is the last result, not the last snapshot.
        /// Example: previous {A: Connected|Present, B: Connected} and current {A: Connected} give
        /// {A: Connected, B: None}. B then stays in later results as None, and the per-reader
        /// DistinctUntilChanged drops those repeats.
        /// </summary>
        private static IReadOnlyDictionary<string, State> BuildStates(IReadOnlyDictionary<string, State> previous, IReadOnlyDictionary<string, State> current)
        {
            // The first snapshot passes through unchanged, including null, which ToStateChanges
            // filters out.
            if (previous == null)
                return current;

            if (current == null)
            {
                var result = new Dictionary<string, State>(previous.Count);
                foreach (string nextName in previous.Keys)
                    result.Add(nextName, State.None);
                return result;
            }

            var missing = new HashSet<string>(previous.Keys);
            missing.ExceptWith(current.Keys);
            if (missing.Count == 0)
                return current;

            {
                var result = new Dictionary<string, State>(Math.Max(previous.Count, current.Count));
                foreach (var item in current)
                    result.Add(item.Key, item.Value);
                foreach (string name in missing)
                    result.Add(name, State.None);
                return result;
            }
        }

        /// <summary>
        /// The timer fires at once, then every second, with polls running on the new-thread
        /// scheduler.
        /// </summary>
        public static IObservable<StateChange> ReaderStates { get; } =
            ToStateChanges(Observable
            .Timer(TimeSpan.Zero, TimeSpan.FromSeconds(1), NewThreadScheduler.Default)
            .Select(x => GetReaderStates()));

        /// <summary>
        /// Turns snapshots of the reader states (null: no readers) into the transitions above.
        /// </summary>
        public static IObservable<StateChange> ToStateChanges(IObservable<IReadOnlyDictionary<string, State>> snapshots) =>
            snapshots
            .DistinctUntilChanged()
            .Scan(BuildStates)
            .Where(x => x != null)
            .SelectMany(x => x)
            .GroupBy(x => x.Key, x => x.Value)
            .Select(group =>
            {
                // The seed is None, so the first sighting of a reader reports Previous None. For
                // example, a reader found with a card yields (None, Connected|Present), and
                // pulling the card then yields (Connected|Present, Connected).
                return group
                    .DistinctUntilChanged()
                    .Scan(new { Previous = State.None, Current = State.None }, (x, state) => new { Previous = x.Current, Current = state })
                    .Select(x => new
                    {
                        Reader = group.Key,
                        x.Previous,
                        x.Current,
                    });
            })
            .SelectMany(x => x)
            .Select(x => new StateChange(x.Reader, x.Previous, x.Current));
    }

    public static class ReaderMonitorEx
    {
        public static bool IsSet(this ReaderMonitor.State state, ReaderMonitor.State flag)
        {
            // None is tested by equality because masking with zero would always match.
            return flag == ReaderMonitor.State.None
                ? state == ReaderMonitor.State.None
                : (state & flag) == flag;
        }
    }
}
