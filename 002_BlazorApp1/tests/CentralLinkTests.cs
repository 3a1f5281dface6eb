/*
 * The station's link to its central server: the bridge's poll loop (remote jobs, tare commands,
 * results, batches) and the pool, batch and pause rules of CloudStockService, against a test
 * central server.
 */
using System.Net;
using System.Text.Json;
using BlazorApp1.Services;

namespace BlazorApp1.Tests;

/// <summary>
/// Wires a LabelBridgeService station to a Central through a CloudStockService. Labels are written
/// to a file in a fresh folder, and the weight comes from a test scale.
/// </summary>
public sealed class Bridge : IAsyncDisposable
{
    public Central Central { get; } = new();
    public string Folder { get; } = Station.Folder();
    public string PrinterFile => Path.Combine(Folder, "etiket.prn");
    public CloudStockService Cloud { get; }
    public LabelBridgeService Service { get; }
    public TestScale Scale { get; } = new();

    public Bridge()
    {
        // The connection file is written into the folder before the services are created over that
        // same folder.
        File.WriteAllText(Path.Combine(Folder, "cloud-connection.json"), """{"url":"https://central.test/api","key":"0123456789abcdef0123456789abcdef"}""");
        Cloud = new CloudStockService(Central, Folder);
        Service = new LabelBridgeService(Cloud, new ScaleService(Scale), Station.Terminal(Folder));
        Service.Configure(PrinterFile, "", 0);
    }

    /// <summary>
    /// Wraps the payload as a JSON string inside job, which is the shape a printer-poll reply takes
    /// when it carries a job.
    /// </summary>
    public static object Job(string id, string printedEan = "") => new { job = new { id, payload = JsonSerializer.Serialize(Central.Payload(printedEan)) } };

    /// <summary>
    /// Checks the condition every 20 ms and throws TimeoutException after 10 seconds. The tests
    /// need this because the poll loop runs on its own after StartAsync.
    /// </summary>
    public static void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Thread.Sleep(20); }
    }

    /// <summary>
    /// The service is stopped before it and the cloud link are disposed.
    /// </summary>
    public async ValueTask DisposeAsync() { await Service.StopAsync(CancellationToken.None); Service.Dispose(); Cloud.Dispose(); }
}

public class CentralLinkTests
{
    [Fact]
    public async Task RemoteJobPrintsOnceAndItsResultIsReported()
    {
        await using var bridge = new Bridge();
        var id = Guid.NewGuid().ToString();
        bridge.Central.Polls.Enqueue(Bridge.Job(id));
        await bridge.Service.StartAsync(CancellationToken.None);

        Bridge.Until(() => bridge.Central.Results.Any(r => r.GetProperty("id").GetString() == id));
        var result = bridge.Central.Results.Single(r => r.GetProperty("id").GetString() == id);
        // The number "2900000000001" is the first from Central's pool, because Central's numbering
        // starts at 1.
        Assert.Equal(("sent", "2900000000001"), (result.GetProperty("status").GetString(), result.GetProperty("barcode").GetString()));
        var stream = File.ReadAllText(bridge.PrinterFile, System.Text.Encoding.Latin1);
        // The prefix carries the payload's q 400 and gap 24 and the 13-by-100 bitmap. The suffix
        // draws the reserved number at the payload's barcode position 50,250.
        Assert.StartsWith("N\nZB\nI8,E,001\nQ400,24\nGW0,0,13,100,", stream);
        Assert.EndsWith("\nB50,250,0,1,2,2,70,B,\"2900000000001\"\nP1\n", stream);

        // Later polls neither print it again nor report it again; the package reaches a batch.
        File.Delete(bridge.PrinterFile);
        // After two more polls the deleted file has not come back and only one result exists,
        // which shows the job is neither reprinted nor reported again.
        var polls = bridge.Central.Bodies("printer-poll").Count();
        Bridge.Until(() => bridge.Central.Bodies("printer-poll").Count() > polls + 2);
        Assert.False(File.Exists(bridge.PrinterFile));
        Assert.Single(bridge.Central.Results);
        // After a reconnect is requested, the printed package has to arrive as a single batch row
        // and leave nothing pending.
        bridge.Cloud.RequestReconnect();
        Bridge.Until(() => bridge.Central.Bodies("production-batch").Any(b => b.GetProperty("rows").GetArrayLength() == 1));
        Bridge.Until(() => bridge.Cloud.PendingCount == 0);
    }

