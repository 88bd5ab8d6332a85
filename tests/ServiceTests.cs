using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using Localization;
using Xunit;

public sealed class ServiceFixture : IDisposable
{
    internal readonly string Url;
    /// <summary>
    /// Each fixture gets its own random folder for the licence files.
    /// </summary>
    internal readonly LicenseStore Store = new LicenseStore(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
    private readonly HttpListener listener;

    public ServiceFixture()
    {
        int port = FreePort();
        listener = ServiceStub.Program.Start(port);
        Url = "http://127.0.0.1:" + port + "/";
        // Clients take the service URL from this variable, so it must point at the stub before any
        // request.
        Environment.SetEnvironmentVariable(FenlenixApiClient.ServiceUrlVariable, Url);
    }

    internal static int FreePort()
    {
        // Port 0 lets the system choose a free port; stopping the probe releases it for the stub.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Set back to Ui.NoService so later tests do not reach a stub that is closed.
        Environment.SetEnvironmentVariable(FenlenixApiClient.ServiceUrlVariable, Ui.NoService);
        listener.Close();
    }
}

/// <summary>
/// IClassFixture shares one stub across every test in this class.
/// </summary>
public class ServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture service;
    private readonly FenlenixApiClient client;

    public ServiceTests(ServiceFixture service)
    {
        this.service = service;
        client = new FenlenixApiClient(service.Store);
    }

    [Fact]
    public async Task CodeLookupGivesCurrentAndReplacedRecords()
    {
        // Three codes go in and two entries come out, since the repeated code counts once.
        Dictionary<string, ImportRecord> found = await client.LookupStandardsAsync(new[] { "gb 1000-2020", "GB 1000-2010", "GB 1000-2010" });
        Assert.Equal(2, found.Count);
        // The lookups use a different case from the request, so the keys match without regard to
        // case.
        Assert.True(found["GB 1000-2020"].IsSuccess);
        Assert.Equal(StringDecoder.GetString312(), found["GB 1000-2020"].Status);
        // A replaced code points at the code that replaced it.
        Assert.Equal("GB 1000-2020", found["gb 1000-2010"].LatestCode);
    }

    [Fact]
    public async Task UnknownCodeGivesNotFoundRecord()
    {
        ImportRecord record = (await client.LookupStandardsAsync(new[] { "GB 9999-2000" }))["GB 9999-2000"];
        Assert.False(record.IsValid);
        Assert.Equal("GB 9999-2000", record.RequestedCode);
    }

    [Fact]
    public async Task NameLookupPicksTheCurrentRecordWithAnotherCode()
    {
        List<ImportRecord> found = await client.LookupNamesAsync(new[] { new BookMetadata { Code = "GB/T 2000-2015", Name = "Sample drawing methods" }, new BookMetadata { Code = "X 1" } });
        // The entry with a code but no name yields no record, so only one comes back.
        Assert.Equal("GB/T 2100-2022", found.Single().Code);
    }

    [Fact]
    public async Task RegulationsComeBackAsRowsPerName()
    {
        Dictionary<string, List<string[]>> rows = await client.ParseRegulationsAsync(new List<string> { "Sample Building Law", "Unknown Law" });
        Assert.Equal(new[] { 12, 12 }, rows["Sample Building Law"].Select(row => row.Length));
        // An unknown name is left out of the result rather than mapped to an empty list.
        Assert.False(rows.ContainsKey("Unknown Law"));
    }

    [Fact]
    public async Task UploadedFileComesBackAsRows()
    {
        // Commas and tabs both split cells and the blank line is skipped: two rows, not three.
        Dictionary<string, object> result = await client.UploadFileAsync(Encoding.UTF8.GetBytes("a,b,c\r\n\r\nd\te"), "rows.csv");
        object[] rows = (object[])result[StringDecoder.GetString532()];
        Assert.Equal(new object[] { "a", "b", "c" }, (object[])rows[0]);
        Assert.Equal(new object[] { "d", "e" }, (object[])rows[1]);
    }

    [Fact]
    public async Task RowUploadGivesTheCountTaken()
    {
        Dictionary<string, object> result = await client.UploadRowsAsync(new List<IList<string>> { Enumerable.Repeat("x", 12).ToList(), new List<string> { "short" } });
        // Only the 12-cell row is taken, so the count is 1.
        Assert.Equal(1, result[StringDecoder.GetString1191()]);
    }

    [Fact]
    public async Task SyncAcceptsMissingCollections()
    {
        // Null collections must pass without an exception.
        await client.SyncStandardsAsync(true, StringDecoder.GetString1195(), null, null);
    }

    [Fact]
    public async Task LicenceRegistrationIsRefused()
    {
        await Assert.ThrowsAsync<WebException>(() => client.RegisterLicenseAsync());
    }

    [Fact]
    public async Task VersionCheckGivesVersionAndDownload()
    {
        ClientInfo info = await client.CheckClientVersionAsync();
        Assert.Equal("6.2.0", info.Version);
        Assert.StartsWith(service.Url, info.DownloadUrl);
    }

