using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using App;
using Xunit;
using SD = Localization.StringDecoder;

// Rules of the non-UI classes, through their own code. The hidden texts are placeholders that
// return their own names, so the data below uses those names and the asserts compare with them.
public class CoreTests
{
    private static string[] Row(string title, string status, int columns = 12)
    {
        string[] row = Enumerable.Repeat(string.Empty, columns).ToArray();
        row[0] = title;
        if (columns > 9) row[9] = status;
        return row;
    }

    [Fact]
    public void CitationIndexResolvesNameToPreferredRowAndKind()
    {
        string[] older = Row("Alpha", SD.GetString334());
        string[] current = Row("Alpha", SD.GetString312());
        var index = new CitationIndex();
        index.BuildIndex(new[] { older, current, Row("Beta", SD.GetString312(), 11) });

        // Among rows of the same name the one with the current status wins.
        QueryOptions hit = index.Resolve("Alpha", null);
        Assert.Equal(SD.GetString312(), hit.Kind);
        Assert.Same(current, hit.Row);

        // A row shorter than 12 columns is not indexed, so its name is not found.
        QueryOptions miss = index.Resolve("Beta", null);
        Assert.Equal(SD.GetString331(), miss.Kind);
        Assert.Null(miss.Row);
    }

    [Fact]
    public void ResolverReportsOneTermFromCatalogue()
    {
        HazardCatalog catalog = HazardCatalog.FromJson(
            "{\"GetString278\":{\"GetString139\":1,\"GetString140\":2}," +
            "\"GetString279\":{\"GetString139\":{\"GetString280\":\"Cat1\"}}," +
            "\"GetString283\":{\"H1\":[\"Name1\",1]}}");

        // Lines are split on the placeholder pattern GetString77, so one plain line is one term.
        Catalog report = Resolver.BuildReport(catalog, "H1", null);
        PageRecord page = Assert.Single(report.Pages);
        Assert.Equal(SD.GetString25(), page.Source);
        Assert.Equal("Name1", page.Label);
        // Order mask 1 selects the category of rank 1 only.
        ArticleInfo finding = Assert.Single(report.Index[SD.GetString139()]);
        Assert.Equal("H1", finding.Alias);
        Assert.Empty(report.Index[SD.GetString140()]);
        Assert.Contains(Resolver.FormatFinding(finding), report.Path);

        PageRecord unknown = Assert.Single(Resolver.BuildReport(catalog, "Z9", null).Pages);
        Assert.Equal(SD.GetString6(), unknown.Source);
    }

    [Fact]
    public void JsonParserReadsObjectArrayAndNumbers()
    {
        Dictionary<string, object> v = JsonParser.ParseJson("{\"a\":[1,5000000000,2.5,\"x\"],\"o\":{}}");
        object[] a = (object[])v["a"];
        Assert.Equal(1, a[0]);
        Assert.Equal(5000000000L, a[1]);
        Assert.Equal(2.5, a[2]);
        Assert.Equal("x", a[3]);
        Assert.Empty((Dictionary<string, object>)v["o"]);
    }

    [Fact]
    public void JsonParserErrorCarriesOffsetAndTopLevelMustBeObject()
    {
        var error = Assert.Throws<InvalidOperationException>(() => JsonParser.ParseJson("{\"a\":}"));
        Assert.Equal(SD.Lo() + 5 + SD.LP() + SD.Ln(), error.Message);
        error = Assert.Throws<InvalidOperationException>(() => JsonParser.ParseJson("[1]"));
        Assert.Equal(SD.GetString274(), error.Message);
    }

    [Fact]
    public void DateFormattingRefusesWhatThePlaceholderFormatsCannotReach()
    {
        // The formats are the placeholders GetString325/326; as custom formats they need at least
        // 12 characters (e.g. "GeASArinAD325"), but input of 10 or more is cut to 10 first, so no
        // input parses: neither a real date nor one shaped like the placeholder format.
        DateTime date;
        Assert.False(DateFormatting.TryParseDate("2024-05-01", out date));
        Assert.False(DateFormatting.TryParseDate("GeASArinAD325", out date));
        Assert.Equal(default(DateTime), date);
    }

    [Fact]
    public void PendingStandardWithATimeAfterItsDateIsInForceOnThatDay()
    {
        Assert.Equal("current", Fenlenix.OfficeNative.ImplementationStatus.EffectiveStatus("pending", "2024-5-1 10:00", new DateTime(2024, 5, 1)));
    }

    // LicenseStore runs in its own folder; HOME is a temp dir for the run (ProtectedData keys).
    private static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static object Call(string name, params object[] args)
    {
        return typeof(LicenseStore).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    // Writes both trial copies the way WriteTrialState does (same keys, checksum, protection), but
    // with a round-trip start text: its own format is the placeholder GetString63, which keeps no
    // date, so a state it writes can never be read back with a chosen start.
    private static void WriteTrialState(string dir, DateTime start)
    {
        string startText = start.ToString("o");
        long lastSeen = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        var state = new Dictionary<string, object>
        {
            { SD.eQ(), 2 }, { SD.eP(), startText }, { SD.ep(), lastSeen },
            { SD.eq(), Call("ComputeChecksum", 2, startText, lastSeen) }
        };
        string content = (string)Call("Protect", new JavaScriptSerializer().Serialize(state));
        File.WriteAllText(Path.Combine(dir, SD.eF()), content, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(dir, SD.ef()), content, new UTF8Encoding(false));
    }

    [Fact]
    public void TrialFirstRunGrantsTwoDays()
    {
        string dir = NewFolder();
        SyncOptions status = new LicenseStore(dir).CheckTrialStatus();
        Assert.True(status.IsRequired);
        Assert.Equal(2, status.MaxCount);
        Assert.True(File.Exists(Path.Combine(dir, SD.eF())));
    }

    [Fact]
    public void TrialStartedMoreThanTwoDaysAgoIsRefused()
    {
        string dir = NewFolder();
        WriteTrialState(dir, DateTime.UtcNow.AddDays(-3));
        SyncOptions status = new LicenseStore(dir).CheckTrialStatus();
        Assert.False(status.IsRequired);
        Assert.Equal(0, status.MaxCount);
        Assert.False(status.IsPartial);
    }

    [Fact]
    public void TrialUnreadableCopyIsReported()
    {
        string dir = NewFolder();
        WriteTrialState(dir, DateTime.UtcNow.AddDays(-1));
        File.WriteAllText(Path.Combine(dir, SD.ef()), "not protected");
        SyncOptions status = new LicenseStore(dir).CheckTrialStatus();
        // The readable copy still counts: one day left, and the other copy flags tampering.
        Assert.True(status.IsRequired);
        Assert.Equal(1, status.MaxCount);
        Assert.True(status.IsPartial);
    }
}
