/*
 * Starts the real web host on a free local port, with a temporary data folder and the console
 * captured. It then tests the host's start and stop output, its UI request endpoint and the
 * sampling telemetry processor. StartedServer serves as a per-test helper and, through
 * IClassFixture, as one host shared by all UiRequestTests. This assembly is passed to the host so
 * its endpoint can route to the request records and UiTestHandlers defined here.
 */
using System.Net;
using System.Text;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Server.Shell;

namespace Server.Tests;

/// <summary>
/// The program's start over a temporary data folder, listening on a free 127.0.0.1 port, with this
/// assembly's UI requests; the console is captured.
/// </summary>
public sealed class StartedServer : IDisposable
{
    /// <summary>
    /// The console writer in place before construction, which Stop puts back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly WebHostController _controller;
    /// <summary>
    /// Stop runs at most once, so an explicit Stop followed by Dispose does not stop the host
    /// twice.
    /// </summary>
    private bool _stopped;

    public StartedServer() : this([])
    {
    }

    internal StartedServer(params (string Key, string Value)[] values)
    {
        CryptoSetup.InitializeKey();
        CryptoSetup.InitializeIv();
        // Port 0 lets the operating system pick a free port, and Initialize returns the URL the
        // tests then use.
        Settings = new GlobalAppSettings(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>(values.Select(v => KeyValuePair.Create<string, string?>(v.Key, v.Value)))
                { ["DataDir"] = DataDir, ["urls"] = "http://127.0.0.1:0" })
            .Build());
        var fileLoggerWriter = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);
        // Console output is redirected into Output before the console writer and host start, so
        // tests can read their lines.
        Console.SetOut(Output);
        ConsoleWriter.Initialize(new JsonSerializedConsoleWriterOutput());
        _controller = new WebHostController(Settings, fileLoggerWriter, () => TimeSpan.Zero);
        Url = _controller.Initialize<Startup>(new ServerStartupArguments([]), [typeof(StartedServer).Assembly], true);
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));

    public GlobalAppSettings Settings { get; }

    public StringWriter Output { get; } = new();

    public string Url { get; }

    public HttpClient Client { get; }

    public Task<HttpResponseMessage> PostUiRequestAsync(string requestName, string json) =>
        Client.PostAsync("ui-api/requests/" + requestName, new StringContent(json, Encoding.UTF8, "application/json"));

    public void Stop()
    {
        if (!_stopped)
        {
            _stopped = true;
            _controller.Stop("test");
            _controller.Shutdown();
            // The console is restored only after the host has shut down, so the stop line still
            // lands in Output.
            Console.SetOut(_console);
        }
    }

    public void Dispose()
    {
        Stop();
        Client.Dispose();
        // Pooled SQLite connections can hold the database files open and make the folder delete
        // fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(DataDir, true);
    }
}

public class WebHostTests
{
    [Fact]
    public async Task StartMakesTheFoldersAndStopWritesItsLineAsJson()
    {
        using var server = new StartedServer();
        Assert.StartsWith("http://127.0.0.1:", server.Url);
        Assert.True(File.Exists(Path.Combine(server.DataDir, "Logs", "Server.log")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.DataDir, "DataProtectionKeys"), "*.xml"));

        server.Stop();

        // The stop message is the last line written, as JSON with Type and Text.
        var stopLine = JObject.Parse(server.Output.ToString().Trim().Split('\n').Last());
        Assert.Equal("Info", (string?)stopLine["Type"]);
        Assert.EndsWith(" stopped.", (string?)stopLine["Text"]);
        // After Stop nothing listens on the URL, so the request fails at the connection.
        await Assert.ThrowsAsync<HttpRequestException>(() => server.PostUiRequestAsync(nameof(EchoRequest), "{}"));
        Assert.Contains("\"Event\":\"ApplicationStop\"", File.ReadAllText(Path.Combine(server.DataDir, "Logs", "Server.log")));
    }
}

