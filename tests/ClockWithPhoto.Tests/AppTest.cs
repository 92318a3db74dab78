using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SkiaSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClockWithPhoto.Tests;

// Each test: the app on the stand-in phone with an app data folder of its own, and the stand-in
// server with a store of its own. The server's port is the proxy of the whole run, as
// http_proxy is read once.
public abstract class AppTest : IDisposable
{
    static readonly int m_nPort = FreePort();
    protected static readonly string Server = $"127.0.0.1:{m_nPort}";
    protected readonly string m_szData = Directory.CreateTempSubdirectory("phone").FullName;
    protected readonly string m_szStore = Directory.CreateTempSubdirectory("store").FullName;
    WebApplication? m_server;

    static AppTest() => Environment.SetEnvironmentVariable("http_proxy", "http://" + Server);

    protected AppTest()
    {
        Environment.SetEnvironmentVariable("PHONE_APPDATA", m_szData);
        // The camera's picture: left half red, right half blue, 40 x 20
        string szImage = Path.Combine(m_szData, "camera.png");
        using (var bitmap = new SKBitmap(40, 20))
        {
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Blue);
                canvas.DrawRect(0, 0, 20, 20, new SKPaint { Color = SKColors.Red });
            }
            File.WriteAllBytes(szImage, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        Environment.SetEnvironmentVariable("PHONE_CAMERA_IMAGE", szImage);
        StartServer();
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return nPort;
    }

    protected void StartServer()
    {
        m_server = global::Server.StandInServer.Create(["--urls", "http://" + Server, "--data", m_szStore, "--Logging:LogLevel:Default=Warning"]);
        m_server.StartAsync().Wait();
    }

    protected void StopServer()
    {
        m_server?.StopAsync().Wait();
        m_server = null;
    }

    // Starts (or restarts) the app with these saved settings beside the ones already saved
    protected void StartApp(Dictionary<string, string>? settings = null)
    {
        string szFile = Path.Combine(m_szData, "preferences.json");
        var saved = File.Exists(szFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(szFile))! : new() { ["IPAddress"] = Server };
        foreach (var setting in settings ?? new())
            saved[setting.Key] = setting.Value;
        File.WriteAllText(szFile, JsonSerializer.Serialize(saved));
        Phone.Start();
    }

    // As the phone takes them
    protected static void Do(params string[] commands)
    {
        foreach (string szCommand in commands)
            Phone.Do(szCommand);
    }

    protected static T Find<T>(string szName) where T : Element => (T)Phone.Front().FindByName(szName);

    protected static void Until(Func<bool> done, string szWhat)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (done())
                    return;
            }
            catch (Exception)
            {
            }
            Thread.Sleep(100);
        }
        Assert.Fail("Timed out waiting for " + szWhat + "\n" + Phone.Show());
    }

    protected string[][] Clockings()
    {
        string szFile = Path.Combine(m_szStore, "clockings.txt");
        return File.Exists(szFile) ? File.ReadAllLines(szFile).Select(line => line.Split('\t')).ToArray() : [];
    }

    public void Dispose() => StopServer();
}
