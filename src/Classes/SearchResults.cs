/*
 * A list of pictures plus a Total count, starting empty and zero.
 */
using System.Collections.Generic;

namespace Images
{
    public class SearchResults
    {
        public SearchResults()
        {
            Images = new List<Image>();
        }

        public List<Image> Images { get; set; }
        public int Total { get; set; }
    }
}