    [Fact]
    public async Task TareCommandIsAppliedOnce()
    {
        await using var bridge = new Bridge();
        var command = new { tareCommand = new { id = Guid.NewGuid().ToString(), tare = 500 } };
        bridge.Central.Polls.Enqueue(command);
        await bridge.Service.StartAsync(CancellationToken.None);
        // The command's tare of 500 is applied as 0.5.
        Bridge.Until(() => bridge.Service.CurrentSettings().Tare == 0.5);

        // The local tare is set to 0.1, and then the same command id is sent again. Once the queue
        // is drained and one more poll has run, the tare is still 0.1, so the repeated id was
        // ignored.
        bridge.Service.SetTare(0.1);
        bridge.Central.Polls.Enqueue(command);
        Bridge.Until(() => bridge.Central.Polls.Count == 0);
        var polls = bridge.Central.Bodies("printer-poll").Count();
        Bridge.Until(() => bridge.Central.Bodies("printer-poll").Count() > polls);
        Assert.Equal(0.1, bridge.Service.CurrentSettings().Tare);

        // A new id is applied, turning 250 into 0.25.
        bridge.Central.Polls.Enqueue(new { tareCommand = new { id = Guid.NewGuid().ToString(), tare = 250 } });
        Bridge.Until(() => bridge.Service.CurrentSettings().Tare == 0.25);

        // A tare applied after the scale's weight was invalidated gives it no current time.
        long WeightAt() => JsonSerializer.SerializeToElement(bridge.Service.Snapshot("")).GetProperty("weightAt").GetInt64();
        Bridge.Until(() => WeightAt() > 0);
        // An unreadable frame clears the weight time to 0. A tare set after an empty frame must
        // leave it at 0 rather than stamping the current time.
        bridge.Scale.Frame = "HATA";
        Bridge.Until(() => WeightAt() == 0);
        bridge.Scale.Frame = "";
        Thread.Sleep(100);
        bridge.Service.SetTare(0.3);
        Assert.Equal(0, WeightAt());
    }

    [Fact]
    public async Task PrintedEanIsCheckedAgainstItsDigitAndGrams()
    {
        await using var bridge = new Bridge();
        string good = Guid.NewGuid().ToString(), badCheck = Guid.NewGuid().ToString(), badGrams = Guid.NewGuid().ToString();
        // All three jobs carry the payload's 1250 grams. "2800000012502" has a correct EAN-13
        // digit: the weighted sum of its first twelve digits is 38, giving 2, and it carries
        // 01250. "2800000012504" differs only in that final digit. "2800000012496" has a correct
        // digit (sum 64, giving 6) but carries 01249.
        bridge.Central.Polls.Enqueue(Bridge.Job(badCheck, "2800000012504"));
        bridge.Central.Polls.Enqueue(Bridge.Job(badGrams, "2800000012496"));
        bridge.Central.Polls.Enqueue(Bridge.Job(good, "2800000012502"));
        await bridge.Service.StartAsync(CancellationToken.None);
        Bridge.Until(() => bridge.Central.Results.Count == 3);

        var results = bridge.Central.Results.ToDictionary(r => r.GetProperty("id").GetString()!, r => r.GetProperty("status").GetString());
        Assert.Equal(("failed", "failed", "sent"), (results[badCheck], results[badGrams], results[good]));
        Assert.Contains("EAN kontrol rakamı veya net gram uyuşmuyor.", bridge.Central.Results.First().GetProperty("message").GetString());
        // The numbers reserved for the two refused jobs are queued as failed, not lost.
        bridge.Cloud.RequestReconnect();
        Bridge.Until(() => bridge.Central.Bodies("production-batch").SelectMany(b => b.GetProperty("rows").EnumerateArray())
            .Count(r => r.GetProperty("printStatus").GetString() == "failed") == 2);
        // With an EAN the label carries no Code 128 line.
        Assert.DoesNotContain("\nB", File.ReadAllText(bridge.PrinterFile, System.Text.Encoding.Latin1));
    }

