/*
 * A test central server behind CloudStockService's HttpMessageHandler: number pools in sequence
 * (the same request id gets the same numbers), batches with their accepted ids and the shared
 * state, queued printer-poll answers, and forwarded terminal actions echoed back. Every call is
 * recorded; Answer can replace the reply for an action.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BlazorApp1.Tests;

/// <summary>
/// CloudStockService is given this handler instead of a network connection, so every request is
/// answered in process from the state held here.
/// </summary>
public sealed class Central : HttpMessageHandler
{
    /// <summary>
    /// The calls list also serves as the lock for pools, next and reply building, because the
    /// service can send requests while a test is reading them.
    /// </summary>
    readonly List<(string Action, JsonElement Body)> calls = [];
    /// <summary>
    /// Numbers are held per request id, and next is the first sequence number not yet handed out.
    /// </summary>
    readonly Dictionary<string, List<string>> pools = [];
    int next = 1;
    public int PoolSize { get; set; } = 3;
    public Queue<object> Polls { get; } = new();
    public Func<string, JsonElement, HttpResponseMessage?>? Answer { get; set; }
    /// <summary>
    /// Accept filters the row ids that a production batch acknowledges. It accepts every id unless
    /// a test replaces it.
    /// </summary>
    public Func<string, bool> Accept { get; set; } = _ => true;

    /// <summary>
    /// Returns a copy taken under the lock, so a test can enumerate the calls while the service
    /// keeps sending.
    /// </summary>
    public List<(string Action, JsonElement Body)> Calls { get { lock (calls) return [.. calls]; } }
    public IEnumerable<JsonElement> Bodies(string action) => Calls.Where(c => c.Action == action).Select(c => c.Body);

    /// <summary>The results the station has reported in its polls so far.</summary>
    public List<JsonElement> Results => [.. Bodies("printer-poll").SelectMany(b => b.GetProperty("results").EnumerateArray())];

    /// <summary>
    /// The bitmap is 1300 bytes of 0xFF, which equals widthBytes 13 times height 100. The same
    /// numbers appear in the GW command of the printed stream.
    /// </summary>
    public static object Payload(string printedEan = "", int grams = 1250) => new
    {
        grams, widthBytes = 13, height = 100, bitmap = Convert.ToBase64String(Enumerable.Repeat((byte)0xFF, 1300).ToArray()),
        q = 400, gap = 24, offset = 0, barcodeX = 50, barcodeY = 250, example = false, manual = true,
        code = Station.Code, product = "NCRN 10 GR", warehouse = "Kesimhane Deposu", printedEan,
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request with no action query yields "", which falls through to the echo branch.
        var action = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query)["action"] ?? "";
        // Clone keeps the element valid once the parsed document goes out of scope. A request
        // without content records default, whose ValueKind is Undefined.
        var body = request.Content is null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
        lock (calls)
        {
            calls.Add((action, body));
            // The call is recorded before Answer runs, so replaced replies still appear in Calls.
            // Answer returning null keeps the built-in reply.
            if (Answer?.Invoke(action, body) is { } custom) return custom;
            object reply = action switch
            {
                "number-pool" => new { numbers = Pool(body.GetProperty("id").GetString()!) },
                "production-batch" => new
                {
                    accepted = body.GetProperty("rows").EnumerateArray().Concat(body.GetProperty("legacy").EnumerateArray())
                        .Select(r => r.GetProperty("id").GetString()!).Where(Accept).ToArray(),
                    warehouses = new[] { "Kesimhane Deposu" },
                    products = new[] { new { id = "ncrn-10", name = "NCRN 10 GR", code = Station.Code } },
                    templates = new[] { new { id = "standart", name = "Standart" } },
                },
                "printer-poll" => Polls.TryDequeue(out var poll) ? poll : new { },
                _ => new { forwarded = action, received = body.ValueKind == JsonValueKind.Undefined ? null : (object)body },
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(reply) };
        }
    }

    /// <summary>
    /// The first request with a given id reserves PoolSize numbers starting at next, and a repeated
    /// id gets the same list back. With PoolSize 3, the first id gets 1 to 3 as "2900000000001" to
    /// "2900000000003", next becomes 4, and the second id starts at "2900000000004".
    /// </summary>
    List<string> Pool(string id)
    {
        if (!pools.TryGetValue(id, out var numbers))
        {
            pools[id] = numbers = [.. Enumerable.Range(next, PoolSize).Select(n => "29" + n.ToString("D11"))];
            next += PoolSize;
        }
        return numbers;
    }
}
