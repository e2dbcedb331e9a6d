/*
 * SearchService.Search fills either Results or ErrorMessage, never both.
 */
using Renvedor.Core.Content.Model;
using System.Collections.Generic;

namespace Renvedor.Core.Content.Payloads
{
    public class SearchResponse
    {
        public string ErrorMessage { get; set; }

        public IEnumerable<NavigationListItem> Results { get; set; }
    }
}