    [Fact]
    public async Task PoolsReuseTheirRequestIdsAndAreToppedUp()
    {
        await using var bridge = new Bridge();
        var (central, cloud) = (bridge.Central, bridge.Cloud);
        var terminal = new TerminalService(Station.Folder());
        var failing = true;
        // While failing is true, number-pool requests get a 500 response. Returning null otherwise
        // lets Central answer as usual.
        central.Answer = (action, _) => action == "number-pool" && failing ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : null;
        Task<CloudStockService.Package> Reserve() => cloud.Reserve(Station.Code, "NCRN 10 GR", 1250, false, "Depo", terminal);

        await Assert.ThrowsAsync<IOException>(Reserve);
        failing = false;
        // The retry after the failed request receives the pool 1 to 3 and uses 1.
        Assert.Equal("2900000000001", (await Reserve()).Barcode);
        // Three numbers are far below the top-up mark; a failed top-up asks again with its id.
        failing = true;
        await Assert.ThrowsAsync<IOException>(cloud.Sync);
        failing = false;
        cloud.RequestReconnect();
        await cloud.Sync();
        // The sync after the reconnect fetched a second pool, 4 to 6. Three reservations therefore
        // use 2 and 3, which were left from the first pool, and then 4.
        Assert.Equal(["2900000000002", "2900000000003", "2900000000004"], [(await Reserve()).Barcode, (await Reserve()).Barcode, (await Reserve()).Barcode]);
        var requests = central.Bodies("number-pool").Select(b => b.GetProperty("id").GetString()).ToList();
        Assert.Equal(4, requests.Count);
        // Of the four pool requests, each failed request and its retry share an id, and the two
        // top-ups use different ids.
        Assert.Equal((requests[0], requests[2]), (requests[1], requests[3]));
        Assert.NotEqual(requests[0], requests[2]);
        await Assert.ThrowsAsync<IOException>(() => cloud.Reserve(Station.Code, "NCRN 10 GR", 1250, true, "Depo", terminal));
    }

    [Fact]
    public async Task BatchRemovesOnlyAcceptedRowsAndKeepsTheReplyAsCache()
    {
        await using var bridge = new Bridge();
        var (central, cloud) = (bridge.Central, bridge.Cloud);
        // Only the first package is given a Code. The second is only prepared and then marked
        // "uncertain".
        CloudStockService.Package first = new("a", "2900000000001", 1250) { Code = Station.Code }, second = new("b", "2900000000002", 900);
        cloud.Prepare(first); cloud.Printed(first);
        cloud.Prepare(second); cloud.Mark(second, "uncertain");
        // Preparing an id that was already prepared throws IOException.
        Assert.Throws<IOException>(() => cloud.Prepare(first));
        central.Accept = id => id == "a";
        await cloud.Sync();

        var batch = central.Bodies("production-batch").Single();
        // The first package is sent in rows and the second in legacy. Because only "a" is
        // accepted, "b" stays pending.
        Assert.Equal(("a", "b"), (batch.GetProperty("rows")[0].GetProperty("id").GetString(), batch.GetProperty("legacy")[0].GetProperty("id").GetString()));
        Assert.True(cloud.IsPending("b") && !cloud.IsPending("a"));
        Assert.Equal("Kesimhane Deposu", cloud.Cache.GetProperty("warehouses")[0].GetString());
        // A second Sync without a reconnect request sends no new batch. After RequestReconnect,
        // the resend clears both packages.
        await cloud.Sync();
        Assert.Single(central.Bodies("production-batch"));
        central.Accept = _ => true;
        cloud.RequestReconnect();
        await cloud.Sync();
        Assert.Equal(0, cloud.PendingCount);
    }

    [Theory]
    [InlineData(429, 120, 120)]
    [InlineData(429, 2, 5)]
    [InlineData(403, null, 900)]
    public async Task RefusalsPauseEveryCall(int status, int? retryAfter, int seconds)
    {
        await using var bridge = new Bridge();
        bridge.Central.Answer = (_, _) =>
        {
            var response = new HttpResponseMessage((HttpStatusCode)status);
            if (retryAfter is { } wait) response.Headers.RetryAfter = new(TimeSpan.FromSeconds(wait));
            return response;
        };
        using (var response = await bridge.Cloud.Forward("catalog")) Assert.Equal(status, (int)response.StatusCode);
        Assert.InRange(bridge.Cloud.RetryAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), seconds - 2, seconds);
        // While paused, Forward throws without sending anything and Sync sends nothing, so Central
        // has seen only the first call.
        await Assert.ThrowsAsync<IOException>(() => bridge.Cloud.Forward("catalog"));
        await bridge.Cloud.Sync();
        Assert.Single(bridge.Central.Calls);
    }
}
