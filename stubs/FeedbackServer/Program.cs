// The feedback site's stand-in on 127.0.0.1: dotnet run --project stubs/FeedbackServer -- [PORT]  (0 or none: any free port)
using BrameMex.Stubs.FeedbackServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
var app = FeedbackSite.Build($"http://127.0.0.1:{port}");
await app.StartAsync();
Console.WriteLine($"Feedback stand-in listening on {app.Urls.First()}/");
Console.WriteLine($"Point a program at it with BRAMEMEX_FEEDBACK_URL={app.Urls.First()}/");
await app.WaitForShutdownAsync();
