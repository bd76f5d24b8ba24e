/*
 * Counts how often profile-defined patterns occur in a piece of text and reports the results as
 * compact XML strings. The constructor reads the profile's templates once. It decrypts and
 * rewrites each distinct pattern, sorts it into one of three lists (regular expression,
 * case-insensitive string, case-sensitive string) and records which pattern names belong to each
 * template. GetSensitiveInfo then runs ClassifyinChunks to count matches per pattern, either raw
 * or filtered by nearby keywords and checksums. PrepareTaggingString and ReplaceTag turn the
 * patterns with matches into shortened XML plus a risk, monetary and template summary. The three
 * lists, always taken in the same order, give the index layout of the shared match-count array,
 * and errors are caught per step and appended to a size-capped log beside the assembly.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Linq;

using XMLManager;
using System.ComponentModel;
using System.Security.Cryptography;

namespace DDEngine
{
    /// <summary>
    /// Holds the prepared pattern lists and the template map built at construction, so one instance
    /// can scan many contents with the same profile; per-call results come back through return
    /// values and ref parameters.
    /// </summary>
    public class DataDiscovery : IDisposable
    {
        #region Global variables

        /// <summary>
        /// Checked for null in GetSensitiveInfo; its Templates are passed to PrepareTaggingString
        /// on every scan.
        /// </summary>
        private Profile m_Profile = new Profile();
        /// <summary>
        /// When true, ClassifyinChunks skips all evidence and checksum filtering and reports raw
        /// match counts per pattern.
        /// </summary>
        private bool bIsGetAllCount = false;
        private bool disposed;

        /// <summary>
        /// Folder of the executing assembly; the default log folder is built from it.
        /// </summary>
        private string m_DllFolderPath = "";
        /// <summary>
        /// Stays empty until Initialization sets it, so any WriteErrorLog call made before that
        /// point has no folder to write to and its exception is swallowed.
        /// </summary>
        private string m_LogFolderpath = "";

        private string m_ProfileName = "";

        /// <summary>
        /// The three lists are always concatenated in the order regex, string, case-sensitive
        /// string; match-count arrays are indexed in that same order, so adding or reordering a
        /// list must be done in every place that combines them.
        /// </summary>
        private List<Pattern> IRegexProfileCollection = new List<Pattern>();
        /// <summary>
        /// Patterns of any type other than the two named types; ClassifyinChunks matches them with
        /// RegexOptions.IgnoreCase.
        /// </summary>
        private List<Pattern> IStringProfileCollection = new List<Pattern>();
        /// <summary>
        /// Patterns of type "Case Sensitive String", matched without any regex options so letter
        /// case must agree.
        /// </summary>
        private List<Pattern> ICaseStringProfileCollection = new List<Pattern>();
        /// <summary>
        /// Only touched in Dispose(bool), which disposes it.
        /// </summary>
        Component component = new Component();
        /// <summary>
        /// Public so a caller can see the message of an exception thrown during Initialization; it
        /// is not cleared on later scans.
        /// </summary>
        public string ErrorInDataDis = "";

        //created for tagging
        private List<TempVsPattern> mappedList = new List<TempVsPattern>();
        /// <summary>
        /// PrepareTaggingString writes the summary to its own ref parameter of the same name, which
        /// GetSensitiveInfo binds to the caller's tempTag, not to this field.
        /// </summary>
        private string combinedtemp = string.Empty;
        /// <summary>
        /// Distinct template names that had at least one matching pattern in the current scan;
        /// GetSensitiveInfo replaces it with a new list on each call.
        /// </summary>
        private List<string> tempList = new List<string>();

        //Added to keeper track of temp for each pattern
        private List<string> patterntempList = new List<string>();
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// Any exception escaping Initialization is logged here, so a constructed instance may hold
        /// only part of the pattern set.
        /// </summary>
        public DataDiscovery(Profile ObjProfile)
        {
            try
            {
                Initialization(ObjProfile);
            }
            catch (Exception Ex)
            {
                WriteErrorLog(Ex.Message);
            }
        }
        #endregion Constructor and Destructor

        #region Initializing

        /// <summary>
        /// Copy member variables from Profile to member(private) variables
        /// </summary>
        /// <param name="ObjProfile"></param>
        private void Initialization(Profile ObjProfile)
        {
            try
            {
                // Assigned before anything that can throw, so a null profile leaves m_Profile null
                // and GetSensitiveInfo later logs "Profile is null" instead of scanning.
                m_Profile = ObjProfile;

                m_ProfileName = ObjProfile.Name;

                // Logs go under this folder, so the process needs write access beside the assembly
                // for logging to work.
                m_DllFolderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                //To get count of all pattern
                if (ObjProfile.ShowRegexCount == 1)
                {
                    // Any other ShowRegexCount value leaves the filtering mode of ClassifyinChunks
                    // in effect.
                    bIsGetAllCount = true;
                }

                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    // Example: an assembly folder of C:\App gives C:\App\Logs; TrimEnd avoids a
                    // doubled backslash when the path already ends in one.
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                // Creating the folder up front lets WriteErrorLog append without first probing the
                // path.
                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                #region Template pattern mapping

                //New requirement for pattern tagging. Map Temp with Pattern at the starting only to segregate Regex( Default ,Case sensitive) pattern type
                List<string> FetchedPatterns = new List<string>();


                // Provides the AES decryption used below for patterns whose SearchType is
                // "Default".
                CommonTask objCommonTask = new CommonTask();


                // Key and IV handed to DecryptStringFromBytes_Aes for every pattern that is
                // decrypted below; both are read once per Initialization.
                byte[] Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
                byte[] Vector = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

                // Without templates no pattern lists are filled, every match count is zero, and
                // each scan returns an empty string.
                if (ObjProfile.Templates != null)
                {
                    // Walks template, then tag, then pattern; every template gets a TempVsPattern
                    // entry even if it has no tags or patterns.
                    for (int temp = 0; temp < ObjProfile.Templates.TemplateList.Count(); temp++)
                    {
                        // Links a template name to the distinct pattern names under all its tags;
                        // PrepareTaggingString uses this to list the templates each matched
                        // pattern belongs to.
                        TempVsPattern tempVsPattern = new TempVsPattern();
                        tempVsPattern.Temp = ObjProfile.Templates.TemplateList[temp].Name;
                        tempVsPattern.Pattern = new List<string>();

                        if (ObjProfile.Templates.TemplateList[temp].Tags != null)
                        {
                            for (int j = 0; j < ObjProfile.Templates.TemplateList[temp].Tags.TagList.Count(); j++)
                            {
                                if (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns != null)
                                {
                                    for (int pat = 0; pat < ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList.Count(); pat++)
                                    {
                                        //Map the template with pattern
                                        if (!tempVsPattern.Pattern.Contains(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].Name))
                                        {
                                            // A pattern name listed under two tags of one template
                                            // is recorded once for that template.
                                            tempVsPattern.Pattern.Add(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].Name);
                                        }


                                        // FetchedPatterns is shared across all templates, so each
                                        // pattern name is decrypted, rewritten and added to a scan
                                        // list only the first time it is met; later occurrences
                                        // only update the template map.
                                        if (!FetchedPatterns.Contains(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].Name))
                                        {
                                            // Holds the Base64-decoded bytes that are passed to
                                            // the decryptor.
                                            byte[] Cipher = null;

                                            FetchedPatterns.Add(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].Name);

                                            // Type is compared by exact, case-sensitive text; any
                                            // value other than the two named types falls into the
                                            // case-insensitive string list.
                                            if (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].Type == "Regular Expression")
                                            {
                                                if (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchType == "Default")
                                                {
                                                    // If SearchFor is not valid Base64 or fails to
                                                    // decrypt, the exception is swallowed and the stored
                                                    // text is used unchanged as the pattern.
                                                    try
                                                    {
                                                        Cipher = Convert.FromBase64String(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor);
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = objCommonTask.DecryptStringFromBytes_Aes(Cipher, Key, Vector);
                                                    }
                                                    catch
                                                    {
                                                        // do nothing...
                                                    }
                                                }


                                                // A null SearchFor keeps a regex pattern out of the
                                                // scan list entirely, while the string branches
                                                // below wrap and add it regardless.
                                                if (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor != null)
                                                {
                                                    #region Anchors to word boundaries

                                                    // Example: "^\d{9}$" loses its leading "^" and gains
                                                    // "\b" to become "\b\d{9}$", and the block below
                                                    // turns the end into "\b\d{9}\b", so the pattern
                                                    // matches a whole word anywhere in the content
                                                    // instead of the whole text.
                                                    if ((ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.StartsWith("^")) || (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.StartsWith("$")))
                                                    {

                                                        // TrimStart removes every leading "^", then every
                                                        // leading "$"; the result is rewritten on the
                                                        // Pattern object itself, which is shared with the
                                                        // profile.
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.TrimStart('^');
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.TrimStart('$');

                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = "\\b" + ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor;

                                                    }

                                                    // Runs on the already rewritten text, so a pattern
                                                    // anchored at both ends gets "\b" at both ends.
                                                    if ((ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.EndsWith("^")) || (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.EndsWith("$")))
                                                    {
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.TrimEnd('^');
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor.TrimEnd('$');
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor + "\\b";
                                                    }
                                                    #endregion

                                                    // The same Pattern instance from the profile is
                                                    // stored, so later changes such as Confidence and
                                                    // MatchCount show through the profile too.
                                                    IRegexProfileCollection.Add(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat]);
                                                }
                                            }
                                            else if (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].Type == "Case Sensitive String")
                                            {
                                                // Decryption follows the same rule as for regular
                                                // expressions: on failure the stored text is kept.
                                                if (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchType == "Default")
                                                {
                                                    try
                                                    {
                                                        Cipher = Convert.FromBase64String(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor);
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = objCommonTask.DecryptStringFromBytes_Aes(Cipher, Key, Vector);
                                                    }
                                                    catch
                                                    {
                                                        // do nothing...
                                                    }
                                                }

                                                // The text is used as a regular expression inside
                                                // word boundaries, so regex metacharacters in it
                                                // keep their regex meaning; for example "abc"
                                                // becomes "\babc\b" and does not match inside
                                                // "xabcx".
                                                ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = "\\b" + ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor + "\\b";
                                                ICaseStringProfileCollection.Add(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat]);
                                            }
                                            else
                                            {
                                                // Decryption follows the same rule as the other
                                                // types: on failure the stored text is kept.
                                                if (ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchType == "Default")
                                                {
                                                    try
                                                    {
                                                        Cipher = Convert.FromBase64String(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor);
                                                        ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = objCommonTask.DecryptStringFromBytes_Aes(Cipher, Key, Vector);
                                                    }
                                                    catch
                                                    {
                                                        // do nothing...
                                                    }
                                                }

                                                // Same word-boundary wrapping as the case-sensitive
                                                // branch; only the list it joins, and so the regex
                                                // options used later, differ.
                                                ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor = "\\b" + ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat].SearchFor + "\\b";
                                                // Kept separate from case-sensitive strings only so
                                                // ClassifyinChunks can add IgnoreCase.
                                                IStringProfileCollection.Add(ObjProfile.Templates.TemplateList[temp].Tags.TagList[j].Patterns.PatternList[pat]);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Added after its whole tag tree is walked, so the entry holds every
                        // pattern name of the template.
                        mappedList.Add(tempVsPattern);
                    }
                }


                #endregion

            }
            catch (Exception Ex)
            {
                // Patterns processed before the exception stay in their lists; the rest are
                // missing for the life of this instance.
                ErrorInDataDis = Ex.Message;
                WriteErrorLog(Ex.Message);
            }
        }

        #endregion Initializing


        #region Public Methods

        //Used to temove temp tags start
        private string removeTempTag(string xmlString)
        {
            // Deletes every "<t>…</t>" element with its content, which drops the per-pattern
            // template lists from the returned scan string while DBTag keeps them.
            try
            {
                string tagstarts = "<t>";
                string tagEnds = "</t>";

                // IndexOf returns -1 when "<t>" is absent, giving a start of 2; the loop is driven
                // only by the position of "</t>".
                int iTagsStart = xmlString.IndexOf(tagstarts) + tagstarts.Length;
                int iTagsEnd = xmlString.IndexOf(tagEnds);  // iTagsLen found by string length.

                // A "</t>" at index 0 also ends the loop, as the test is greater than zero.
                while (iTagsEnd > 0) //Removing temp tags from root tag only
                {
                    // Example: "<p><n>A</n><t>T1,T2</t></p>" yields temp "T1,T2".
                    string temp = xmlString.Substring(iTagsStart, iTagsEnd - iTagsStart);

                    // Replace removes every identical occurrence at once, so patterns that share
                    // the same template list are cleaned in one pass.
                    xmlString = xmlString.Replace(tagstarts + temp + tagEnds, "");

                    // Get next tag.
                    iTagsStart = xmlString.IndexOf(tagstarts) + tagstarts.Length;
                    iTagsEnd = xmlString.IndexOf(tagEnds);
                }
            }
            catch (Exception ex)
            {
            }
            // Any exception ends the loop early and the string is returned as processed up to that
            // point.
            return xmlString;
        }
        //Used to temove temp tags end

        /// <summary>
        /// Called to get scan string for an content
        /// </summary> 
        /// <param name="Content"></param>
        /// <param name="ObjErrorDetail"></param>
        /// <returns></returns>
        public string GetSensitiveInfo(string Content, ref ErrorDetail ObjErrorDetail, ref string tempTag, ref string DBTag)
        {
            // Stays empty when no pattern matched, when the profile is null or when an exception
            // occurs.
            string strScanString = "";
            // Reset per call so the templates named in the summary reflect only this content;
            // patterntempList is never reset and keeps every template list seen by this instance.
            tempList = new List<string>();

            try
            {
                // Scanning works on the pattern lists built in Initialization; m_Profile is still
                // needed for its Templates below.
                if (m_Profile != null)
                {
                    //Array to store match value
                    int[] iMatchCount = new int[IRegexProfileCollection.Count() + IStringProfileCollection.Count() + ICaseStringProfileCollection.Count()];

                    //Check if contains Sensitive info or not and if return value from chunk is false then break for file
                    ClassifyinChunks(Content, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetail);

                    //Prepare scan string(XML formatted) and defined temlpates related to those patterns
                    strScanString = PrepareTaggingString(m_Profile.Templates, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, iMatchCount, ref tempList, ref tempTag, ref patterntempList);

                    // DBTag keeps the per-pattern template lists that the returned string loses in
                    // removeTempTag.
                    DBTag = strScanString;

                    // ReplaceTag strips all spaces, so "T1, T2" arrives as "T1,T2"; replacing
                    // ">T1,T2<" with ">T1, T2<" puts the spaces back in DBTag only.
                    for(int p = 0; p < patterntempList.Count(); p++)
                    {
                        // Only whole element text bounded by ">" and "<" is replaced, so a
                        // template list that appears inside other text is left alone.
                        string beforePattern = patterntempList[p].Replace(" ", "");

                        string afterPattern = patterntempList[p];

                        DBTag = DBTag.Replace(">" + beforePattern + "<", ">" + afterPattern + "<");
                    }

                    // Must run after DBTag is copied, because it removes the template elements
                    // that DBTag is meant to keep.
                    strScanString = removeTempTag(strScanString);
                }
                else
                {
                    // No tags are produced and tempTag and DBTag keep the values the caller passed
                    // in.
                    WriteErrorLog("Profile is null ");
                }
            }
            catch (Exception Ex)
            {
                // The content itself is not written; WriteErrorLog records only its length.
                WriteErrorLog(Ex.Message, Content);
            }
            return strScanString;
        }
        #endregion Public Methods


        #region Utility Methods

        /// <summary>
        /// Fills iMatchCount with one count per pattern in list order, either raw or filtered by
        /// supporting evidence and checksums; if anything throws, iMatchCount keeps its incoming
        /// zeros and ObjErrorDetail reports the failure.
        /// </summary>
        private bool ClassifyinChunks(String Content, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetail)
        {
            bool bContainsSensInfo = false;

            try
            {
                // Filtering mode: a pattern's count may drop to zero or one depending on nearby
                // keywords and checksum results.
                if (!bIsGetAllCount)
                {
                    List<int> iList = new List<int>();
                    int[] iMatchRegexCount = new int[IRegexProfileCollection.Count()];
                    int[] iMatchStringCount = new int[IStringProfileCollection.Count()];
                    int[] iMatchCaseStringCount = new int[ICaseStringProfileCollection.Count()];
                    Algorithm objAlgo = new Algorithm();
                    FalsePositive objFalsePositive = new FalsePositive();

                    // One MatchCollection per pattern, aligned by index with its list; regex and
                    // case-sensitive patterns use default options, string patterns IgnoreCase.
                    var RegexMatches = IRegexProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor)).ToArray();
                    var StringMatches = IStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor, RegexOptions.IgnoreCase)).ToArray();
                    var CaseStringMatch = ICaseStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor)).ToArray();
                    bool bIsDomainFound = false, bIsStringProfileDomainFound = false, bIsCaseStringProfileDomainFound = false;

                    // Per regex pattern: iMatchCounter is the raw match count, iTempMatchCounter
                    // counts matches passing evidence and checksum checks separately, and
                    // iFalseCounter counts matches passing both.
                    for (int i = 0; i < RegexMatches.Count(); i++)
                    {
                        int iMatchCounter = RegexMatches[i].Count;
                        int iTempMatchCounter = 0;
                        int iFalseCounter = 0;
                        // Reset per pattern, so the early exit below affects only the current
                        // pattern.
                        bIsDomainFound = false;
                        for (int j = 0; j < RegexMatches[i].Count; j++)
                        {
                            bool bIsValidate = false;
                            bool bIsValidateChecksum = false;

                            // Set once a match passes both evidence and checksum, so at most one
                            // such match is counted per regex pattern.
                            if (bIsDomainFound)
                            {
                                break;
                            }

                            // Confidence persists on the shared Pattern object between scans; it
                            // is set to "Low" only when null, so a value set by an earlier scan
                            // carries over.
                            if (IRegexProfileCollection[i].Confidence == null)
                            {
                                IRegexProfileCollection[i].Confidence = "Low";
                            }

                            // Evidence is checked only when supportEvidence exists and its Enabled
                            // value is 0; otherwise only the checksum test can affect the count.
                            if (RegexMatches[i][j].Success && IRegexProfileCollection[i].supportEvidence != null && IRegexProfileCollection[i].supportEvidence.Enabled == 0)
                            {
                                bool bKeywordMinus = objFalsePositive.ReadProximityData(Content, IRegexProfileCollection[i].supportEvidence.KeywordsMinusList.Keyword, IRegexProfileCollection[i].supportEvidence.Proximity, RegexMatches[i][j].Index, RegexMatches[i][j].Length);

                                // One minus keyword near any match zeroes every counter and stops
                                // checking this pattern, so the final count is 0 even if earlier
                                // matches were validated.
                                if (bKeywordMinus)//SupportivePatternFoundInProximity = true
                                {
                                    iMatchRegexCount[i] = 0;
                                    iMatchCounter = 0;
                                    iTempMatchCounter = 0;
                                    iFalseCounter = 0;

                                    break;
                                }

                                // With both plus lists empty, every match not vetoed by a minus
                                // keyword counts as validated.
                                if (IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                {
                                    iTempMatchCounter++;
                                    bIsValidate = true;
                                }
                                else
                                {
                                    // Keywords are tried first and the supporting regexes only
                                    // when no keyword is found within Proximity of the match.
                                    bool bKeywordPlus = objFalsePositive.ReadProximityData(Content, IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword, IRegexProfileCollection[i].supportEvidence.Proximity, RegexMatches[i][j].Index, RegexMatches[i][j].Length);

                                    if (bKeywordPlus)
                                    {
                                        iTempMatchCounter++;
                                        bIsValidate = true;
                                    }
                                    else
                                    {
                                        bool bRegexPlus = objFalsePositive.SupportiveRegex(Content, IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Regex, IRegexProfileCollection[i].supportEvidence.Proximity, RegexMatches[i][j].Index, RegexMatches[i][j].Length);

                                        if (bRegexPlus)
                                        {
                                            iTempMatchCounter++;
                                            bIsValidate = true;
                                        }
                                    }
                                }
                            }

                            // Independent of evidence: a pattern with a Checksum but no enabled
                            // evidence is counted only by matches whose value passes
                            // ValidateCheckSum.
                            if (!string.IsNullOrEmpty(IRegexProfileCollection[i].Checksum))
                            {
                                bool bValidationChecksum = objFalsePositive.ValidateCheckSum(IRegexProfileCollection[i], objAlgo, RegexMatches[i][j].Value);

                                if (bValidationChecksum)
                                {
                                    bIsValidateChecksum = true;
                                    iTempMatchCounter++;
                                }
                            }

                            // Only a match passing both checks sets Confidence to "Heigh" and
                            // triggers the early exit for the rest of this pattern.
                            if (bIsValidate == true)
                            {
                                if (bIsValidateChecksum == true)
                                {
                                    IRegexProfileCollection[i].Confidence = "Heigh";
                                    iFalseCounter++;
                                    bIsDomainFound = true;
                                }
                            }
                        }

                        // Default result is the raw count; the chain below overrides it when
                        // evidence or a checksum applies.
                        iMatchRegexCount[i] = iMatchCounter;

                        // Example with 5 matches: evidence and checksum give 1 if any match passes
                        // both, else 0; evidence alone gives the number of evidence-validated
                        // matches; checksum alone gives the number of checksum-valid matches.
                        if (IRegexProfileCollection[i].supportEvidence != null && !string.IsNullOrEmpty(IRegexProfileCollection[i].Checksum) && IRegexProfileCollection[i].supportEvidence.Enabled == 0)
                        {
                            iMatchRegexCount[i] = iFalseCounter;
                        }
                        else if (IRegexProfileCollection[i].supportEvidence != null && IRegexProfileCollection[i].supportEvidence.Enabled == 0)
                        {
                            iMatchRegexCount[i] = iTempMatchCounter;
                        }
                        else if (!string.IsNullOrEmpty(IRegexProfileCollection[i].Checksum))
                        {
                            iMatchRegexCount[i] = iTempMatchCounter;
                        }
                    }

                    // Same evidence logic as the regex loop, applied to case-insensitive string
                    // patterns; no checksum test runs here.
                    for (int j = 0; j < StringMatches.Count(); j++)
                    {
                        // Raw count, kept as the result unless evidence or a Checksum applies.
                        int iStringMatchCounter = StringMatches[j].Count;
                        int iStringTempMatchCounter = 0;
                        int iStringFalseCounter = 0;

                        for (int i = 0; i < StringMatches[j].Count; i++)
                        {
                            bool bIsValidate = false;
                            bool bIsValidateChecksum = false;

                            // This flag is declared outside the pattern loop and is not reset per
                            // pattern, unlike bIsDomainFound in the regex loop.
                            if (bIsStringProfileDomainFound)
                            {
                                break;
                            }

                            if (IStringProfileCollection[j].Confidence == null)
                            {
                                IStringProfileCollection[j].Confidence = "Low";
                            }

                            // Each evidence-checked match resets Confidence to "Low", so a string
                            // pattern's confidence does not carry over from a previous scan once
                            // evidence runs.
                            if (StringMatches[j][i].Success && IStringProfileCollection[j].supportEvidence != null && IStringProfileCollection[j].supportEvidence.Enabled == 0)
                            {
                                IStringProfileCollection[j].Confidence = "Low";
                                // This value is overwritten after the match loop and does not
                                // reach the result.
                                iMatchStringCount[j] = 1;
                                bool bKeywordMinus = objFalsePositive.ReadProximityData(Content, IStringProfileCollection[j].supportEvidence.KeywordsMinusList.Keyword, IStringProfileCollection[j].supportEvidence.Proximity, StringMatches[j][i].Index, StringMatches[j][i].Length);

                                if (bKeywordMinus)//SupportivePatternFoundInProximity = true
                                {
                                    iMatchStringCount[j] = 0;
                                    iStringMatchCounter = 0;
                                    iStringTempMatchCounter = 0;
                                    iStringFalseCounter = 0;

                                    break;
                                }

                                if (IStringProfileCollection[j].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IStringProfileCollection[j].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                {
                                    iStringTempMatchCounter++;
                                    bIsValidate = true;
                                }
                                else
                                {
                                    bool bKeywordPlus = objFalsePositive.ReadProximityData(Content, IStringProfileCollection[j].supportEvidence.KeywordsPlusList.Keyword, IStringProfileCollection[j].supportEvidence.Proximity, StringMatches[j][i].Index, StringMatches[j][i].Length);

                                    if (bKeywordPlus)
                                    {
                                        iStringTempMatchCounter++;
                                        bIsValidate = true;
                                    }
                                    else
                                    {
                                        bool bRegexPlus = objFalsePositive.SupportiveRegex(Content, IStringProfileCollection[j].supportEvidence.KeywordsPlusList.Regex, IStringProfileCollection[j].supportEvidence.Proximity, StringMatches[j][i].Index, StringMatches[j][i].Length);

                                        if (bRegexPlus)
                                        {
                                            iStringTempMatchCounter++;
                                            bIsValidate = true;
                                        }
                                    }
                                }
                            }

                            if (bIsValidate == true)
                            {
                                if (bIsValidateChecksum == true)
                                {
                                    IStringProfileCollection[j].Confidence = "Heigh";
                                    iStringFalseCounter++;
                                    bIsStringProfileDomainFound = true;
                                }
                            }
                        }
                        // Raw count first; the separate ifs below can replace it.
                        iMatchStringCount[j] = iStringMatchCounter;

                        // These are separate ifs, not an else-if chain, so the last one that
                        // applies wins: with evidence enabled or a Checksum set, the count becomes
                        // the number of evidence-validated matches.
                        if (IStringProfileCollection[j].supportEvidence != null && !string.IsNullOrEmpty(IStringProfileCollection[j].Checksum) && IStringProfileCollection[j].supportEvidence.Enabled == 0)
                        {
                            iMatchStringCount[j] = iStringFalseCounter;
                        }
                        if (IStringProfileCollection[j].supportEvidence != null && IStringProfileCollection[j].supportEvidence.Enabled == 0)
                        {
                            iMatchStringCount[j] = iStringTempMatchCounter;
                        }
                        if (!string.IsNullOrEmpty(IStringProfileCollection[j].Checksum))
                        {
                            iMatchStringCount[j] = iStringTempMatchCounter;
                        }
                    }

                    // Same logic as the string loop, applied to case-sensitive patterns matched
                    // without IgnoreCase.
                    for (int j = 0; j < CaseStringMatch.Count(); j++)
                    {
                        int iStringMatchCounter = CaseStringMatch[j].Count;
                        int iStringTempMatchCounter = 0;
                        int iStringFalseCounter = 0;

                        for (int i = 0; i < CaseStringMatch[j].Count; i++)
                        {
                            bool bIsValidate = false;
                            bool bIsValidateChecksum = false;

                            if (bIsCaseStringProfileDomainFound)
                            {
                                break;
                            }

                            if (ICaseStringProfileCollection[j].Confidence == null)
                            {
                                ICaseStringProfileCollection[j].Confidence = "Low";
                            }

                            // Confidence is reset to "Low" on each evidence-checked match, as in
                            // the string loop.
                            if (CaseStringMatch[j][i].Success && ICaseStringProfileCollection[j].supportEvidence != null && ICaseStringProfileCollection[j].supportEvidence.Enabled == 0)
                            {
                                ICaseStringProfileCollection[j].Confidence = "Low";
                                iMatchCaseStringCount[j] = 1;
                                bool bKeywordMinus = objFalsePositive.ReadProximityData(Content, ICaseStringProfileCollection[j].supportEvidence.KeywordsMinusList.Keyword, ICaseStringProfileCollection[j].supportEvidence.Proximity, CaseStringMatch[j][i].Index, CaseStringMatch[j][i].Length);

                                if (bKeywordMinus)//SupportivePatternFoundInProximity = true
                                {
                                    iMatchCaseStringCount[j] = 0;
                                    iStringMatchCounter = 0;
                                    iStringTempMatchCounter = 0;
                                    iStringFalseCounter = 0;

                                    break;
                                }

                                if (ICaseStringProfileCollection[j].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && ICaseStringProfileCollection[j].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                {
                                    iStringTempMatchCounter++;
                                    bIsValidate = true;
                                }
                                else
                                {
                                    bool bKeywordPlus = objFalsePositive.ReadProximityData(Content, ICaseStringProfileCollection[j].supportEvidence.KeywordsPlusList.Keyword, ICaseStringProfileCollection[j].supportEvidence.Proximity, CaseStringMatch[j][i].Index, CaseStringMatch[j][i].Length);

                                    if (bKeywordPlus)
                                    {
                                        iStringTempMatchCounter++;
                                        bIsValidate = true;
                                    }
                                    else
                                    {
                                        bool bRegexPlus = objFalsePositive.SupportiveRegex(Content, ICaseStringProfileCollection[j].supportEvidence.KeywordsPlusList.Regex, ICaseStringProfileCollection[j].supportEvidence.Proximity, CaseStringMatch[j][i].Index, CaseStringMatch[j][i].Length);

                                        if (bRegexPlus)
                                        {
                                            iStringTempMatchCounter++;
                                            bIsValidate = true;
                                        }
                                    }
                                }
                            }

                            if (bIsValidate == true)
                            {
                                if (bIsValidateChecksum == true)
                                {
                                    ICaseStringProfileCollection[j].Confidence = "Heigh";
                                    iStringFalseCounter++;
                                    bIsCaseStringProfileDomainFound = true;
                                }
                            }
                        }
                        // Raw count first, replaced by whichever of the separate ifs below applies
                        // last.
                        iMatchCaseStringCount[j] = iStringMatchCounter;

                        if (ICaseStringProfileCollection[j].supportEvidence != null && !string.IsNullOrEmpty(ICaseStringProfileCollection[j].Checksum) && ICaseStringProfileCollection[j].supportEvidence.Enabled == 0)
                        {
                            iMatchCaseStringCount[j] = iStringFalseCounter;
                        }
                        if (ICaseStringProfileCollection[j].supportEvidence != null && ICaseStringProfileCollection[j].supportEvidence.Enabled == 0)
                        {
                            iMatchCaseStringCount[j] = iStringTempMatchCounter;
                        }
                        if (!string.IsNullOrEmpty(ICaseStringProfileCollection[j].Checksum))
                        {
                            iMatchCaseStringCount[j] = iStringTempMatchCounter;
                        }
                    }

                    // Appended in regex, string, case-sensitive order to match the layout
                    // GetSensitiveInfo sized and PrepareTaggingString reads.
                    iList.AddRange(iMatchRegexCount);
                    iList.AddRange(iMatchStringCount);
                    iList.AddRange(iMatchCaseStringCount);

                    // iMatchCount arrives as zeros, so the element-wise sum copies the counts; Zip
                    // stops at the shorter array, and both have the same length here.
                    iMatchCount = iMatchCount.Zip(iList.ToArray(), (x, y) => x + y).ToArray();
                }
                else
                {
                    // Raw mode: counts every match of every pattern with the same options as
                    // filtering mode, with no evidence, checksum or confidence changes.
                    iMatchCount = IRegexProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor).Count)
                        .Concat(IStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor, RegexOptions.IgnoreCase).Count))
                        .Concat(ICaseStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor).Count)).ToArray();
                }
            }
            catch (Exception Ex)
            {
                // iMatchCount is assigned only at the end of each branch, so after an exception
                // every count stays zero and no tags are produced.
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = Ex.Message;
                WriteErrorLog(Ex.Message, Content);
            }
            return bContainsSensInfo;
        }

        /// <summary>
        /// Called to get scan string for matched pattern
        /// </summary>
        /// <param name="ObjTemplates"></param>
        /// <param name="IRegexProfileCollection"></param>
        /// <param name="iMatchCount"></param>
        /// <returns></returns>
        private string PrepareTaggingString(Templates ObjTemplates, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, int[] iMatchCount, ref List<string> tempList, ref string combinedtemp, ref List<string> patterntempList)
        {
            // Returns the serialized, shortened pattern XML, or an empty string when no pattern
            // has a positive count or an exception occurs.
            string taggedString = "";
            try
            {
                List<string> TagsNameList = new List<string>();
                List<Pattern> CombineProfileCollection = new List<Pattern>();
                List<Pattern> SensitiveProfileCollection = new List<Pattern>();

                // Same order as in ClassifyinChunks, so index k of the combined list pairs with
                // iMatchCount[k]; a shorter array throws and yields an empty result.
                CombineProfileCollection.AddRange(IRegexProfileCollection);
                CombineProfileCollection.AddRange(IStringProfileCollection);
                CombineProfileCollection.AddRange(ICaseStringProfileCollection);

                // Writes MatchCount onto the shared Pattern objects themselves, so the profile's
                // patterns hold the counts of the latest scan.
                CombineProfileCollection = CombineProfileCollection.Select((item, index) => { item.MatchCount = iMatchCount[index]; return item; }).ToList();

                // Copies only the reporting fields into new Pattern objects, so SearchFor,
                // Checksum and evidence settings never reach the serialized output.
                SensitiveProfileCollection = CombineProfileCollection.Select(o => new Pattern
                {
                    MatchCount = o.MatchCount,
                    Name = o.Name,
                    MonetaryValue = o.MonetaryValue,
                    RiskLevel = o.RiskLevel,
                    Confidence = o.Confidence
                }).ToList();

                // Patterns whose count is zero, including those vetoed by minus keywords, are
                // dropped from both outputs.
                var FilteredList = SensitiveProfileCollection.Where(Patt => Patt.MatchCount > 0);

                SensitiveProfileCollection = FilteredList.ToList();

                // With no matches the summary parameter is left untouched and the caller keeps
                // whatever value it passed.
                if (SensitiveProfileCollection.Count > 0)
                {

                    // Starts the summary XML that reaches the caller as tempTag; template elements
                    // are appended inside cps.
                    combinedtemp = string.Empty;
                    combinedtemp = "<crm><cps>";


                    Int64 iRiskLevel = 0;
                    Int64 iMonetoryValue = 0;
                    Int32 iTotalMatchCount = 0;
                    // Substitute monetary value for patterns whose value converts to 0; a null
                    // MonetaryValue also converts to 0, while a non-numeric one throws and aborts
                    // the whole result.
                    Int32 iMonetoryValueFlag = 1;

                    Patterns allPatterns = new Patterns();
                    allPatterns.PatternList = SensitiveProfileCollection;

                    // Example: pattern A with RiskLevel 3, MonetaryValue null and 2 matches, and
                    // pattern B with RiskLevel 5, MonetaryValue 10 and 1 match, give rlt 11, mvt
                    // 12 and count 3.
                    for (int i = 0; i < SensitiveProfileCollection.Count(); i++)
                    {
                        string tempList1 = string.Empty;

                        // A pattern belonging to several templates collects all their names; one
                        // belonging to none gets an empty list.
                        foreach (TempVsPattern mapped in mappedList)
                        {
                            if (mapped.Pattern.Contains(SensitiveProfileCollection[i].Name))
                            {
                                // Builds "T1, T2, ", which the trims below turn into "T1, T2".
                                tempList1 = tempList1 + mapped.Temp + ", ";

                                // tempList is fresh for each scan, so each template appears once
                                // in this scan's summary no matter how many of its patterns
                                // matched.
                                if (!tempList.Contains(mapped.Temp))
                                {
                                    tempList.Add(mapped.Temp);
                                    combinedtemp = combinedtemp + "<t>" + mapped.Temp + "</t>";
                                }
                            }
                        }

                        // Trimming the space before the comma leaves no separator at the end.
                        tempList1 = tempList1.TrimEnd(' ');
                        tempList1 = tempList1.TrimEnd(',');

                        // Recorded so GetSensitiveInfo can restore the spaces that ReplaceTag
                        // removes from these lists in DBTag.
                        if (!patterntempList.Contains(tempList1))
                        {
                            patterntempList.Add(tempList1);
                        }

                        // Serialized with the pattern and later renamed to a t element by
                        // ReplaceTag, which removeTempTag strips from the returned string.
                        SensitiveProfileCollection[i].Templates = tempList1;

                        // Substitutes 1 so that every matched pattern adds at least its match
                        // count to the monetary total.
                        if (Convert.ToInt32(SensitiveProfileCollection[i].MonetaryValue) == 0)
                        {
                            SensitiveProfileCollection[i].MonetaryValue = iMonetoryValueFlag.ToString();
                        }

                        // Both products use Int64; RiskLevel must convert to a number or the whole
                        // result becomes empty.
                        Int64 iRiskMultoMatch = Convert.ToInt64(SensitiveProfileCollection[i].RiskLevel) * SensitiveProfileCollection[i].MatchCount;
                        Int64 iMonetoryMultoMatch = Convert.ToInt64(SensitiveProfileCollection[i].MonetaryValue) * SensitiveProfileCollection[i].MatchCount;

                        iMonetoryValue = iMonetoryValue + iMonetoryMultoMatch;
                        iRiskLevel = iRiskLevel + iRiskMultoMatch;
                        iTotalMatchCount = iTotalMatchCount + SensitiveProfileCollection[i].MatchCount;
                        TagsNameList.Add(SensitiveProfileCollection[i].Name);
                    }

                    // Closes the summary with the risk, monetary and total-count figures summed
                    // over all matched patterns.
                    combinedtemp = combinedtemp + "</cps><rlt>" + iRiskLevel.ToString() + "</rlt><mvt>" + iMonetoryValue.ToString() + "</mvt><count>" + iTotalMatchCount.ToString() + "</count></crm>";

                    //Serialize all class and store match patterns value in xml string
                    taggedString = ReplaceTag(XMLGenerator.CreateXMLString(allPatterns, typeof(Patterns)), TagsNameList);
                }
            }
            catch (Exception Ex)
            {
                WriteErrorLog(Ex.Message);
            }

            return taggedString;
        }
 

        /// <summary>
        /// Called to RemovePattern string and Replace other string
        /// </summary>
        /// <returns></returns>
        private string ReplaceTag(String TaggedString, List<string> TagsName)
        {
            // Renames serialized elements to short forms, strips wrappers, namespaces and
            // whitespace, then puts back spaces only in the given pattern names.
            string strTaggedString = "";
            try
            {
                // Order matters: "<patterns value=\"0\">" and "</patterns>" are removed first, all
                // spaces are stripped afterwards, and only then is any remaining "<patterns>"
                // opening tag turned into "<ps>".
                strTaggedString = TaggedString.Replace("<name>", "<n>").Trim()
                    .Replace("</name>", "</n>").Trim()
                    .Replace("<pattern>", "<p>").Trim()
                    .Replace("</pattern>", "</p>").Trim()
                    .Replace("<tag>", "<tg>").Trim()
                    .Replace("</tag>", "</tg>").Trim()
                    .Replace("<risklevel>", "<rl>").Trim()
                    .Replace("</risklevel>", "</rl>").Trim()
                    .Replace("<matchcount>", "<c>").Trim()
                    .Replace("</matchcount>", "</c>").Trim()
                    .Replace("<ps value=\"0\">", "").Trim()
                    .Replace("<tgs value=\"0\">", "").Trim()
                    .Replace("</ps>", "").Trim()
                    .Replace("</tgs>", "").Trim()
                    .Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "").Trim()
                    .Replace("templates xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" value=\"0\"", "tps")
                    .Replace("<template>", "<tp>")
                    .Replace("</template>", "</tp>")
                    .Replace("<patterns value=\"0\">", "")
                    .Replace("</patterns>", "")
                    .Replace(" xmlns:xsi=", "")
                    .Replace("\"http://www.w3.org/2001/XMLSchema-instance\"", "")
                    .Replace(" xmlns:xsd=", "")
                    .Replace("\"http://www.w3.org/2001/XMLSchema\"", "")
                    .Replace("value=\"0\"", "")
                    .Replace("<Confidence>", "<cn>")
                    .Replace("</Confidence>", "</cn>")
                    .Replace("<monetaryvalue>", "<mv>")
                    .Replace("</monetaryvalue>", "</mv>")
                    .Replace("<templates>", "<t>")
                    .Replace("</templates>", "</t>")
                    .Replace("<Templates>", "<t>")
                    .Replace("</Templates>", "</t>")
                    .Replace(" association=\"OR\" value=\"0\"", "")
                    .Replace(Environment.NewLine, "")
                    .Trim()
                    .Replace(" ", "")
                    .Replace("<patterns>", "<ps>");

                // Stripping spaces turns "Credit Card" into "CreditCard"; replacing ">CreditCard<"
                // with ">Credit Card<" restores the name where it is the whole text of an element.
                for (int i = 0; i < TagsName.Count(); i++)
                {
                    // Only names are restored here; spaces in other values such as template lists
                    // stay removed until GetSensitiveInfo fixes DBTag.
                    string beforePattern = TagsName[i].Replace(" ", "");
                    string afterPattern = TagsName[i];

                    strTaggedString = strTaggedString.Replace(">" + beforePattern + "<", ">" + afterPattern + "<");
                }

                // The checksum flag is dropped from the output whatever its value.
                strTaggedString = strTaggedString.Replace("<HasCheckSum>false</HasCheckSum>", "");
                strTaggedString = strTaggedString.Replace("<HasCheckSum>true</HasCheckSum>", "");
                // "</patterns>" was removed above, so this appended tag is the only closer for the
                // "<ps>" produced from "<patterns>".
                strTaggedString += "</ps>";
            }
            catch (Exception Ex)
            {
                WriteErrorLog(Ex.Message);
            }

            // On an exception this is an empty string, and both outputs of GetSensitiveInfo become
            // empty.
            return strTaggedString;
        }

        /// <summary>
        /// Called to log error message
        /// </summary>
        /// <param name="Error"></param>
        private void WriteErrorLog(string Error, string Content = "")
        {
            try
            {
                // Recreates the folder if it was deleted after construction; with an empty folder
                // path this throws and the message is lost.
                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                // The content itself is never written, only its length between start and end
                // marker lines.
                if (!string.IsNullOrEmpty(Content))
                {
                    File.AppendAllText(m_LogFolderpath + "\\DDEngine_" + m_ProfileName + ".txt", DateTime.Now.ToString() + " ***************************************** Start Content ************************************************     " + Error + Environment.NewLine);
                    File.AppendAllText(m_LogFolderpath + "\\DDEngine_" + m_ProfileName + ".txt", DateTime.Now.ToString() + "      Content length: " + Content.Length + Environment.NewLine);
                    File.AppendAllText(m_LogFolderpath + "\\DDEngine_" + m_ProfileName + ".txt", DateTime.Now.ToString() + " ***************************************** End Content ************************************************     " + Error + Environment.NewLine);

                }
                // One log file per profile name in the log folder.
                File.AppendAllText(m_LogFolderpath + "\\DDEngine_" + m_ProfileName + ".txt", DateTime.Now.ToString() + "      " + Error + Environment.NewLine);

                // Runs after every write: any .txt file in the log folder over 1 MB is deleted,
                // including the one just appended to, so logging restarts from empty.
                var deleteFiles = Directory.EnumerateFiles(m_LogFolderpath, "*.txt");
                foreach (var file in deleteFiles)
                {
                    if (File.Exists(file))
                    {
                        // A size lookup that fails reports 0, so that file is kept.
                        if (GetFileSizeInMB(file) > 1)//size if greater than 1 mb then delete that file
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns file size in MB
        /// </summary>
        /// <param name="str_FilePath"></param>
        /// <returns></returns>
        private double GetFileSizeInMB(string str_FilePath)
        {
            // Returned unchanged when the file cannot be read.
            double valSizeInMB = 0;
            try
            {
                //// creates file info object 
                FileInfo FilePath = new FileInfo(str_FilePath);
                //// returns file size in bytes
                long fileSize = FilePath.Length;

                //// convert 
                valSizeInMB = fileSize / 1024f / 1024f;

            }
            catch (Exception Ex)
            {

            }

            // Example: 1,572,864 bytes gives 1.5, which exceeds the 1 MB limit used by
            // WriteErrorLog.
            return valSizeInMB;
        }

        #endregion Utility Methods


        #region Dispose
        /// <summary>
        /// Releases the resources used by DataDiscovery class 
        /// </summary>
        public void Dispose()
        {
            // Exceptions from disposal or the forced collection are swallowed.
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                // Forces a full collection and waits for finalizers, so each Dispose call blocks
                // until that finishes.
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Safe to call repeatedly: the disposed flag makes everything after the first call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Managed resources are released only when called from Dispose(), not when disposing
            // is false.
            if (!disposed)
            {
                if (disposing)
                {
                    // The Component field is the only resource this method releases.
                    component.Dispose();
                }

                // Set even when disposing is false, so a later Dispose() call will not dispose the
                // Component.
                disposed = true;
            }
        }



        #endregion Dispose
    }

}
