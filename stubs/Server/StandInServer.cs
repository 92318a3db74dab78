// Stand-in for the customer's clocking server and the registration service. It answers from
// data.json (customer setups, staff, sites, divisions) and keeps what it is sent in the folder
// that --data names: clockings.txt (one clocking a line, tab separated), the clocking photos and
// enrol/EMPLOYEEID.jpg. Replies are ASMX style: the text in an XML string element.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;

namespace Server;

public static class StandInServer
{
    // Key shared with the app's App.Encrypt
    static readonly byte[] m_Key = SHA256.HashData(Encoding.UTF8.GetBytes("ClockWithPhoto clocking key"));
    static readonly string[] m_Clocking = ["phonetime", "employeeID", "direction", "clientSensor", "latitude", "longitude", "geotime", "appid", "rotaid", "division"];
    static readonly object m_Lock = new();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.Configure<FormOptions>(o => o.ValueLengthLimit = int.MaxValue);
        var app = builder.Build();
        string szStore = Directory.CreateDirectory(app.Configuration["data"] ?? "store").FullName;
        var data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        string[][] employees = Rows(data["GetEmployees"]);

        // A customer's setup row, its column 0 the address of this server; ";;;;;;" for an unknown ID
        app.MapPost("/RegistrationService/Customer.asmx/GetTabletSetupEx", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string szRow = data.TryGetValue("customer " + form["ID"], out string? szSetup) ? new Uri(app.Urls.First()).Authority + szSetup : "";
            return Reply(";;;" + szRow + ";;;");
        });

        app.MapPost("/ClockingService/Service.asmx/{function}", async (string function, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string Value(string szKey) => form.ContainsKey(szKey) ? Decrypt(form[szKey]!) : "";
            string NameOf(string szID, int nColumn) => employees.FirstOrDefault(row => row[nColumn] == szID)?[1] ?? szID;
            lock (m_Lock)
            {
                switch (function)
                {
                    case "GetEmployees":
                    case "GetSites":
                    case "GetDivisions":
                        return Reply(data[function]);

                    case "LocateWithPhotoVerify":
                    case "LocateWithPhotoVerifyAndDivision":
                        string szPhoto = "", szBase64 = Value("photo");
                        if (szBase64 != "")
                        {
                            szPhoto = $"photo{Directory.GetFiles(szStore, "photo*.jpg").Length + 1}.jpg";
                            File.WriteAllBytes(Path.Combine(szStore, szPhoto), Convert.FromBase64String(szBase64));
                        }
                        File.AppendAllText(Path.Combine(szStore, "clockings.txt"), string.Join('\t', m_Clocking.Select(Value).Append(szPhoto)) + "\n");
                        return Reply("OK");

                    // "no" when the asked direction follows the employee's last one; a warning when it repeats it
                    case "GetClockingInformationEx":
                        string szID = employees.FirstOrDefault(row => row[3] == Value("ID"))?[0] ?? "";
                        string[]? last = Clockings(szStore).LastOrDefault(clocking => clocking[1] == szID);
                        bool bIn = Value("dirn") is "In" or "Arrived";
                        bool bWasIn = last != null && last[2] is "In" or "Arrived";
                        string szName = NameOf(Value("ID"), 3);
                        if (bIn == bWasIn)
                            return Reply($";;;{szName} is already clocked {(bIn ? "in" : "out")};;;yes;;;");
                        return Reply(last == null ? $";;;{szName}: no earlier clocking;;;no;;;" : $";;;{szName}: last clocked {last[2]} at {last[0]};;;no;;;");

                    case "EnrolEmployee":
                        string szEnrol = Directory.CreateDirectory(Path.Combine(szStore, "enrol")).FullName;
                        File.WriteAllBytes(Path.Combine(szEnrol, Value("employeeID") + ".jpg"), Convert.FromBase64String(Value("photo")));
                        return Reply("Photo enrolled for " + NameOf(Value("employeeID"), 0));
                }
            }
            return Results.NotFound();
        });
        return app;
    }

    static string[][] Rows(string szIn) => szIn.Split(";;;", StringSplitOptions.RemoveEmptyEntries).Select(row => row.Split('|')).ToArray();

    static IEnumerable<string[]> Clockings(string szStore)
    {
        string szFile = Path.Combine(szStore, "clockings.txt");
        return File.Exists(szFile) ? File.ReadAllLines(szFile).Select(line => line.Split('\t')) : [];
    }

    static IResult Reply(string szText) =>
        Results.Content(new XElement(XName.Get("string", "http://tempuri.org/"), szText).ToString(), "text/xml");

    static string Decrypt(string szIn)
    {
        byte[] data = Convert.FromBase64String(szIn);
        using Aes aes = Aes.Create();
        aes.Key = m_Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
