/*
 * Shared test setup: a temporary folder per test, a terminal store with two depots and one product
 * code, and the station host started through its own Program.cs with the stores moved to that
 * folder. With a Central handler the host's central link is set; requests come from loopback
 * unless they name another address in X-Test-Remote.
 */
using BlazorApp1.Services;
using System.Net;
using Microsoft.AspNetCore.Builder;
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
            if (Central is not null)
                File.WriteAllText(Path.Combine(Root, "cloud-connection.json"), """{"url":"https://central.test/api","key":"0123456789abcdef0123456789abcdef"}""");
            services.AddSingleton(Station.Terminal(Root));
            services.AddSingleton(new CloudStockService(Central, Root));
            services.AddTransient<IStartupFilter, RemoteAddress>();
        });

    sealed class RemoteAddress : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, go) =>
            {
                ctx.Connection.RemoteIpAddress = IPAddress.Parse(ctx.Request.Headers["X-Test-Remote"].FirstOrDefault() ?? "127.0.0.1");
                return go(ctx);
            });
            next(app);
        };
    }
}
