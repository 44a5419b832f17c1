/*
 * Builds and runs the web host with MVC controllers, a scoped LanguageActionFilter and the yt-dlp
 * updater service, starts hardware-acceleration detection, and hooks DownloadManager into
 * shutdown. When Electron hosts the program, it opens a window once started.
 */
using ElectronNET.API;
using Rennonex;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseElectron(args);
builder.Services.AddControllersWithViews();
builder.Services.AddScoped<LanguageActionFilter>();
builder.Services.AddHostedService<YtdlpUpdaterHostedService>();

var app = builder.Build();
app.MapControllers();
app.MapDefaultControllerRoute();

HardwareAcceleration.StartDetection();
app.Lifetime.ApplicationStopping.Register(DownloadManager.HandleApplicationExit);

if (HybridSupport.IsElectronActive)
	app.Lifetime.ApplicationStarted.Register(() => Electron.WindowManager.CreateWindowAsync());

app.Run();

public partial class Program
{
}
