// Stand-in for EPocalipse.IFilter.FilterReader, which reads text through the IFilters that Windows
// installs. That host can't be had here: this reader gives a file's text the way Windows'
// plain-text filter does.
using System.IO;

namespace EPocalipse.IFilter
{
    public class FilterReader : StreamReader
    {
        public FilterReader(string fileName) : base(fileName, true)
        {
        }
    }
}
