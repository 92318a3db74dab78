/*
 * Lets a user pick a site, a department and employee (or type a staff number) and, for some
 * companies, a division, then sends an encrypted clock-in or clock-out request with the photo and,
 * when a fix is available, the device location. The constructor fills the pickers from row data
 * held on App and restores the last site and department from Preferences, and BrandPage then hides
 * controls according to the company settings. Login_Tapped checks the selections, resolves the
 * employee ID and either opens a confirmation page or calls LoginTapped, which leads to
 * LoginTappedStandard. That method builds the request and passes it to CallServerFunctionRetry,
 * with HandleClock and HandleClockFail as the success and failure callbacks. Each selected* list
 * runs parallel to its picker, so the picker index also indexes the ID list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using CommunityToolkit.Maui.Views;
using Plugin.Maui.Audio;          // When clocking in
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using System.Threading;

namespace ClockWithPhoto.Views;

public partial class selectclockoptions : ContentPage
{
    /// <summary>
    /// Parsed employee rows, reloaded on each department change. Login_Tapped reads column 0 as the
    /// employee ID, 1 as the picker name, 2 as the department, 3 as the online or staff ID and 4 as
    /// the friendly name.
    /// </summary>
    private string[][] szEmployeeRows;
    /// <summary>
    /// Parsed site rows: column 0 is the name shown in the site picker and column 1 is the ID sent
    /// as clientSensor.
    /// </summary>
    private string[][] szClientRows;
    /// <summary>
    /// Entry i holds the employee ID for picker item i, and entry 0 is "-1" for the placeholder
    /// item.
    /// </summary>
    private List<string> selectedEmployees = new();
    /// <summary>
    /// Same parallel layout as selectedEmployees, for the site picker.
    /// </summary>
    private List<string> selectedClients = new();
    /// <summary>
    /// Same parallel layout as selectedEmployees, for the division picker.
    /// </summary>
    private List<string> selectedDivisions = new();
    private string m_szEmployee = "";
    /// <summary>
    /// Friendly name from column 4, shown in the success and off-line toasts.
    /// </summary>
    private string m_szEmployeeFriend = "";

    /// <summary>
    /// True only for two company names. It shows the division picker and switches the request to
    /// the endpoint that carries a division.
    /// </summary>
    private bool bShowDivisions = false;
    private readonly IAudioManager audioManager;

    // Sets up the clocking options page and its user interface
    public selectclockoptions(IAudioManager audioManager)
    {
        // Any setup failure is shown as an alert and the page is still built, possibly with partly
        // filled pickers.
        try
        {
            // Perform initialisation
            InitializeComponent();

            // We need to know the parent window
            App.messageParent = this;

            this.audioManager = audioManager;

            // Must be set before BrandPage, which reads it to decide whether the division controls
            // stay visible.
            if ((App.mp.m_szName == "Evretor") || (App.mp.m_szName == "Obsania"))
            {
                bShowDivisions = true;
            }

            // Brand the page
            BrandPage();

            // Hide navigation bar and back button
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            // Add sites
            if (App.m_szSites != null)
            {
                // Index 0 is a placeholder, so SelectedIndex 0 means no site chosen, and
                // Login_Tapped rejects that.
                cbClients.Items.Clear();
                cbClients.Items.Add("<Select Site>");
                cbClients.SelectedIndex = 0;

                selectedClients.Clear();
                // Keeps selectedClients aligned with the picker, so picker index 3 maps to
                // selectedClients[3].
                selectedClients.Add("-1");

                // Get rows
                szClientRows = App.mp.getReturnedRows(App.m_szSites);

                // Add to combobox
                int i = 1;
                // Last site name saved by Login_Tapped, used to preselect the same site again.
                string szSite = "";
                if (Preferences.ContainsKey("Site"))
                {
                    szSite = Preferences.Get("Site", "");
                }
                foreach (string[] bits in szClientRows)
                {
                    cbClients.Items.Add(bits[0]);
                    // If several rows share the saved name, the last one wins. With a saved
                    // "North" and rows North, South, the selected index becomes 1.
                    if (szSite == bits[0])
                    {
                        cbClients.SelectedIndex = i;
                    }
                    i++;
                    selectedClients.Add(bits[1]);
                }

            }

            // Add department
            if (App.m_szEmployees != null)
            {
                cbDepartments.Items.Clear();
                cbDepartments.Items.Add("<Select Department>");
                cbDepartments.SelectedIndex = 0;

                // Get rows
                string[][] szDepartmentRows = App.mp.getReturnedRows(App.m_szEmployees);

                // Add to combobox
                int i = 1;
                // Last department saved by Login_Tapped, restored in the same way as the site.
                string szDepartment = "";
                if (Preferences.ContainsKey("Department"))
                {
                    szDepartment = Preferences.Get("Department", "");
                }
                // Duplicates are skipped only against the previous row, so rows must be grouped by
                // department. Departments A, A, B, A would list A, B, A.
                string szLast = "";
                foreach (string[] bits in szDepartmentRows)
                {
                    if (szLast != bits[2])
                    {
                        cbDepartments.Items.Add(bits[2]);
                        if (szDepartment == bits[2])
                        {
                            cbDepartments.SelectedIndex = i;
                        }
                        // Counts only the items actually added, so the preselected index matches
                        // the picker position even when rows are skipped.
                        i++;
                    }
                    szLast = bits[2];
                }
            }

            // Divisions are loaded whenever data exists, even when BrandPage has hidden their
            // picker.
            if (App.m_szDivisions != null)
            {
                cbDivisions.Items.Clear();
                cbDivisions.Items.Add("<Select Division>");
                cbDivisions.SelectedIndex = 0;

                selectedDivisions.Clear();
                selectedDivisions.Add("-1");

                // Get rows
                string[][] szDivisionRows = App.mp.getReturnedRows(App.m_szDivisions);

                // Add to combobox
                foreach (string[] bits in szDivisionRows)
                {
                    cbDivisions.Items.Add(bits[0]);
                    selectedDivisions.Add(bits[1]);
                }
            }
        }
        catch (Exception e)
        {
            // The alert is not awaited, so the constructor finishes while it is still showing.
            DisplayAlert("Error", e.Message, "Close");
        }
    }

    /// <summary>
    /// Fire-and-forget toast with long duration and text size 20. Callers continue at once without
    /// waiting for it.
    /// </summary>
    private async void ShowToast(string message)
    {
        var cancellationTokenSource = new CancellationTokenSource();

        var toast = Toast.Make(message, ToastDuration.Long, 20);

        await toast.Show(cancellationTokenSource.Token);
    }
    /// <summary>
    /// Plays the packaged bell.wav only when the company sound setting is 1.
    /// </summary>
    private async void PlaySound()
    {
        if (App.mp.m_nSound == 1)
        {
            var bell = await FileSystem.OpenAppPackageFileAsync("bell.wav");
            var audioPlayer = this.audioManager.CreatePlayer(bell);
            if (audioPlayer != null)
            {
                // The player and the file stream are kept alive until playback finishes and are
                // disposed in the PlaybackEnded handler.
                audioPlayer.PlaybackEnded += delegate { audioPlayer.Dispose(); bell.Dispose(); };
                audioPlayer.Play();
            }
        }
    }

    /// <summary>
    /// Success callback for the clocking request. Only a reply starting with "OK" counts as
    /// accepted. Any other reply returns to the main page without a message. The method always
    /// returns true.
    /// </summary>
    public bool HandleClock(string szIn)
    {
        // Handle error
        try
        {
            // The length check avoids a Substring exception on a reply shorter than two
            // characters, such as "O".
            if ((szIn.Length >= 2) && (szIn.Substring(0, 2) == "OK"))
            {
                ShowToast("Clocking for " + m_szEmployeeFriend + " sent successfully");
                PlaySound();
                // Accepted clockings reload the stored off-line clockings and then send them, so
                // the earlier failures are retried once the server answers again.
                App.mp.LoadFailData();
                App.mp.SendFailData();
            }
            // The main page is shown for both accepted and rejected replies.
            App.SetMainPage();
        }
        catch (Exception ex)
        {
            DisplayAlert("Error", ex.Message, "Close");

            // Main page
            App.SetMainPage();
        }
        return (true);
    }

    /// <summary>
    /// Failure callback: the clocking is appended to App.fds and saved, so a later successful
    /// clocking through HandleClock resends it.
    /// </summary>
    public bool HandleClockFail(FailData fd)
    {
        // Handle error
        try
        {
            // Add failed job
            App.fds.Add(fd);

            // Save failed data
            App.mp.SaveFailData();

            // The toast reports that the clocking was saved on the device, not that it was sent.
            ShowToast("Off-line clocking for " + m_szEmployeeFriend + " saved");
            PlaySound();

            // Main page
            App.SetMainPage();
        }
        catch (Exception ex)
        {
            // Show error
            DisplayAlert("Error", ex.Message, "Close");

            // Main page
            App.SetMainPage();
        }
        return (true);
    }

    /// <summary>
    /// Applies the company name and colours, which are parsed as ARGB hex strings, and hides the
    /// controls that the settings don't use.
    /// </summary>
    public void BrandPage()
    {
        // Brand page
        lblCompany.Text = App.mp.m_szName;
        btnLogin.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnLogin.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        if (!bShowDivisions)
        {
            this.lblDivisions.IsVisible = false;
            this.cbDivisions.IsVisible = false;
        }

        // Handle single unit clocking
        if (App.mp.m_szClient == "0")
        {
            this.cbClients.IsVisible = false;
            this.lblClients.IsVisible = false;
        }
        // Handle staff input
        if (App.mp.m_nClockMethod == 1)
        {
            this.tbStaff.IsVisible = false;
            this.lblStaff.IsVisible = false;
        }
        else
        {
            this.cbDepartments.IsVisible = false;
            this.lblDepartments.IsVisible = false;
            this.cbEmployees.IsVisible = false;
            this.lblEmployees.IsVisible = false;
        }
    }

    // Called when back button pressed
    private void Back_Tapped(object sender, EventArgs e)
    {
        // The pop is not awaited, so the camera restart runs straight away.
        Navigation.PopAsync();

        // Restart camera
        App.ip.cameraRestart();
    }

    /// <summary>
    /// Closes the wait popup if one was passed. Clearing wp changes only the local parameter.
    /// </summary>
    private async void PopAllPopupAsync(WaitPopup wp)
    {
        // Pop up open?
        if (wp != null)
        {
            wp.Close();
            wp = null;
        }
    }

    /// <summary>
    /// Clock-outs for one named company go through a customer-specific page, which gets this page
    /// to call back. Everything else goes through the standard path with empty notes.
    /// </summary>
    public async Task LoginTapped(string dirn, string szUnit, string szEmployeeID)
    {
        // Customer-specific page when clocking out
        if ((App.mp.m_szName == "Jallenex") && (App.mp.direction == 1))
        {
            await Navigation.PushAsync(new jallenex(dirn, szUnit, szEmployeeID, this));
        }
        else
        {
            await LoginTappedStandard(dirn, szUnit, szEmployeeID, "");
        }
    }
    /// <summary>
    /// Asks for a high-accuracy fix with a 10 second timeout. With a fix, the request sends
    /// latitude, longitude and the fix time. Without one, or when the location call throws, it
    /// sends " " for the coordinates and the current time as geotime. Every value goes through
    /// App.Encrypt, and szNotes travels as rotaid.
    /// </summary>
    public async Task LoginTappedStandard(string dirn, string szUnit, string szEmployeeID, string szNotes)
    {
        try
        {
            GeolocationRequest req = new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(10));
            Microsoft.Maui.Devices.Sensors.Location location = await Geolocation.GetLocationAsync(req);

            // Get location
            if (location != null)
            {
                // The fix timestamp goes through ToLocalTime and is then formatted like phonetime,
                // as yyyy-MM-dd HH:mm:ss.
                DateTime dt = location.Timestamp.DateTime.ToLocalTime();
                if (bShowDivisions)
                {
                    // Division variant: it adds the text of the selected division item.
                    // Login_Tapped has already required an index above 0.
                    string szRequest = "LocateWithPhotoVerifyAndDivision?phonetime=" +
                    App.Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "&employeeID=" + App.Encrypt(szEmployeeID) +
                    "&clientSensor=" + App.Encrypt(szUnit) + "&direction=" +
                    App.Encrypt(dirn) + "&latitude=" + App.Encrypt(location.Latitude.ToString()) + "&longitude=" +
                    App.Encrypt(location.Longitude.ToString()) + "&geotime=" +
                    App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                    "&rotaid=" + App.Encrypt(szNotes) +
                    "&photo=" + App.Encrypt(App.m_Photo) + "&division=" + App.Encrypt(cbDivisions.Items[cbDivisions.SelectedIndex]);
                    // CallServerFunctionRetry gets HandleClock for replies and HandleClockFail for
                    // failures, with App.messageParent set to this page in the constructor.
                    App.mp.CallServerFunctionRetry(szRequest, false, HandleClock, HandleClockFail, true, App.messageParent);
                }
                else
                {
                    string szRequest = "LocateWithPhotoVerify?phonetime=" +
                    App.Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "&employeeID=" + App.Encrypt(szEmployeeID) +
                    "&clientSensor=" + App.Encrypt(szUnit) + "&direction=" +
                    App.Encrypt(dirn) + "&latitude=" + App.Encrypt(location.Latitude.ToString()) + "&longitude=" +
                    App.Encrypt(location.Longitude.ToString()) + "&geotime=" +
                    App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                    "&rotaid=" + App.Encrypt(szNotes) +
                    "&photo=" + App.Encrypt(App.m_Photo);
                    App.mp.CallServerFunctionRetry(szRequest, false, HandleClock, HandleClockFail, true, App.messageParent);
                }
            }
            else
            {
                // Clock on/off
                DateTime dt = DateTime.Now;

                if ((bShowDivisions))
                {
                    string szRequest = "LocateWithPhotoVerifyAndDivision?phonetime=" +
                    App.Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "&employeeID=" + App.Encrypt(szEmployeeID) +
                    "&clientSensor=" + App.Encrypt(szUnit) + "&direction=" +
                    App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" +
                    App.Encrypt(" ") + "&geotime=" +
                    App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                    "&rotaid=" + App.Encrypt(szNotes) +
                    "&photo=" + App.Encrypt(App.m_Photo) + "&division=" + App.Encrypt(cbDivisions.Items[cbDivisions.SelectedIndex]);
                    App.mp.CallServerFunctionRetry(szRequest, false, HandleClock, HandleClockFail, true, App.messageParent);
                }
                else
                {
                    string szRequest = "LocateWithPhotoVerify?phonetime=" +
                    App.Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "&employeeID=" + App.Encrypt(szEmployeeID) +
                    "&clientSensor=" + App.Encrypt(szUnit) + "&direction=" +
                    App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" +
                    App.Encrypt(" ") + "&geotime=" +
                    App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                    "&rotaid=" + App.Encrypt(szNotes) +
                    "&photo=" + App.Encrypt(App.m_Photo);
                    App.mp.CallServerFunctionRetry(szRequest, false, HandleClock, HandleClockFail, true, App.messageParent);
                }
            }
        }
        catch (Exception)
        {
            // Clock on/off
            DateTime dt = DateTime.Now;

            // The exception fallback sends the same request as the no-fix branch, so the clocking
            // still goes out without a location.
            if ((bShowDivisions))
            {
                string szRequest = "LocateWithPhotoVerifyAndDivision?phonetime=" +
                App.Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "&employeeID=" + App.Encrypt(szEmployeeID) +
                "&clientSensor=" + App.Encrypt(szUnit) + "&direction=" +
                App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" +
                App.Encrypt(" ") + "&geotime=" +
                App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                "&rotaid=" + App.Encrypt(szNotes) + "&photo=" + App.Encrypt(App.m_Photo) + "&division=" + App.Encrypt(cbDivisions.Items[cbDivisions.SelectedIndex]);
                App.mp.CallServerFunctionRetry(szRequest, false, HandleClock, HandleClockFail, true, App.messageParent);
            }
            else
            {
                string szRequest = "LocateWithPhotoVerify?phonetime=" +
                App.Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "&employeeID=" + App.Encrypt(szEmployeeID) +
                "&clientSensor=" + App.Encrypt(szUnit) + "&direction=" +
                App.Encrypt(dirn) + "&latitude=" + App.Encrypt(" ") + "&longitude=" +
                App.Encrypt(" ") + "&geotime=" +
                App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                "&rotaid=" + App.Encrypt(szNotes) +
                "&photo=" + App.Encrypt(App.m_Photo);
                App.mp.CallServerFunctionRetry(szRequest, false, HandleClock, HandleClockFail, true, App.messageParent);
            }
        }
    }

    // Login has been pressed
    private async void Login_Tapped(object sender, EventArgs e)
    {
        // Checks run in this order: site, row format, employee, division. Each failure shows an
        // alert and returns before the button is disabled.
        try
        {
            // Site
            if ((App.mp.m_szClient != "0") && (cbClients.SelectedIndex <= 0))
            {
                await DisplayAlert("Clocking", "Please select a site", "Close");
                return;
            }

            // Check for older version
            foreach (string[] bits in szEmployeeRows)
            {
                // Check size
                if (bits.Length < 5)
                {
                    await DisplayAlert("Upgrade", "An upgrade has taken place. Please refresh employee records", "Close");
                    return;
                }
                break;
            }

            // Employee
            string szOnlineID = "";
            string szEmployeeID = "";
            if (App.mp.m_nClockMethod == 1)
            {
                // Check staff details
                if (cbDepartments.SelectedIndex == 0)
                {
                    await DisplayAlert("Clocking", "Please select a department", "Close");
                    return;
                }
                if (cbEmployees.SelectedIndex == 0)
                {
                    await DisplayAlert("Clocking", "Please select an employee", "Close");
                    return;
                }

                m_szEmployee = cbEmployees.Items[cbEmployees.SelectedIndex];
                // The employee ID comes from the parallel list at the same index as the picker
                // item.
                szEmployeeID = selectedEmployees[cbEmployees.SelectedIndex];

                // Get friendly name
                foreach (string[] bits in szEmployeeRows)
                {
                    if (bits[0] == szEmployeeID)
                    {
                        this.m_szEmployeeFriend = bits[4];
                        szOnlineID = bits[3];
                    }
                }
            }
            else
            {
                // Loop through rows to find staff ID
                // Check for staff ID
                foreach (string[] bits in szEmployeeRows)
                {
                    // The typed text must equal column 3 exactly. The last matching row wins, and
                    // no match leaves szEmployeeID empty.
                    if (bits[3] == this.tbStaff.Text)
                    {
                        szEmployeeID = bits[0];
                        m_szEmployee = bits[1];
                        m_szEmployeeFriend = bits[4];
                        szOnlineID = bits[3];
                    }
                }

                // No employee found
                if (szEmployeeID == "")
                {
                    await DisplayAlert("Clocking", "Employee has not been found. Please refresh employee records", "Close");
                    return;
                }
            }

            // Division
            if ((bShowDivisions) && (cbDivisions.SelectedIndex <= 0))
            {
                await DisplayAlert("Clocking", "Please select a division", "Close");
                return;
            }

            // Get direction
            string szDirn = "In";
            if (App.mp.direction == 1)
            {
                szDirn = "Out";
            }

            // Get client
            string szClient = "1";
            if (App.mp.m_szClient != "0")
            {
                // The site and department are saved only when the site picker is in use, so the
                // constructor can preselect them next time.
                Preferences.Set("Site", cbClients.Items[cbClients.SelectedIndex]);
                szClient = selectedClients[cbClients.SelectedIndex];
                Preferences.Set("Department", cbDepartments.Items[cbDepartments.SelectedIndex]);
            }
            else
            {
                szClient = App.mp.m_szUnit;
            }

            // Disabled before navigating so a second tap can't send a duplicate clocking.
            btnLogin.IsEnabled = false;

            // Handle direction check
            if (App.mp.m_nDirectionCheck == 1)
            {
                // Login confirm
                await Navigation.PushAsync(new clockingconfirm(szOnlineID, szDirn, szClient, szEmployeeID, this, Plugin.Maui.Audio.AudioManager.Current));
            }

            else
            {
                // Login
                await LoginTapped(szDirn, szClient, szEmployeeID);
            }
        }
        catch (Exception ex)
        {
            // Covers failures such as szEmployeeRows not yet loaded or a picker index outside its
            // ID list.
            await this.DisplayAlert("Error", ex.Message, "Close");
        }
    }

    // When the department index has changed
    void cbDepartments_SelectedIndexChanged(System.Object sender, System.EventArgs e)
    {
        // Add employee
        if (App.m_szEmployees != null)
        {
            // Rebuilds the employee picker on every department change, with a placeholder at index
            // 0.
            cbEmployees.Items.Clear();
            cbEmployees.Items.Add("<Select Employee>");
            cbEmployees.SelectedIndex = 0;

            // Resets the parallel ID list so it matches the rebuilt picker.
            selectedEmployees.Clear();
            selectedEmployees.Add("-1");

            // Get rows
            szEmployeeRows = App.mp.getReturnedRows(App.m_szEmployees);

            // Add to combobox
            // The department name itself is the filter key, so employees appear only when their
            // column 2 text matches the picker item exactly.
            string szDept = cbDepartments.Items[cbDepartments.SelectedIndex];
            // When the placeholder department is selected, no row matches its text, so only
            // "<Select Employee>" remains.
            foreach (string[] bits in szEmployeeRows)
            {
                if (szDept == bits[2])
                {
                    cbEmployees.Items.Add(bits[1]);
                    selectedEmployees.Add(bits[0]);
                }
            }
        }
    }
}
