// Stand-in for the outside servers that the agent talks to (management, relay, quick support and
// update). It is not the real service: it keeps everything in memory and listens on loopback only.
//
//   dotnet run --project stubs/StubServer -- --urls http://127.0.0.1:5080 --operator-key KEY
using StubServer;

var builder = WebApplication.CreateSlimBuilder(args);
var app = builder.Build();
var operatorKey = app.Configuration["operator-key"];
if (string.IsNullOrWhiteSpace(operatorKey))
{
    Console.Error.WriteLine("usage: StubServer --urls http://127.0.0.1:PORT --operator-key KEY");
    return 2;
}

app.MapManagement(operatorKey);
app.MapUpdates();
app.MapRelay();
app.MapQuickSupport();
app.Run();
return 0;
