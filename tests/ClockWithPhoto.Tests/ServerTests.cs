/*
 * Checks the app's calls to the server: importing a customer's setup by ID, refreshing the staff,
 * site and division lists, and the row splitting, number parsing and failing-call handling reached
 * through App.mp.
 */
namespace ClockWithPhoto.Tests;

public class ServerTests : AppTest
{
    [Fact]
    public void ImportAppliesTheCustomerSettingsAndPointsAtTheServer()
    {
        // With no address saved, the registration call still reaches StandInServer through
        // AppTest's http_proxy, and the server puts its own host and port in front of the setup
        // row, which the test expects as m_szServer.
        StartApp(new() { ["IPAddress"] = "" });
        Do("tab 1", "tap btnImport", "type tbID 4711", "tap btnSave");

        Until(() => App.mp.m_szName == "Acme Cleaning", "the imported settings");
        Assert.Equal(Server, App.mp.m_szServer);
        Assert.Equal("#336699", App.mp.m_szColour);
        Assert.Equal("4321", App.mp.m_szPIN);
        Assert.Equal(0, App.mp.m_nClockMethod);
        Assert.Equal(1, App.mp.m_nSound);
        Assert.Equal("Acme Cleaning", Preferences.Get("Name", ""));
        Assert.Equal("1", Preferences.Get("FaceRecognition", ""));
        Assert.Equal(Server, Preferences.Get("IPAddress", ""));
        Until(() => Phone.Front() is Main, "the main page");
        Assert.Equal(Color.FromArgb("#2E8B57"), Find<Button>("btnIn").BackgroundColor);
        Assert.True(Find<Button>("btnEnrol").IsVisible);
        Assert.Equal(Color.FromArgb("#336699"), ((TabbedPage)Application.Current!.MainPage!).BarBackgroundColor);
        Assert.Equal("Acme Cleaning", AboutPage.ap.FindByName<Label>("lblCompany").Text);
    }

    [Fact]
    public void UnknownCustomerOrNoServerChangesNoSetting()
    {
        StartApp();
        // complete tbID starts the import as btnSave does; for ID 999 the server answers an empty
        // row, so the default name stays and no Name is saved.
        Do("tab 1", "tap btnImport", "type tbID 999", "complete tbID");
        Until(() => Phone.Front() is Main, "the import page to close");
        Assert.Equal(["Customer ID: This customer ID is not recognised [Close]"], Phone.Alerts);
        Assert.Equal("sytaVan Ltd", App.mp.m_szName);
        Assert.False(Preferences.ContainsKey("Name"));

        StopServer();
        // With the server stopped, the import fails with a communications alert and keeps the
        // saved address.
        Do("tab 1", "tap btnImport", "type tbID 4711", "tap btnSave");
        Until(() => Phone.Alerts.Count == 2, "the alert");
        Assert.Equal("Communications Problem: Customer server not found [Close]", Phone.Alerts[1]);
        Assert.Equal("sytaVan Ltd", App.mp.m_szName);
        Assert.Equal(Server, App.mp.m_szServer);
        Assert.False(Preferences.ContainsKey("Name"));
    }

    [Fact]
    public void RefreshLoadsStaffSitesAndDivisionsIntoThePickers()
    {
        StartApp(new() { ["Name"] = "Evretor", ["ClockMethod"] = "1", ["Client"] = "1" });
        Do("tab 1", "tap btnRefresh");
        // The test takes a set m_szDivisions as the sign that the lists have arrived.
        Until(() => App.m_szDivisions != null, "the staff lists");
        Assert.StartsWith("101|Ann Smith|Cleaning|1001|Ann;;;", Preferences.Get("Employees", ""));

        // A restart builds the pickers from the saved lists; each starts with a placeholder at
        // index 0, and picking a department narrows the staff to it.
        StartApp();
        Do("tap btnIn");
        Until(() => Phone.Front() is selectclockoptions, "the clocking options");
        Assert.Equal(["<Select Department>", "Cleaning", "Security"], Find<Picker>("cbDepartments").Items);
        Assert.Equal(["<Select Site>", "Head Office", "Warehouse"], Find<Picker>("cbClients").Items);
        Assert.Equal(["<Select Division>", "North", "South"], Find<Picker>("cbDivisions").Items);
        Do("pick cbDepartments 1");
        Assert.Equal(["<Select Employee>", "Ann Smith", "Bob Jones"], Find<Picker>("cbEmployees").Items);
    }

    [Fact]
    public void ReturnedRowsSplitOnSemicolonsAndBarsDroppingEmptyRowsKeepingShortOnes()
    {
        StartApp();
        // The ;;;;;; between rows gives an empty row that is dropped, while the two-column row
        // keeps its length.
        string[][] rows = App.mp.getReturnedRows("101|Ann|Cleaning|1001|Ann;;;;;;102|Bob;;;");
        Assert.Equal(2, rows.Length);
        Assert.Equal(["101", "Ann", "Cleaning", "1001", "Ann"], rows[0]);
        Assert.Equal(["102", "Bob"], rows[1]);
        Assert.Empty(App.mp.getReturnedRows(";;;"));
        Assert.Equal(0, App.mp.Int32Parse("12a"));
        Assert.Equal(0, App.mp.Int32Parse(null!));
    }

    [Fact]
    public async Task FailedCallHandsOnTheCallAndItsError()
    {
        StartApp();
        FailData? fd = null;
        // The second lambda records the failure handed on; the server answers an unknown function
        // with NotFound, so 404 shows in the error.
        await App.mp.CallServerFunctionRetry("NoSuchFunction?ID=1", false, szIn => true, f => (fd = f) != null, false, null!);
        Assert.Equal("NoSuchFunction?ID=1", fd!.function);
        Assert.Contains("404", fd.error);

        StopServer();
        fd = null;
        string? szReply = null;
        // With the server stopped, the reply lambda is never called, and the failure still comes
        // with its call name and a non-empty error.
        await App.mp.CallServerFunctionRetry("GetSites", false, szIn => (szReply = szIn) != null, f => (fd = f) != null, false, null!);
        Assert.Null(szReply);
        Assert.Equal("GetSites", fd!.function);
        Assert.NotEqual("", fd.error);
    }
}
