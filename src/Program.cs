/*
 * Builds and runs the web host. It first copies the content root path and environment name into
 * static utility classes. It then registers controllers with the BizException filter and
 * Newtonsoft JSON, followed by the framework's singleton services and the scoped service classes.
 * Last, it configures CAP with PostgreSQL storage and the in-memory message transport.
 */
using CYTANIX.BS.Dev.Services;
using CYTANIX.DO.Abstractions.Interfaces;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.PinYinScriptEngineCliWrap.Interfaces;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Service;
using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Web.Controllers;
using DotNetCore.CAP.InMemory;

var builder = WebApplication.CreateBuilder(args);
// Both statics are set before Build, so any service resolved afterwards already sees these values.
PhyPathUtil.ContentRoot = builder.Environment.ContentRootPath;
EnvPFUtil.EnvironmentName = builder.Environment.EnvironmentName;

// Every controller action passes through BizExceptionFilter; AddNewtonsoftJson makes MVC read and
// write bodies with Newtonsoft.Json instead of System.Text.Json.
builder.Services.AddControllers(options => options.Filters.Add<BizExceptionFilter>()).AddNewtonsoftJson();
builder.Services.AddHttpClient();
builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();

// Each singleton is one instance shared by the whole process, while each scoped registration below
// gets a new instance per request.
builder.Services.AddSingleton<IConfigurationBuilderProvider, ConfigurationBuilderProvider>();
builder.Services.AddSingleton<ICache, MemoryCacheService>();
builder.Services.AddSingleton<IDataResultCache, DataResultCache>();
builder.Services.AddSingleton<IFileAndImage, FileAndImage>();
builder.Services.AddSingleton<LogConsoleAbstract, LogConsole>();
builder.Services.AddSingleton<IMapperProvider, MapperProvider>();
builder.Services.AddSingleton<IDbContext, DbContext>();
builder.Services.AddSingleton<INodeServices, NodeServices>();
builder.Services.AddScoped<DesService>();
builder.Services.AddScoped<Base64Service>();

builder.Services.AddScoped<MapService>();
builder.Services.AddScoped<MapAddressService>();
builder.Services.AddScoped<MapSearchService>();
builder.Services.AddScoped<MapPositionService>();
builder.Services.AddScoped<PlaceService>();
builder.Services.AddScoped<HotelService>();
builder.Services.AddScoped<SmsService>();
builder.Services.AddScoped<TokenService>();
builder.Services.AddScoped<OcrService>();
builder.Services.AddScoped<WeChatSHA1Service>();
builder.Services.AddScoped<WeChatService>();
builder.Services.AddScoped<WechatMiniService>();

// CAP keeps its message records in the database of the Default connection string and carries
// messages through the in-memory transport, so published messages reach only subscribers in this
// process; the two converters are added to the System.Text.Json options CAP serializes messages
// with.
builder.Services.AddCap(x =>
{
    x.UsePostgreSql(builder.Configuration.GetConnectionString("Default"));
    x.UseInMemoryMessageQueue();
    x.JsonSerializerOptions.Converters.Add(new JTokenJsonConverter());
    x.JsonSerializerOptions.Converters.Add(new ExceptionJsonConverter());
});

var app = builder.Build();
// MapControllers gives endpoints only to attribute-routed controllers; Run blocks until the host
// shuts down.
app.MapControllers();
app.Run();

public partial class Program
{
}
