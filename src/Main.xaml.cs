using Camera.MAUI;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ClockWithPhoto.Views;

public partial class Main : ContentPage
{
    /// <summary>
    /// Static handle to the most recently constructed page, assigned in the constructor.
    /// </summary>
    public static Main mn = null;
	/// <summary>
	/// Screen width in device-independent units, recomputed on each cameraRestart and applied to
	/// the camera view.
	/// </summary>
	public double m_width;
	public double m_height;
	public Main()
	{
        InitializeComponent();

        // BrandPage runs after InitializeComponent because it reads and moves the named controls
        // from the XAML, which are only created there.
        BrandPage();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        mn = this;

        // The same instance is also stored in App.ip, which Enrol and btnCancel_Clicked use to
        // reach cameraRestart.
        App.ip = this;
    }

    public void BrandPage()
    {
        // A configured in colour is used only when its string is longer than three characters;
        // otherwise the button falls back to the shared m_szColour.
        if (App.mp.m_szincolour.Length > 3)
        {
            btnIn.BackgroundColor = Color.FromArgb(App.mp.m_szincolour);
            btnIn.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }
        else
        {
            btnIn.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btnIn.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }

        if (App.mp.m_szoutcolour.Length > 3)
        {
            btnOut.BackgroundColor = Color.FromArgb(App.mp.m_szoutcolour);
            btnOut.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }
        else
        {
            btnOut.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btnOut.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }

        btnEnrol.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnEnrol.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        btnOK.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnOK.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        btnCancel.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnCancel.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        // When m_szFace is not "1", the enrol button is hidden and In and Out each span three
        // columns (0 to 2 and 3 to 5). Otherwise each spans two (0 to 1 and 2 to 3), leaving room
        // for enrol. Each button is removed and re-added before its grid position is set.
        if (App.mp.m_szFace != "1")
        {
            btnEnrol.IsVisible = false;
            MainGrid.Children.Remove(btnIn);
            MainGrid.Children.Add(btnIn);
            MainGrid.SetColumn(btnIn, 0);
            MainGrid.SetRow(btnIn, 0);
            MainGrid.SetColumnSpan(btnIn, 3);
            MainGrid.SetRowSpan(btnIn, 1);
            MainGrid.Children.Remove(btnOut);
            MainGrid.Children.Add(btnOut);
            MainGrid.SetColumn(btnOut, 3);
            MainGrid.SetRow(btnOut, 0);
            MainGrid.SetColumnSpan(btnOut, 3);
            MainGrid.SetRowSpan(btnOut, 1);

        }
        else
        {
            btnEnrol.IsVisible = true;
            MainGrid.Children.Remove(btnIn);
            MainGrid.Children.Add(btnIn);
            MainGrid.SetColumn(btnIn, 0);
            MainGrid.SetRow(btnIn, 0);
            MainGrid.SetColumnSpan(btnIn, 2);
            MainGrid.SetRowSpan(btnIn, 1);
            MainGrid.Children.Remove(btnOut);
            MainGrid.Children.Add(btnOut);
            MainGrid.SetColumn(btnOut, 2);
            MainGrid.SetRow(btnOut, 0);
            MainGrid.SetColumnSpan(btnOut, 2);
            MainGrid.SetRowSpan(btnOut, 1);
        }
    }

