/*
 * Checks DataDiscovery.GetSensitiveInfo, which scans text against a Profile's patterns and returns
 * an XML summary of hits. It also fills a template summary and a per-pattern report that names
 * each pattern's templates. Profiles come either from XML parsed by XMLParser or from the small
 * builders below, which wrap the patterns in one template T with one tag. Tests cover regex,
 * plain-string and case-sensitive-string patterns, encrypted and anchored expressions,
 * supporting-evidence keywords and regexes with proximity, the Luhn checksum, and an invalid
 * expression.
 */
using System.IO;
using System.Linq;
using DDEngine;
using XMLManager;
using Xunit;

public class DataDiscoveryTests
{
    /// <summary>
    /// Password appears in both templates with identical settings, which is what lets the
    /// per-pattern report list it once with both template names.
    /// </summary>
    const string ProfileXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<profile>
  <name>JobProfile</name>
  <templates>
    <template>
      <name>PCI DSS</name>
      <tags><tag><patterns>
        <pattern><name>Credit Card Number</name><risklevel>5</risklevel><monetaryvalue>10</monetaryvalue><type>Regular Expression</type><searchfor>\d{4}-\d{4}-\d{4}-\d{4}</searchfor></pattern>
        <pattern><name>Password</name><risklevel>3</risklevel><monetaryvalue>0</monetaryvalue><type>String</type><searchfor>password</searchfor></pattern>
      </patterns></tag></tags>
    </template>
    <template>
      <name>Internal Codes</name>
      <tags><tag><patterns>
        <pattern><name>Project Code</name><risklevel>2</risklevel><monetaryvalue>4</monetaryvalue><type>Case Sensitive String</type><searchfor>PRJ-ALPHA</searchfor></pattern>
        <pattern><name>Password</name><risklevel>3</risklevel><monetaryvalue>0</monetaryvalue><type>String</type><searchfor>password</searchfor></pattern>
      </patterns></tag></tags>
    </template>
  </templates>
</profile>";

    /// <summary>
    /// The outputs start empty, and each DataDiscovery is disposed after a single call, so every
    /// scan is independent of the others.
    /// </summary>
    static string Scan(Profile profile, string content, out ErrorDetail error, out string tempTag, out string dbTag)
    {
        error = new ErrorDetail();
        tempTag = "";
        dbTag = "";
        using (DataDiscovery discovery = new DataDiscovery(profile))
        {
            return discovery.GetSensitiveInfo(content, ref error, ref tempTag, ref dbTag);
        }
    }

    /// <summary>
    /// Builds a one-template profile named Rules around the given patterns, discards the error and
    /// tag outputs, and returns only the hit summary.
    /// </summary>
    static string Scan(string content, params Pattern[] patterns)
    {
        Profile profile = new Profile { Name = "Rules", Templates = new Templates() };
        profile.Templates.TemplateList.Add(new Template { Name = "T", Tags = new Tags() });
        profile.Templates.TemplateList[0].Tags.TagList.Add(new Tag { Patterns = new Patterns { PatternList = patterns.ToList() } });
        ErrorDetail error;
        string tempTag, dbTag;
        return Scan(profile, content, out error, out tempTag, out dbTag);
    }

    /// <summary>
    /// The defaults describe a four-group card number with risk 5 and value 10. SearchType Custom
    /// is used for readable expressions, while the encrypted case passes Default together with the
    /// encoded text.
    /// </summary>
    static Pattern Card(string searchFor = @"\d{4}-\d{4}-\d{4}-\d{4}", string searchType = "Custom", SupportEvidence evidence = null)
    {
        return new Pattern { Name = "Card", Type = "Regular Expression", SearchType = searchType, SearchFor = searchFor, RiskLevel = "5", MonetaryValue = "10", supportEvidence = evidence };
    }

