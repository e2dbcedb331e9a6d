/*
 * Static publish point for history: OnHistoryEntryAdded wraps the entry in
 * HistoryEntryAddedEventArgs and raises HistoryEntryAdded synchronously, doing nothing when no
 * handler is attached.
 */
using System;
using Renvedor.Core.History;

namespace Renvedor.Eventing
{
    public static class HistoryEvents
    {
        public delegate void HistoryEntryAddedEventHandler(HistoryEntryAddedEventArgs e);

        /// <summary>
        /// A static event keeps every subscriber referenced until it detaches.
        /// </summary>
        public static event HistoryEntryAddedEventHandler HistoryEntryAdded;

        public static void OnHistoryEntryAdded(HistoryEntry historyEntry)
        {
            HistoryEntryAdded?.Invoke(new HistoryEntryAddedEventArgs(historyEntry));
        }
    }

    public class HistoryEntryAddedEventArgs : EventArgs
    {
        public HistoryEntryAddedEventArgs(HistoryEntry historyEntry)
        {
            this.HistoryEntry = historyEntry;
        }

        public HistoryEntry HistoryEntry { get; set; }
    }
}