public class UiRequestTests(StartedServer server) : IClassFixture<StartedServer>
{
    [Fact]
    public async Task AnonymousRequestRunsAndOtherRequestIsChallengedWithoutCredentials()
    {
        // The lowercase-first name still reaches EchoRequest, which is marked anonymous and
        // answers with the text plus an exclamation mark.
        var echo = await server.PostUiRequestAsync("echoRequest", "{\"text\":\"hi\"}");
        Assert.Equal(HttpStatusCode.OK, echo.StatusCode);
        Assert.Equal("\"hi!\"", await echo.Content.ReadAsStringAsync());

        // SecretRequest lacks anonymous access, so without credentials it is rejected with 401
        // before its handler runs, as SecretHandled confirms.
        var secret = await server.PostUiRequestAsync(nameof(SecretRequest), "{}");
        Assert.Equal(HttpStatusCode.Unauthorized, secret.StatusCode);
        Assert.False(UiTestHandlers.SecretHandled);

        Assert.Equal(HttpStatusCode.NotFound, (await server.PostUiRequestAsync("NoSuchRequest", "{}")).StatusCode);
    }

    [Fact]
    public async Task AsyncEnumerableResultIsWrittenAsNdJson()
    {
        var response = await server.PostUiRequestAsync(nameof(CountRequest), "{\"to\":3}");

        // Each item of the async sequence is written as its own JSON line with camel-case names.
        Assert.Equal("application/x-ndjson", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("{\"number\":1}\n{\"number\":2}\n{\"number\":3}\n", await response.Content.ReadAsStringAsync());
    }
}

[UiRequest(Access = UiRequestAccess.Anonymous)]
public record EchoRequest(string Text) : IRequest<string>;

[UiRequest]
public record SecretRequest : IRequest<string>;

[UiRequest(Access = UiRequestAccess.Anonymous)]
public record CountRequest(int To) : IRequest<IAsyncEnumerable<CountItem>>;

public record CountItem(int Number);

public class UiTestHandlers : IRequestHandler<EchoRequest, string>, IRequestHandler<SecretRequest, string>,
    IRequestHandler<CountRequest, IAsyncEnumerable<CountItem>>
{
    /// <summary>
    /// This is static so the test can see, outside the request, whether this handler ran.
    /// </summary>
    public static bool SecretHandled { get; private set; }

    public Task<string> HandleAsync(EchoRequest request, CancellationToken cancellationToken) => Task.FromResult(request.Text + "!");

    public Task<string> HandleAsync(SecretRequest request, CancellationToken cancellationToken)
    {
        SecretHandled = true;
        return Task.FromResult("secret");
    }

    public Task<IAsyncEnumerable<CountItem>> HandleAsync(CountRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(Count(request.To));

    private static async IAsyncEnumerable<CountItem> Count(int to)
    {
        for (var i = 1; i <= to; i++)
        {
            // Yielding makes each item arrive asynchronously instead of the loop completing
            // synchronously.
            await Task.Yield();
            yield return new CountItem(i);
        }
    }
}

public class SamplingTests
{
    [Fact]
    public void ExcludedSeverityAndCategoryPrefixAreKeptAtFullPercentage()
    {
        var next = new RecordingProcessor();
        // The Error item, which ranks above the Warning level passed here, gets SamplingPercentage
        // 100. So does the item whose CategoryName starts with the prefix in a different case. The
        // other two items keep null, and all four reach the next processor.
        var processor = new ExtendedSamplingTelemetryProcessor(next, ["Oblatix.Tests"], SeverityLevel.Warning);
        ITelemetry[] items =
        [
            new TraceTelemetry("error", SeverityLevel.Error),
            new TraceTelemetry("info", SeverityLevel.Information),
            new EventTelemetry("inner category") { Properties = { ["CategoryName"] = "oblatix.tests.Inner" } },
            new EventTelemetry("other category") { Properties = { ["CategoryName"] = "Other" } },
        ];

        foreach (var item in items)
        {
            processor.Process(item);
        }

        Assert.Equal(items, next.Items);
        Assert.Equal([100, null, 100, null], items.Select(i => ((ISupportSampling)i).SamplingPercentage));
    }

    private class RecordingProcessor : ITelemetryProcessor
    {
        /// <summary>
        /// Collects every item passed on, in order, so the test can check that none were dropped.
        /// </summary>
        public List<ITelemetry> Items { get; } = new();

        public void Process(ITelemetry item) => Items.Add(item);
    }
}