    [Fact]
    public void ScanOfAProfileFileCountsPatternsAndTagsTemplates()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, ProfileXml);
        Profile profile = (Profile)XMLParser.ParseXML(path, typeof(Profile));

        const string text = "Cards 4111-1111-1111-1111 and 5500-0000-0000-0004.\nThe Password is PRJ-ALPHA, not prj-alpha.";
        ErrorDetail error;
        string tempTag, dbTag;
        string scan = Scan(profile, text, out error, out tempTag, out dbTag);

        Assert.True(error.bIsSuccess);
        // The two card numbers match twice, the case-insensitive String pattern finds Password
        // once, and PRJ-ALPHA matches only in upper case, so prj-alpha is not counted.
        Assert.Equal("<ps><p><n>Credit Card Number</n><rl>5</rl><c>2</c><cn>Low</cn><mv>10</mv></p><p><n>Password</n><rl>3</rl><c>1</c><cn>Low</cn><mv>1</mv></p><p><n>Project Code</n><rl>2</rl><c>1</c><cn>Low</cn><mv>4</mv></p></ps>", scan);
        // The template totals weight each pattern by its count: rlt 15 = 5×2 + 3×1 + 2×1, mvt 25 =
        // 10×2 + 1×1 + 4×1 using the reported mv values, and count 4 = 2 + 1 + 1.
        Assert.Equal("<crm><cps><t>PCI DSS</t><t>Internal Codes</t></cps><rlt>15</rlt><mvt>25</mvt><count>4</count></crm>", tempTag);
        // The per-pattern report adds a t element; Password, found under both templates, appears
        // once with the template names in profile order, joined by a comma and a space.
        Assert.Equal("<ps><p><n>Credit Card Number</n><rl>5</rl><c>2</c><cn>Low</cn><mv>10</mv><t>PCI DSS</t></p><p><n>Password</n><rl>3</rl><c>1</c><cn>Low</cn><mv>1</mv><t>PCI DSS, Internal Codes</t></p><p><n>Project Code</n><rl>2</rl><c>1</c><cn>Low</cn><mv>4</mv><t>Internal Codes</t></p></ps>", dbTag);

        // ShowRegexCount 1 counts every match of every pattern as well
        Profile all = (Profile)XMLParser.ParseXML(path, typeof(Profile));
        all.ShowRegexCount = 1;
        string allTempTag;
        // Setting ShowRegexCount leaves the card count at 2 and the template summary unchanged for
        // this text.
        Assert.Contains("<n>Credit Card Number</n><rl>5</rl><c>2</c>", Scan(all, text, out error, out allTempTag, out dbTag));
        Assert.Equal(tempTag, allTempTag);
    }

    [Fact]
    public void EncryptedAndAnchoredRegularExpressionsFindTheSameMatchesAsPlain()
    {
        const string text = "Cards 4111-1111-1111-1111 and 5500-0000-0000-0004 in a line.";
        string plain = Scan(text, Card());

        Assert.Contains("<c>2</c>", plain);
        // The anchored scan must equal the plain one, so ^ and $ must not confine the pattern to
        // the whole text, which would give no hit on this line.
        Assert.Equal(plain, Scan(text, Card(@"^\d{4}-\d{4}-\d{4}-\d{4}$")));
        // base64 of the AES bytes of ^\d{4}-\d{4}-\d{4}-\d{4}$ under the all-zero key and vector
        Assert.Equal(plain, Scan(text, Card("nUkvNPx44UetDV90S0KBpoMrJRBJXd4YMmF80uuwbMQ=", "Default")));
    }

    [Fact]
    public void SupportingEvidenceKeywordsAndRegexesDecideTheHits()
    {
        // A minus keyword near a match discards it, and the scan is then an empty string rather
        // than a zero count. Proximity 15 covers the 6 characters between sample and the number,
        // but not the 19 between the number and the trailing sample.
        SupportEvidence minus = new SupportEvidence { Proximity = 15 };
        minus.KeywordsMinusList.Keyword.Add("sample");
        Assert.Equal("", Scan("sample card 4111-1111-1111-1111", Card(evidence: minus)));
        Assert.Contains("<c>1</c>", Scan("card 4111-1111-1111-1111, and far far away sample", Card(evidence: minus)));

        // A plus keyword must be found near a match. VISA matches visa regardless of case and sits
        // 1 character before the first number, but 18 characters separate the first number from
        // the second, so only one is counted, and a lone number gives nothing.
        SupportEvidence plusKeyword = new SupportEvidence { Proximity = 10 };
        plusKeyword.KeywordsPlusList.Keyword.Add("visa");
        Assert.Contains("<c>1</c>", Scan("VISA 4111-1111-1111-1111 and a much later 5500-0000-0000-0004", Card(evidence: plusKeyword)));
        Assert.Equal("", Scan("4111-1111-1111-1111", Card(evidence: plusKeyword)));

        // A plus regex works the same way, here matching the expiry text right after the number.
        SupportEvidence plusRegex = new SupportEvidence { Proximity = 12 };
        plusRegex.KeywordsPlusList.Regex.Add(@"exp \d\d/\d\d");
        Assert.Contains("<c>1</c>", Scan("4111-1111-1111-1111 exp 12/29", Card(evidence: plusRegex)));
        Assert.Equal("", Scan("4111-1111-1111-1111 no expiry", Card(evidence: plusRegex)));
    }

    [Fact]
    public void LuhnChecksumCountsOnlyValidNumbersAndRaisesConfidence()
    {
        // After Luhn doubling, the first number's digits sum to 31 and fail the check, while the
        // second's sum to 30 and pass.
        const string text = "4111-1111-1111-1112 then 4111-1111-1111-1111";
        Pattern checksumOnly = Card();
        checksumOnly.Checksum = "Luhn";
        // With a checksum but no SupportEvidence, only the valid number is counted, and confidence
        // stays Low.
        Assert.Contains("<c>1</c><cn>Low</cn>", Scan(text, checksumOnly));

        // the scan of a pattern stops at its first number that passes both, and the next pattern is scanned in full
        Pattern withEvidence = Card(evidence: new SupportEvidence());
        withEvidence.Checksum = "Luhn";
        Pattern next = Card(evidence: new SupportEvidence());
        next.Name = "Next";
        // Luhn plus an empty SupportEvidence gives Card one hit at confidence Heigh, while Next,
        // with evidence but no checksum, counts both numbers at Low.
        Assert.Equal("<ps><p><n>Card</n><rl>5</rl><c>1</c><cn>Heigh</cn><mv>10</mv></p><p><n>Next</n><rl>5</rl><c>2</c><cn>Low</cn><mv>10</mv></p></ps>", Scan(text, withEvidence, next));
    }

    [Fact]
    public void InvalidRegularExpressionGivesEmptyScanAndError()
    {
        // The profile is built here rather than through the Scan builder so that the error output
        // can be inspected.
        Profile profile = new Profile { Name = "Invalid", Templates = new Templates() };
        profile.Templates.TemplateList.Add(new Template { Name = "T", Tags = new Tags() });
        profile.Templates.TemplateList[0].Tags.TagList.Add(new Tag { Patterns = new Patterns() });
        profile.Templates.TemplateList[0].Tags.TagList[0].Patterns.PatternList.Add(Card("[0-9"));

        ErrorDetail error;
        string tempTag, dbTag;
        // The unterminated character class makes the expression invalid; the scan must return an
        // empty string, and the error message must quote the expression.
        string scan = Scan(profile, "4111-1111-1111-1111", out error, out tempTag, out dbTag);

        Assert.Equal("", scan);
        Assert.False(error.bIsSuccess);
        Assert.Contains("[0-9", error.strErrorMessage);
    }
}
