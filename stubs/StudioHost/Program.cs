// A stand-in for TorbeRex Studio: the host's part and no more. It opens the project folder named by the first argument
// (none: no project open), connects CLAY_TOKEN as the DalvoNex tab does with an entered token, and serves the plug-in's
// tools to the assistant over MCP on stdio. Standard output is the protocol, so everything else goes to standard error.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using TorbeRex.DalvoNex;
using TorbeRex.Studio.Sdk;

var project = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
if (project is not null) Directory.CreateDirectory(project);
var storage = Environment.GetEnvironmentVariable("TORBEREX_HOME") is { Length: > 0 } home
    ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torberex-studio");
var studio = new LocalStudioHost(project, storage);

if (Environment.GetEnvironmentVariable("CLAY_TOKEN") is { Length: > 0 } token)
{
    var clay = new ClayConnection(studio);
    var address = Environment.GetEnvironmentVariable("CLAY_ADDRESS") is { Length: > 0 } a ? a : clay.Settings.Address;
    try
    {
        var me = await clay.ConnectAsync(address, token);
        Console.Error.WriteLine($"Clay: connected to {address} as {me.Name} ({me.Companies} companies).");
    }
    catch (ClayApiException e)
    {
        Console.Error.WriteLine($"{e.Message} {e.Advice}");
        return 1;
    }
}

var builder = Host.CreateApplicationBuilder();
builder.Logging.ClearProviders();
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services.AddSingleton<IStudioHost>(studio);
builder.Services.AddMcpServer(o => o.ServerInstructions = ClayTools.Instructions)
    .WithStdioServerTransport()
    .WithTools<ClayTools>()
    // The plug-in words its failures for the assistant: pass the message on instead of a generic error.
    .WithRequestFilters(f => f.AddCallToolFilter(next => async (request, ct) =>
    {
        try { return await next(request, ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = e.Message }] };
        }
    }));
await builder.Build().RunAsync();
return 0;