    [Fact]
    public async Task ClientInfoCarriesTheServerDate()
    {
        // The server date is the UTC+8 date, in yyyy-MM-dd form.
        Assert.Equal(DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd"), (await client.FetchClientInfoAsync()).ServerDate);
    }

    [Fact]
    public async Task CancelAllAbortsPendingRequests()
    {
        // A port that accepts connections but never answers keeps the request pending.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            await AtPort(((IPEndPoint)silent.LocalEndpoint).Port, async () =>
            {
                Task<ClientInfo> pending = client.CheckClientVersionAsync();
                client.CancelAll();
                WebException error = await Assert.ThrowsAsync<WebException>(() => pending);
                // Cancellation surfaces as a WebException with status RequestCanceled, not as a
                // task cancellation.
                Assert.Equal(WebExceptionStatus.RequestCanceled, error.Status);
            });
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task ServiceDownRaisesWebException()
    {
        // Nothing listens on a freshly freed port, so the connection is refused.
        await AtPort(ServiceFixture.FreePort(), () => Assert.ThrowsAsync<WebException>(() => client.FetchClientInfoAsync()));
    }

    private async Task AtPort(int port, Func<Task> test)
    {
        Environment.SetEnvironmentVariable(FenlenixApiClient.ServiceUrlVariable, "http://127.0.0.1:" + port + "/");
        try
        {
            await test();
        }
        finally
        {
            // Restored in finally so the other tests sharing the fixture keep the stub's URL.
            Environment.SetEnvironmentVariable(FenlenixApiClient.ServiceUrlVariable, service.Url);
        }
    }

    [Fact]
    public async Task OversizedReplyIsRefused()
    {
        // 6,000 lines of 1,001 bytes make 6,006,000 bytes; the reply to an upload this size is
        // refused with InvalidDataException.
        byte[] content = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(new string('x', 1000) + "\n", 6000)));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.UploadFileAsync(content, "big.csv"));
    }

    [Fact]
    public async Task SessionRefreshReportsReady()
    {
        Assert.True(await new SessionClient(service.Store, client).RefreshSessionAsync(StringDecoder.LC(), "solvent"));
    }

    [Fact]
    public async Task ResolvedDescriptionRendersAsHtmlAndText()
    {
        Dictionary<string, object> resolved = await new ApiClient(new SessionClient(service.Store, client)).FetchAsync("entries/1");
        Assert.Equal("entries/1", resolved[StringDecoder.LE()]);
        Assert.Contains("Method 2: Infrared", ConfigBuilder.RenderText(resolved));
        Assert.Contains("<td>Infrared</td>", ConfigBuilder.RenderHtml(resolved));
    }

    [Fact]
    public void ClipboardHeaderOffsetsCountUtf8Bytes()
    {
        // 标准 is 2 characters but 6 UTF-8 bytes, so offsets counted in characters would be 4 short
        // after it.
        string payload = ConfigBuilder.WrapWithLengthHeader("<b>标准</b>");
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        Func<string, int> offset = name => int.Parse(Regex.Match(payload, name + ":(\\d+)").Groups[1].Value);
        Assert.Equal("<b>标准</b>", Encoding.UTF8.GetString(bytes, offset("StartFragment"), offset("EndFragment") - offset("StartFragment")));
        // EndHTML must equal the total byte length of the payload.
        Assert.Equal(bytes.Length, offset("EndHTML"));
        Assert.Equal("<html>", Encoding.UTF8.GetString(bytes, offset("StartHTML"), 6));
    }

    [Fact]
    public void LookupPanelSearchesAndOpensDetail() => Ui.Run(() =>
    {
        SessionClient session = new SessionClient(service.Store, new FenlenixApiClient(service.Store));
        using (LookupPanel panel = new LookupPanel(new ApiClient(session), session))
        {
            Member<TextBox>(panel, "queryTextBox").Text = "sample";
            Pump(Member<Task>(panel, "PerformSearchAsync"));
            ListBox list = Member<ListBox>(panel, "resultList");
            Assert.Equal(new object[] { "Sample solvent", "Sample powder" }, list.Items.Cast<object>());
            Assert.Equal(StringDecoder.me() + "2" + StringDecoder.mF() + "2" + StringDecoder.mf(), Member<Label>(panel, "statusLabel").Text);
            list.SelectedIndex = 0;
            Pump(Member<Task>(panel, "OpenSelectedDetailAsync"));
            Assert.Equal("Solvent A", Member<Label>(panel, "detailTitleLabel").Text);
            Assert.Contains("Boiling point: 56 C", ConfigBuilder.RenderFlat(Member<Dictionary<string, object>>(panel, "currentDetail"), false));

            // A wider page renders the detail again and disposes what it replaces.
            Control shown = Member<Panel>(panel, "detailContent").Controls[0];
            // Widening the panel by 200 renders the detail again.
            panel.Width += 200;
            Assert.True(shown.IsDisposed);
        }
    });

    // The panel's awaits resume on the Windows Forms context, so its messages are pumped here.
    private static void Pump(Task task)
    {
        // Pumps messages until the task ends; GetResult then throws the task's exception itself,
        // not wrapped in AggregateException.
        Ui.Pump(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    // Reads a private field, or calls a private parameterless method.
    private static T Member<T>(object owner, string name)
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
        FieldInfo field = owner.GetType().GetField(name, Flags);
        // Field first, method otherwise; a name that is neither fails with NullReferenceException.
        return (T)(field != null ? field.GetValue(owner) : owner.GetType().GetMethod(name, Flags).Invoke(owner, null));
    }
}
