/*
 * Starts a Model Context Protocol server over standard input and output that exposes the tools
 * found in this assembly. Stranded files are swept from the watch folder before the host runs.
 */
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

class Program
{
    static async Task Main(string[] args)
    {
        SpannerTools.SweepWatchFolder();
        await BuildHost(args).RunAsync();
    }

    static IHost BuildHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args });
        // Standard output carries the protocol messages, so a log line written there would break
        // them.
        builder.Logging.AddConsole(consoleLogOptions =>
        {
            // Configure all logs to go to stderr
            consoleLogOptions.LogToStandardErrorThreshold = LogLevel.Trace;
        });
        builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithToolsFromAssembly();
        return builder.Build();
    }
}
