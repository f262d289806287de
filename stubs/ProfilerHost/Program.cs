// Stand-in for the native CLR profiler host, which is not part of this repository and is not rebuilt.
// The real host rewrites the IL of the user's application so that instrumented methods call the agent's wrappers.
// This program does that part by hand for two incoming ASP.NET Core requests, each calling a downstream service
// (an HttpListener on 127.0.0.1), then prints the trace file the agent wrote.
// Usage: dotnet run --project stubs/ProfilerHost -- <traceFolder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Microsoft.AspNetCore;
using Belnonia.Agent.Wrappers.Microsoft.Http;
using Microsoft.AspNetCore.Http;

const string Hosting = "Microsoft.AspNetCore.Hosting.Internal.HostingApplication";
const string Mvc = "Microsoft.AspNetCore.Mvc.Internal.MvcCoreDiagnosticSourceExtensions";
const string Controller = "Shop.Controllers.StockController";
const string HttpClientClass = "System.Net.Http.HttpClient";

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ProfilerHost <traceFolder>");
    return 2;
}

string folder = Path.GetFullPath(args[0]);
AgentConfig.Settings.WorkingDirectoryOverride = folder;

// the downstream service
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
string downstream = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
probe.Stop();
using var listener = new HttpListener();
listener.Prefixes.Add(downstream);
listener.Start();
_ = Task.Run(async () =>
{
    while (listener.IsListening)
    {
        var context = await listener.GetContextAsync();
        context.Response.Headers["X-BelnoniaID"] = "downstream-" + context.Request.Url.AbsolutePath.Trim('/');
        context.Response.Close();
    }
});

using var client = new HttpClient();
string[] paths = { "/stock/42", "/stock/43" };
foreach (string path in paths)
{
    await ServeAsync(path);
}

// the agent writes each trace when its request's task has completed
string traceFile = null;
for (int i = 0; i < 300 && (traceFile == null || File.ReadLines(traceFile).Count() < paths.Length); i++)
{
    Thread.Sleep(100);
    traceFile = Directory.GetFiles(folder, $"{Environment.MachineName}#{Environment.ProcessId}*.log").FirstOrDefault();
}

Console.WriteLine(traceFile);
foreach (string line in File.ReadLines(traceFile))
{
    Console.WriteLine(line);
}
return 0;

// Kestrel's HostingApplication.ProcessRequestAsync, as the rewritten IL calls the agent
async Task ServeAsync(string path)
{
    AspNetCoreWrapper.HostingApplication_ProcessRequestAsync_Begin(Hosting, "ProcessRequestAsync");
    var http = new DefaultHttpContext();
    http.Request.Scheme = "http";
    http.Request.Host = new HostString("shop.example");
    http.Request.Path = path;
    http.Request.Method = "GET";
    Task request = InvokeActionAsync(http, downstream + path.Split('/').Last());
    AspNetCoreWrapper.HostingApplication_ProcessRequestAsync_End(Hosting, "ProcessRequestAsync", request);
    await request;
}

// MVC's action invocation and the controller action, which calls the downstream service
async Task InvokeActionAsync(HttpContext http, string url)
{
    AspNetCoreWrapper.MvcCoreDiagnosticSourceExtensions_BeforeAction_Begin(Mvc, "BeforeAction", null, http, null);
    GenericWrapper.InstrumentMethodEnd(Mvc, "BeforeAction");

    GenericWrapper.InstrumentMethodBegin(Controller, "Get");
    HttpClientWrapper.SendAsync_Begin(HttpClientClass, "SendAsync");
    Task<HttpResponseMessage> send = client.SendAsync(new HttpRequestMessage(HttpMethod.Get, url));
    HttpClientWrapper.SendAsync_End(HttpClientClass, "SendAsync", send);
    using (HttpResponseMessage response = await send)
    {
        http.Response.StatusCode = (int)response.StatusCode;
    }
    GenericWrapper.InstrumentMethodEnd(Controller, "Get");

    AspNetCoreWrapper.MvcCoreDiagnosticSourceExtensions_AfterAction_Begin(Mvc, "AfterAction", null, http, null);
    GenericWrapper.InstrumentMethodEnd(Mvc, "AfterAction");
}