    private async void btnIn_Clicked(object sender, EventArgs e)
    {
        try
        {
            // direction must be assigned before ClockIn runs, because the same ClockIn call serves
            // In (0), Out (1) and the OK button after Enrol sets 11.
            App.mp.direction = 0;
            App.mp.ClockIn();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "Close");
        }
    }

    private async void btnOut_Clicked(object sender, EventArgs e)
    {
        try
        {
            App.mp.direction = 1;
            App.mp.ClockIn();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "Close");

        }
    }

    private async void btnEnrol_Clicked(object sender, EventArgs e)
    {
        // A cancelled prompt returns null, which fails the comparison unless the stored PIN is
        // itself null.
        string result = await DisplayPromptAsync("PIN", "Please enter the customer secure PIN", "OK", "Cancel", null, -1, Keyboard.Numeric);
        if (result != App.mp.m_szPIN)
        {
            await DisplayAlert("Error", "Incorrect PIN", "Close");
            return;
        }

        // The PIN is saved only after it matches m_szPIN.
        Preferences.Set("SavedPIN", result);


        // After the employee page is pushed, the first tab is selected and the page switches to
        // OK/Cancel mode.
        await Navigation.PushAsync(new selectemployee());
        (Application.Current.MainPage as TabbedPage).SelectedItem = 0;
        EnableButtons(1);
    }

    /// <summary>
    /// Mode 0 shows the clocking buttons, mode 1 shows OK, Cancel and the info label, and mode 2
    /// shows only Cancel and the label. Any other value leaves visibility unchanged.
    /// </summary>
    public void EnableButtons(int enrol)
    {
        if (enrol == 0)
        {
            btnIn.IsVisible = true;
            btnOut.IsVisible = true;
            btnEnrol.IsVisible = true;
            btnOK.IsVisible = false;
            btnCancel.IsVisible = false;
            lblInfo.IsVisible = false;
        }
        else if (enrol == 1)
        {
            btnIn.IsVisible = false;
            btnOut.IsVisible = false;
            btnEnrol.IsVisible = false;
            btnOK.IsVisible = true;
            btnCancel.IsVisible = true;
            lblInfo.IsVisible = true;
        }
        else if (enrol == 2)
        {
            btnIn.IsVisible = false;
            btnOut.IsVisible = false;
            btnEnrol.IsVisible = false;
            btnOK.IsVisible = false;
            btnCancel.IsVisible = true;
            lblInfo.IsVisible = true;
        }
    }


    public void SetText(string txt)
    {
        lblInfo.Text = txt;
    }

    /// <summary>
    /// Stores the chosen ID and sets direction to 11 before prompting, so the next OK tap passes
    /// both to ClockIn.
    /// </summary>
    public async void Enrol(string szID)
    {
        App.ip.cameraRestart();
        App.mp.enrolID = szID;
        App.mp.direction = 11;
        SetText("Please photograph the subject from slightly up and to the left and tap OK.");
    }

    private async void btnOK_Clicked(object sender, EventArgs e)
    {
        // OK adds no state of its own; it relies on the direction and enrolID that Enrol set.
        App.mp.ClockIn();
    }

    private void btnCancel_Clicked(object sender, EventArgs e)
    {
        // Cancel restarts the camera and returns the buttons to mode 0.
        App.ip.cameraRestart();
        SetText("Enrollment not completed");
        EnableButtons(0);
    }

    public void cameraRestart()
    {
        int camIndex = 0; // need to pic front or back - default should be back however may be only front

        if (App.mp.m_szFrontBack == "1") // Front camera
        {
            camIndex = 1;
        }

        // Clamps the index to the last available camera. For example, a front request (1) on a
        // device with one camera falls back to 0, and with no cameras the index becomes -1.
        if (cameraView.Cameras.Count <= camIndex)
        {
            camIndex = cameraView.Cameras.Count - 1;
        }

        // With no cameras, the method returns before touching rotation, size or the preview.
        if (camIndex < 0)
        {
            return;
        }

        cameraView.Camera = cameraView.Cameras[camIndex];

        // m_nDisplay values 0 to 3 map to quarter turns; any other value keeps the previous
        // rotation.
        switch (App.mp.m_nDisplay)
        {
            case 0:
                cameraView.Rotation = 0;
                break;

            case 1:
                cameraView.Rotation = 90;
                break;

            case 2:
                cameraView.Rotation = 180;
                break;

            case 3:
                cameraView.Rotation = 270;
                break;
        }

        var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
        // Pixels divided by density give device-independent units, e.g. 1080 px at density 2.625
        // gives about 411.4.
        m_width = mainDisplayInfo.Width / mainDisplayInfo.Density;
        m_height = mainDisplayInfo.Height / mainDisplayInfo.Density;

        cameraView.WidthRequest = m_width;
        cameraView.HeightRequest = m_height;

        // The preview is stopped and started again on the main thread so the newly selected
        // camera, rotation and size take effect.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await cameraView.StopCameraAsync();
            await cameraView.StartCameraAsync();
        });
    }

    private void cameraView_CamerasLoaded(object sender, EventArgs e)
    {
        // Runs the same camera selection when the CamerasLoaded event fires.
        cameraRestart();
    }


}
