using System.Collections.Generic;

namespace DDEngine
{
    /// <summary>
    /// A template with the names of the patterns it holds
    /// </summary>
    public class TempVsPattern
    {
        public string Temp { get; set; }

        public List<string> Pattern { get; set; }
    }
}
