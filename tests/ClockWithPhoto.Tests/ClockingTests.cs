/*
 * Drives clockings through the app on Phone and checks the rows StandInServer appends to
 * clockings.txt, whose tab-separated columns hold the employee ID at 1, direction at 2, unit or
 * site at 3, notes at 8, division at 9 and the photo file at 10. Each test saves its settings with
 * StartApp, goes from a direction button through the clocking options page, and polls with Until
 * because the row and the page change come some time after the tap.
 */
using SkiaSharp;

namespace ClockWithPhoto.Tests;

public class ClockingTests : AppTest
{
    /// <summary>
    /// Rows split on ";;;" and columns on '|': column 0 is the ID the server records and column 3
    /// the staff ID typed on the phone, so typing 1002 clocks as 102.
    /// </summary>
    const string m_szStaff = "101|Ann Smith|Cleaning|1001|Ann;;;102|Bob Jones|Cleaning|1002|Bob;;;201|Cara Brown|Security|2001|Cara;;;";

    void ClockByStaffID(string szButton, string szStaffID)
    {
        Do("tap " + szButton);
        Until(() => Phone.Front() is selectclockoptions, "the clocking options");
        Do("type tbStaff " + szStaffID, "tap btnLogin");
    }

    [Fact]
    public void ClockInByStaffIDSendsEmployeeDirectionUnitAndTurnedPhoto()
    {
        StartApp(new() { ["Employees"] = m_szStaff, ["Unit"] = "7", ["ImagePhoto"] = "1" });
        ClockByStaffID("btnIn", "1002");

        Until(() => Clockings().Length == 1, "the clocking at the server");
        string[] clocking = Clockings()[0];
        Assert.Equal("102", clocking[1]);
        Assert.Equal("In", clocking[2]);
        Assert.Equal("7", clocking[3]);
        // A quarter turn clockwise: 20 x 40, the red left half now at the top
        using SKBitmap photo = SKBitmap.Decode(Path.Combine(m_szStore, clocking[10]));
        Assert.Equal((20, 40), (photo.Width, photo.Height));
        Assert.True(photo.GetPixel(10, 5).Red > 200 && photo.GetPixel(10, 35).Blue > 200);
        Until(() => Phone.Front() is Main, "the main page");
    }

    [Fact]
    public void DirectionCheckShowsTheServersMessageThenSends()
    {
        StartApp(new() { ["Employees"] = m_szStaff, ["DirectionCheck"] = "1" });
        ClockByStaffID("btnOut", "1001");

        // With DirectionCheck on, the app asks the server first; there is no clocking yet for 101,
        // so asking Out compares false with false, and the reply is the already-clocked-out
        // message with yes.
        Until(() => Phone.Front() is clockingconfirm, "the confirmation");
        Until(() => Find<Label>("lblMessage").Text == "Ann Smith is already clocked out", "the server's message");
        Assert.Empty(Clockings());
        Do("tap btnOut");
        Until(() => Clockings().Length == 1, "the clocking at the server");
        Assert.Equal(["101", "Out"], Clockings()[0][1..3]);
        Until(() => Phone.Front() is Main, "the main page");

        // Asked the other way, only that direction's button is left
        ClockByStaffID("btnIn", "1001");
        // Now the last clocking is Out and In is asked, so the two differ and the server answers
        // no, with the last direction and its phone time.
        Until(() => Find<Label>("lblMessage").Text.StartsWith("Ann Smith: last clocked Out"), "the server's message");
        Assert.False(Find<Button>("btnOut").IsEnabled);
        Assert.True(Find<Button>("btnLogin").IsEnabled);
    }

    [Fact]
    public void OfflineClockingIsSavedKeptOverRestartAndResentAfterTheNextOne()
    {
        StopServer();
        StartApp(new() { ["Employees"] = m_szStaff });
        ClockByStaffID("btnIn", "2001");
        // With the server stopped the clocking cannot be sent, and App.fds is expected to hold it
        // under the call name with its query.
        Until(() => App.fds.Count == 1, "the saved clocking");
        Assert.StartsWith("LocateWithPhotoVerify?", App.fds[0].function);
        Until(() => Phone.Front() is Main, "the main page");

        StartApp();
        Assert.Single(App.fds);
        StartServer();
        ClockByStaffID("btnIn", "1001");
        Until(() => Clockings().Length == 2, "both clockings at the server");
        // The new clocking for 101 arrives first, then the kept one for 201.
        Assert.Equal(["101", "201"], Clockings().Select(clocking => clocking[1]));
        Until(() => App.fds.Count == 0, "the resent clocking to leave the file");
        StartApp();
        Assert.Empty(App.fds);
    }

    [Fact]
    public void ClockOutForJallenexSendsTheNotes()
    {
        StartApp(new() { ["Employees"] = m_szStaff, ["Name"] = "Jallenex" });
        ClockByStaffID("btnOut", "1002");
        // The Jallenex name sends clock-outs through a notes page; the notes travel in the field
        // the server stores as rotaid, column 8.
        Until(() => Phone.Front() is jallenex, "the notes page");
        Do("type tbNotes Left early", "tap btnLogin");
        Until(() => Clockings().Length == 1, "the clocking at the server");
        Assert.Equal(["102", "Out"], Clockings()[0][1..3]);
        Assert.Equal("Left early", Clockings()[0][8]);
        Until(() => Phone.Front() is Main, "the main page");
    }

    [Fact]
    public void UnknownStaffIDOrMissingSiteOrDivisionSendsNothingAndDropdownSendsThePickedRow()
    {
        StartApp(new() { ["Employees"] = m_szStaff, ["Sites"] = "Head Office|11;;;", ["Client"] = "1", ["Name"] = "Evretor", ["Divisions"] = "North|1;;;South|2;;;" });
        ClockByStaffID("btnIn", "9999");
        Do("pick cbClients 1", "tap btnLogin");
        Thread.Sleep(500);
        Assert.IsType<selectclockoptions>(Phone.Front());
        Do("type tbStaff 1001", "pick cbClients 0", "tap btnLogin");
        Do("pick cbClients 1", "tap btnLogin");
        Thread.Sleep(500);
        Assert.IsType<selectclockoptions>(Phone.Front());
        Assert.Empty(Clockings());
        // The four alerts trace the checks: no site with 9999, then site 1 with the unknown 9999,
        // then site 0, the placeholder, with 1001, then site 1 with no division, so the site is
        // checked before the staff ID and the division last.
        Assert.Equal(["Clocking: Please select a site [Close]", "Clocking: Employee has not been found. Please refresh employee records [Close]",
            "Clocking: Please select a site [Close]", "Clocking: Please select a division [Close]"], Phone.Alerts);

        // StartApp keeps the earlier settings, so ClockMethod 1 adds picking by department and
        // name: department 2 is Security, employee 1 Cara Brown (201), site 1 Head Office sends
        // 11, and division 2 arrives by name.
        StartApp(new() { ["ClockMethod"] = "1" });
        Do("tap btnIn");
        Until(() => Phone.Front() is selectclockoptions, "the clocking options");
        Do("pick cbClients 1", "pick cbDepartments 2", "pick cbEmployees 1", "pick cbDivisions 2", "tap btnLogin");
        Until(() => Clockings().Length == 1, "the clocking at the server");
        Assert.Equal(["201", "In", "11"], Clockings()[0][1..4]);
        Assert.Equal("South", Clockings()[0][9]);
    }
}
