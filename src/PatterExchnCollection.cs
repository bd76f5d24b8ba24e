using System.Collections.Generic;

namespace DDEngine
{
    /// <summary>
    /// One scanned mail item; the cache files hold one serialized item a line
    /// </summary>
    public class PatterExchnCollection
    {
        public string ServerName { get; set; }

        public string MailboxName { get; set; }

        public string Subject { get; set; }

        public string MailPath { get; set; }

        public string GUID { get; set; }

        public int ProfileId { get; set; }

        /// <summary>
        /// yyyy_MM_dd_HH_mm_ss
        /// </summary>
        public string LastModificationTime { get; set; }

        /// <summary>
        /// yyyy_MM_dd_HH_mm_ss
        /// </summary>
        public string LastAccessedTime { get; set; }

        public List<PatternExchDDC> Patterns { get; set; } = new List<PatternExchDDC>();
    }

    /// <summary>
    /// A pattern found in a mail item
    /// </summary>
    public class PatternExchDDC
    {
        public string Name { get; set; }

        public int Count { get; set; }

        public int RiskLevel { get; set; }

        public string MonatoryLevel { get; set; }

        /// <summary>
        /// Template names separated by commas
        /// </summary>
        public string strTempletesValue { get; set; }
    }
}
