// Stand-in: one program for the outside HTTP services the project calls (maps, Baidu AI and OCR,
// WeChat, the hotel provider, SMS gateways). It listens on http://127.0.0.1:5080 unless --urls says otherwise.
namespace Stubs.Server;

public static class StandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The path and query of every request received, in order.
    /// </summary>
    public static readonly System.Collections.Concurrent.ConcurrentQueue<string> Requests = new();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Use((context, next) =>
        {
            Requests.Enqueue(context.Request.Path.Value + context.Request.QueryString.Value);
            return next(context);
        });
        Maps.Map(app);
        WeChat.Map(app);
        Sms.Map(app);
        Ocr.Map(app);
        Hotels.Map(app);
        return app;
    }

    /// <summary>
    /// A data file beside the program, read anew on each call.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ReadData(string name)
    {
        return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name))).AsObject();
    }

    public static void Main(string[] args)
    {
        Build(args).Run();
    }
}
