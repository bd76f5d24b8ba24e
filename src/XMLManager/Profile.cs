using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// A scan profile as stored in Profiles\[name].xml
    /// </summary>
    [XmlRoot("profile")]
    public class Profile
    {
        [XmlElement("name")]
        public string Name { get; set; }

        /// <summary>
        /// 1 sets DataDiscovery's bIsGetAllCount: every match of every pattern is counted, without
        /// supporting evidence or checksums
        /// </summary>
        [XmlElement("showregexcount")]
        public int ShowRegexCount { get; set; }

        [XmlElement("templates")]
        public Templates Templates { get; set; }

        /// <summary>
        /// The server, database, user, password and integratedsecurity elements as text (CDATA in the profile file), as SQLInsertion.ReadDBInfo splits them
        /// </summary>
        [XmlElement("dbconnectionstring")]
        public string DBConnectionString { get; set; }
    }

    public class Templates
    {
        [XmlElement("template")]
        public List<Template> TemplateList { get; set; } = new List<Template>();
    }

    public class Template
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("tags")]
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        [XmlElement("tag")]
        public List<Tag> TagList { get; set; } = new List<Tag>();
    }

    public class Tag
    {
        [XmlElement("patterns")]
        public Patterns Patterns { get; set; }
    }

    [XmlRoot("patterns")]
    public class Patterns
    {
        [XmlElement("pattern")]
        public List<Pattern> PatternList { get; set; } = new List<Pattern>();
    }

    public class Pattern
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("risklevel")]
        public string RiskLevel { get; set; }

        [XmlElement("matchcount")]
        public int MatchCount { get; set; }

        [XmlElement("Confidence")]
        public string Confidence { get; set; }

        [XmlElement("monetaryvalue")]
        public string MonetaryValue { get; set; }

        /// <summary>
        /// Names of the templates that hold the pattern, set when a scan string is made
        /// </summary>
        [XmlElement("Templates")]
        public string Templates { get; set; }

        /// <summary>
        /// "Regular Expression", "Case Sensitive String", or anything else for a case-insensitive string
        /// </summary>
        [XmlElement("type")]
        public string Type { get; set; }

        /// <summary>
        /// "Default" means SearchFor is stored encrypted
        /// </summary>
        [XmlElement("searchtype")]
        public string SearchType { get; set; }

        [XmlElement("searchfor")]
        public string SearchFor { get; set; }

        /// <summary>
        /// Name of the checksum that a match must pass, e.g. Luhn
        /// </summary>
        [XmlElement("checksum")]
        public string Checksum { get; set; }

        [XmlElement("supportevidence")]
        public SupportEvidence supportEvidence { get; set; }
    }

    public class SupportEvidence
    {
        /// <summary>
        /// 0 puts the supporting evidence in force
        /// </summary>
        [XmlElement("enabled")]
        public int Enabled { get; set; }

        /// <summary>
        /// Characters before and after a match that are searched for keywords
        /// </summary>
        [XmlElement("proximity")]
        public int Proximity { get; set; }

        [XmlElement("keywordsminus")]
        public Keywords KeywordsMinusList { get; set; } = new Keywords();

        [XmlElement("keywordsplus")]
        public Keywords KeywordsPlusList { get; set; } = new Keywords();
    }

    public class Keywords
    {
        [XmlElement("keyword")]
        public List<string> Keyword { get; set; } = new List<string>();

        [XmlElement("regex")]
        public List<string> Regex { get; set; } = new List<string>();
    }
}
