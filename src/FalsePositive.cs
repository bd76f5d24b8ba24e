using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using XMLManager;

namespace DDEngine
{
    /// <summary>
    /// Supporting evidence around a match
    /// </summary>
    public class FalsePositive
    {
        /// <summary>
        /// True when one of the keywords stands within Proximity characters before or after the match
        /// </summary>
        public bool ReadProximityData(string Content, List<string> Keywords, int Proximity, int Index, int Length)
        {
            string strBefore = TextBefore(Content, Proximity, Index);
            string strAfter = TextAfter(Content, Proximity, Index, Length);

            foreach (string keyword in Keywords)
            {
                if (strBefore.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 || strAfter.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when one of the regular expressions matches within Proximity characters before or after the match
        /// </summary>
        public bool SupportiveRegex(string Content, List<string> Regexes, int Proximity, int Index, int Length)
        {
            string strBefore = TextBefore(Content, Proximity, Index);
            string strAfter = TextAfter(Content, Proximity, Index, Length);

            foreach (string regex in Regexes)
            {
                if (Regex.IsMatch(strBefore, regex) || Regex.IsMatch(strAfter, regex))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when Value passes the checksum that the pattern names
        /// </summary>
        public bool ValidateCheckSum(Pattern ObjPattern, Algorithm ObjAlgorithm, string Value)
        {
            if (string.Equals(ObjPattern.Checksum, "Luhn", StringComparison.OrdinalIgnoreCase))
            {
                return ObjAlgorithm.Luhn(Value);
            }
            return false;
        }

        private string TextBefore(string Content, int Proximity, int Index)
        {
            int iStart = Math.Max(0, Index - Proximity);
            return Content.Substring(iStart, Index - iStart);
        }

        private string TextAfter(string Content, int Proximity, int Index, int Length)
        {
            int iStart = Index + Length;
            return Content.Substring(iStart, Math.Min(Proximity, Content.Length - iStart));
        }
    }
}
