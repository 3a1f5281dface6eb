/*
 * Shared test setup: a temporary folder per test, a terminal store with two depots and one product
 * code, and the station host started through its own Program.cs with the stores moved to that
 * folder.
 */
using BlazorApp1.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BlazorApp1.Tests;

public static class Station
{
    public const string Code = "8681546700054";

    public static string Folder() => Directory.CreateTempSubdirectory("station-test-").FullName;

    /// <summary>Depots Merkez and Şube, and ncrn-10 ("NCRN 10 GR") with Code.</summary>
    public static TerminalService Terminal(string folder)
    {
        var terminal = new TerminalService(Path.Combine(folder, "data"));
        terminal.Configure(Configuration(["Merkez", "Şube"]));
        return terminal;
    }

    public static TerminalService.Configuration Configuration(List<string> warehouses, string code = Code)
        => new(warehouses, [.. LabelProductCatalog.Defaults.Select(p => new TerminalService.Product(p.Id, p.Name, p.Id == "ncrn-10" ? code : ""))]);

    public static TerminalService.Movement Movement(string mode, string source, string target, int boxes = 1, string grams = "01250")
        => new(Guid.NewGuid(), Code + grams, mode, source, target, false, "T1", boxes);
}

public sealed class StationHost : WebApplicationFactory<Program>
{
    public string Root { get; } = Station.Folder();
    public HttpMessageHandler? Central { get; init; }
    public TerminalService Terminal => Services.GetRequiredService<TerminalService>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.ConfigureTestServices(services =>
        {
            services.AddSingleton(Station.Terminal(Root));
            services.AddSingleton(new CloudStockService(Central, Root));
        });
}
