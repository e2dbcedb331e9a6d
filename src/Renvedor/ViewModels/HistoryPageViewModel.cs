/*
 * Holds the browsing history for the history page. It is loaded from App.HistoryService into an
 * ObservableCollection that is edited in place on add, delete and search. Search diffs the
 * filtered entries against the shown list by VisitTime, so only changed rows are added or removed.
 * HasHistory and NoSearchResults are plain properties; HistoryModified recomputes them and raises
 * their change events after every edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Renvedor.Core.History;

namespace Renvedor.ViewModels
{
    public class HistoryPageViewModel : BaseViewModel
    {
        public ObservableCollection<HistoryEntry> HistoryEntries { get; private set; }

        public bool HasHistory { get; set; }

        public bool NoSearchResults { get; set; }

        public void PopulateHistory()
        {
            IsBusy = true;
            var history = App.HistoryService.Get();
            HistoryEntries = new ObservableCollection<HistoryEntry>(history);
            HistoryModified();
            IsBusy = false;
        }

        public void HandleHistoryEntryAdded(HistoryEntry historyEntry)
        {
            // New entries go to the top. HistoryEntries must already exist, created by
            // PopulateHistory or Search.
            HistoryEntries.Insert(0, historyEntry);
            HistoryModified();
        }

        public void Delete(HistoryEntry entry)
        {
            if (entry == null || HistoryEntries == null)
            {
                return;
            }

            IsBusy = true;
            // Entries are identified by VisitTime, which is also the key passed to
            // HistoryService.Remove.
            var item = HistoryEntries.FirstOrDefault(f => f.VisitTime == entry.VisitTime);

            if (item != null)
            {
                App.HistoryService.Remove(item.VisitTime);
                HistoryEntries.Remove(item);
                HistoryModified();
            }

            IsBusy = false;
        }

        public void Search(string term, IEnumerable<HistoryEntry> history)
        {
            IsBusy = true;
            var isSearching = false;

            // Terms under three characters, such as "ca", show the whole history. Longer terms
            // match anywhere in the title, ignoring case, so "cat" matches "Concatenate".
            if (string.IsNullOrEmpty(term) || term.Length < 3)
            {
                UpdateCollection(history);
            }
            else
            {
                isSearching = true;
                var matches = history.Where(f => f.Title.IndexOf(term, StringComparison.OrdinalIgnoreCase) > -1).ToList();
                UpdateCollection(matches);
            }

            HistoryModified(isSearching);
            IsBusy = false;
        }

        private void HistoryModified(bool isSearching = false)
        {
            // While searching, HasHistory stays true even with no matches, leaving NoSearchResults
            // to mark an empty search.
            NoSearchResults = isSearching && (HistoryEntries == null || !HistoryEntries.Any());
            HasHistory = isSearching || (HistoryEntries != null && HistoryEntries.Any());
            OnPropertyChanged(nameof(HistoryEntries));
            OnPropertyChanged(nameof(HasHistory));
            OnPropertyChanged(nameof(NoSearchResults));
        }

        private void UpdateCollection(IEnumerable<HistoryEntry> history)
        {
            if (HistoryEntries == null)
            {
                HistoryEntries = new ObservableCollection<HistoryEntry>();
            }

            if (history == null)
            {
                history = Enumerable.Empty<HistoryEntry>();
            }

            // Both lists are compared by VisitTime. The lists of changes are built before any
            // removal, so editing the collection does not disturb the enumeration.
            var discardedEntries = HistoryEntries.Where(h => !history.Any(n => n.VisitTime == h.VisitTime)).ToList();
            var addedEntries = history.Where(n => !HistoryEntries.Any(h => h.VisitTime == n.VisitTime)).ToList();

            foreach (var entry in discardedEntries)
            {
                HistoryEntries.Remove(entry);
            }

            foreach (var entry in addedEntries)
            {
                // Each new entry is inserted at the count of history entries before it. For
                // example, history [A,B,C] with A and C shown inserts B at index 1, which keeps
                // history's order when the kept entries already follow it.
                HistoryEntries.Insert(history.TakeWhile(n => n.VisitTime != entry.VisitTime).Count(), entry);
            }
        }
    }
}
