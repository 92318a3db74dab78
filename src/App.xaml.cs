using System.Security.Cryptography;
using System.Text;
using ClockWithPhoto.Views;

namespace ClockWithPhoto;

public partial class App : Application
{
    // Settings, server calls and clocking
    public static MainProgram mp;

    // The clocking page
    public static Main ip;

    // The page that server replies are shown on
    public static Page messageParent;

    // Clockings the server has not yet accepted
    public static List<FailData> fds = new List<FailData>();

    // Staff, site and division rows from the customer server
    public static string m_szEmployees;
    public static string m_szSites;
    public static string m_szDivisions;

    // The tablet's identity, part of each clocking's appid
    public static string m_szUnique = "";

    // The last photo taken, Base64
    public static string m_Photo = "";

    // Key shared with the customer server
    static readonly byte[] m_Key = SHA256.HashData(Encoding.UTF8.GetBytes("ClockWithPhoto clocking key"));

    public App()
    {
        InitializeComponent();

        // Load the settings saved by the settings and import pages
        mp = new MainProgram();
        mp.m_szServer = Preferences.Get("IPAddress", "");
        mp.m_nProject = mp.Int32Parse(Preferences.Get("Project", "0"));
        mp.m_nTimeOut = mp.Int32Parse(Preferences.Get("TimeOut", "30000"));
        mp.m_nMethod = mp.Int32Parse(Preferences.Get("Method", "0"));
        mp.m_szName = Preferences.Get("Name", "sytaVan Ltd");
        mp.m_szColour = Preferences.Get("Colour", "#CCCCCC");
        mp.m_szImage = Preferences.Get("Image", "");
        mp.m_szPIN = Preferences.Get("PIN", "");
        mp.m_szFrontBack = Preferences.Get("FrontBack", "0");
        mp.m_nClockMethod = mp.Int32Parse(Preferences.Get("ClockMethod", "0"));
        mp.m_szClient = Preferences.Get("Client", "0");
        mp.m_szTextColour = Preferences.Get("TextColour", "#000000");
        mp.m_szincolour = Preferences.Get("InColour", "");
        mp.m_szoutcolour = Preferences.Get("OutColour", "");
        mp.m_szFace = Preferences.Get("FaceRecognition", "0");
        mp.m_nGeoTimeOut = mp.Int32Parse(Preferences.Get("GeoTimeOut", "0"));
        mp.m_nSound = mp.Int32Parse(Preferences.Get("Sound", "0"));
        mp.m_nDirectionCheck = mp.Int32Parse(Preferences.Get("DirectionCheck", "0"));
        mp.m_szUnit = Preferences.Get("Unit", "");
        mp.m_nImage = mp.Int32Parse(Preferences.Get("ImagePhoto", "0"));
        mp.m_nDisplay = mp.Int32Parse(Preferences.Get("Display", "0"));
        mp.m_szID = Preferences.Get("ID", "");
        m_szUnique = Preferences.Get("Unique", "");

        // Staff lists from the last refresh
        m_szEmployees = Preferences.Get("Employees", null);
        m_szSites = Preferences.Get("Sites", null);
        m_szDivisions = Preferences.Get("Divisions", null);

        // Off-line clockings
        mp.LoadFailData();

        MainPage = new TabbedPage
        {
            Children = { new NavigationPage(new Main()) { Title = "Clock" }, new AboutPage() },
            BarBackgroundColor = Color.FromArgb(mp.m_szColour)
        };
    }

    // A value for the server: AES with its IV in front, Base64, escaped for a form body
    public static string Encrypt(string szIn)
    {
        using Aes aes = Aes.Create();
        aes.Key = m_Key;
        byte[] data = aes.EncryptCbc(Encoding.UTF8.GetBytes(szIn), aes.IV);
        return Uri.EscapeDataString(Convert.ToBase64String([.. aes.IV, .. data]));
    }

    // Back to the clocking page and its buttons
    public static void SetMainPage()
    {
        ip.Navigation.PopToRootAsync();
        ip.cameraRestart();
    }
}
