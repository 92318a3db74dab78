// Stand-in for the phone that hosts the app: what the platform does for Essentials (preferences,
// app files, location, display, main thread, dispatcher), starting the app, showing the page in
// front as text, showing the app's alerts and prompts, and taking a user's taps, typing and
// answers. Settings:
//   PHONE_APPDATA   the app data folder (preferences and app files), else ~/.clockwithphoto
//   PHONE_LOCATION  "latitude,longitude" of the location fix, else no fix
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ClockWithPhoto;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Device;

public static class Phone
{
    static bool m_bReady;
    static IMauiContext? m_context;
    static TaskCompletionSource<string?>? m_prompt;

    // The alerts the app gave since it started, as the phone printed them
    public static List<string> Alerts { get; } = new();

    // Starts the app as the platform does and hands back its application
    public static Application Start()
    {
        if (!m_bReady)
        {
            Hook(typeof(Preferences), "SetDefault", new FilePreferences());
            Hook(typeof(FileSystem), "SetCurrent", new AppFiles());
            Hook(typeof(Geolocation), "SetDefault", new FixedLocation());
            Hook(typeof(DeviceDisplay), "SetCurrent", new Display());
            Hook(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => true), (Action<Action>)(action => action()));
            DispatcherProvider.SetCurrent(new InlineDispatcher());
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontSizes());
            // The dialogs, which MAUI asks the window's services for
            var services = new ServiceCollection();
            services.AddKeyedSingleton("Microsoft.Maui.Controls.DisplayAlert", (Func<Page, AlertArguments, Task<bool>>)Alert);
            services.AddKeyedSingleton("Microsoft.Maui.Controls.DisplayPrompt", (Func<Page, PromptArguments, Task<string?>>)Prompt);
            m_context = new MauiContext(services.BuildServiceProvider());
            m_bReady = true;
        }
        var app = (Application)MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        Alerts.Clear();
        m_prompt = null;
        var window = (Window)((IApplication)app).CreateWindow(null);
        window.Handler = Attach(new WindowStandIn());
        Enable();
        return app;
    }

    static T Attach<T>(T handler) where T : IElementHandler
    {
        handler.SetMauiContext(m_context!);
        return handler;
    }

    // The tabs and the page in front get a stand-in handler, as a page's dialogs reach the window
    // only when it has one; a NavigationPage gets none, as its pushes would then never complete
    static void Enable()
    {
        foreach (Page page in new[] { Application.Current!.MainPage!, Front() })
        {
            if (page.Handler == null && page is not NavigationPage)
                page.Handler = Attach(new PageStandIn());
        }
    }

    // An alert is printed and closed at once with its button
    static Task<bool> Alert(Page page, AlertArguments args)
    {
        string szAlert = $"{args.Title}: {args.Message} [{args.Cancel}]";
        Alerts.Add(szAlert);
        Console.WriteLine("Alert: " + szAlert);
        return Task.FromResult(false);
    }

    // A prompt is printed and waits for the user's answer or cancel
    static Task<string?> Prompt(Page page, PromptArguments args)
    {
        Console.WriteLine($"Prompt: {args.Title}: {args.Message}");
        m_prompt = new TaskCompletionSource<string?>();
        return m_prompt.Task;
    }

    static void Answer(string? szText)
    {
        var prompt = m_prompt ?? throw new ArgumentException("no prompt is open");
        m_prompt = null;
        prompt.SetResult(szText);
    }

    static void Hook(Type type, string szMethod, params object[] args) =>
        type.GetMethod(szMethod, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    // The page in front: the open tab, the top of its navigation
    public static Page Front()
    {
        Page page = Application.Current!.MainPage!;
        while (true)
        {
            if (page is TabbedPage tabs) page = tabs.CurrentPage;
            else if (page is NavigationPage nav) page = nav.CurrentPage;
            else return page;
        }
    }

    // The page in front as text: its class, then each visible named control
    public static string Show()
    {
        Enable();
        Page page = Front();
        var sb = new StringBuilder($"== {page.GetType().Name} ==\n");
        Describe(page, sb);
        return sb.ToString();
    }

    static void Describe(IVisualTreeElement element, StringBuilder sb)
    {
        foreach (var child in element.GetVisualChildren())
        {
            if (child is VisualElement view && !view.IsVisible)
                continue;
            if (child is View control && !string.IsNullOrEmpty(control.StyleId) && child is not Layout)
                sb.AppendLine($"{control.StyleId}: {Text(control)}");
            Describe(child, sb);
        }
    }

    static string Text(View control) => control switch
    {
        Button button => $"[{button.Text}]" + (button.IsEnabled ? "" : " (disabled)"),
        Label label => label.Text ?? "",
        Entry entry => $"\"{entry.Text}\"",
        Image image => image.Source?.ToString() ?? "",
        Picker picker => string.Join(" | ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? $"*{item}*" : item)),
        _ => control.ToString() ?? ""
    };

    // One user command on the page in front: tap, type, complete, pick, tab, show, or on the
    // open prompt: answer or cancel
    public static void Do(string szCommand)
    {
        Enable();
        string[] words = szCommand.Trim().Split(' ', 3);
        T Find<T>() where T : class => Front().FindByName(words[1]) as T ?? throw new ArgumentException($"no {typeof(T).Name} named {words[1]}");
        switch (words[0])
        {
            case "tap": Find<Button>().SendClicked(); break;
            case "type": Find<Entry>().Text = words.Length > 2 ? words[2] : ""; break;
            case "complete": Find<Entry>().SendCompleted(); break;
            case "pick": Find<Picker>().SelectedIndex = int.Parse(words[2]); break;
            case "tab":
                var tabs = (TabbedPage)Application.Current!.MainPage!;
                tabs.CurrentPage = tabs.Children[int.Parse(words[1])];
                break;
            case "show": break;
            case "answer": Answer(szCommand.Trim().Split(' ', 2).ElementAtOrDefault(1) ?? ""); break;
            case "cancel": Answer(null); break;
            default: throw new ArgumentException("commands: tap NAME, type NAME TEXT, complete NAME, pick NAME INDEX, tab N, show, answer TEXT, cancel, quit");
        }
    }

    static string AppData() => Environment.GetEnvironmentVariable("PHONE_APPDATA") is { Length: > 0 } szDir ? szDir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".clockwithphoto");

    // Preferences, kept in a file in the app data folder
    class FilePreferences : IPreferences
    {
        string FileName => Path.Combine(AppData(), "preferences.json");

        Dictionary<string, string> Load() => File.Exists(FileName)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FileName))! : new();

        void Save(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(AppData());
            File.WriteAllText(FileName, JsonSerializer.Serialize(values));
        }

        public bool ContainsKey(string key, string? sharedName = null) => Load().ContainsKey(key);

        public void Remove(string key, string? sharedName = null)
        {
            var values = Load();
            values.Remove(key);
            Save(values);
        }

        public void Clear(string? sharedName = null) => Save(new());

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            var values = Load();
            if (value == null)
                values.Remove(key);
            else
                values[key] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            Save(values);
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            Load().TryGetValue(key, out string? value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }

    // The app data folder, and the app's package files beside the program
    class AppFiles : IFileSystem
    {
        public string CacheDirectory => Path.GetTempPath();
        public string AppDataDirectory => Directory.CreateDirectory(AppData()).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    // The location fix from PHONE_LOCATION, else none
    class FixedLocation : IGeolocation
    {
        public bool IsListeningForeground => false;
        public bool IsEnabled => true;
        public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged { add { } remove { } }
        public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }

        public Task<Location?> GetLastKnownLocationAsync() => GetLocationAsync(new GeolocationRequest(), default);

        public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
        {
            string[] parts = (Environment.GetEnvironmentVariable("PHONE_LOCATION") ?? "").Split(',');
            Location? fix = parts.Length == 2 ? new Location(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture)) { Timestamp = DateTimeOffset.Now } : null;
            return Task.FromResult(fix);
        }

        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
        public void StopListeningForeground() { }
    }

    // A 1920 x 1200 tablet screen
    class Display : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => new(1920, 1200, 2, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    // Font sizes by name, such as Medium
    class FontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 16,
            NamedSize.Large => 20,
            _ => 14
        };
    }

    // Stand-in handlers: no platform view, nothing to map
    class WindowStandIn() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowStandIn>())
    {
        protected override object CreatePlatformElement() => new();
    }

    class PageStandIn() : ViewHandler<IView, object>(new PropertyMapper<IView, PageStandIn>())
    {
        protected override object CreatePlatformView() => new();
    }

    // Runs the app's work at once, on the calling thread
    class InlineDispatcher : IDispatcherProvider, IDispatcher
    {
        public IDispatcher GetForCurrentThread() => this;
        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
