/*
 * Shows a settings page that fills its text boxes and pickers from the shared App.mp values when
 * built, and puts colours from App.mp on its label and buttons. Tapping Back writes the edits to
 * App.mp and to Preferences, then restarts the camera through App.ip. Cancel leaves without saving
 * anything.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace ClockWithPhoto.Views;

public partial class settings : ContentPage
{
    // Class objects (public)
    public static settings m_this;

    // Methods

    public settings()
    {
        InitializeComponent();

        // Each new page replaces the reference held in this static field.
        m_this = this;

        BrandPage();

        tbIP.Text = App.mp.m_szServer;
        tbProduct.Text = App.mp.m_nProject.ToString();
        tbPIN.Text = App.mp.m_szPIN;
        tbUnit.Text = App.mp.m_szUnit;

        cbCamera.Items.Add("Front");
        cbCamera.Items.Add("Rear");
        // A stored "1" selects Front at index 0, and any other value selects Rear at index 1.
        if (App.mp.Int32Parse(App.mp.m_szFrontBack) == 1)
        {
            cbCamera.SelectedIndex = 0;
        }
        else
        {
            cbCamera.SelectedIndex = 1;
        }

        cbImage.Items.Add("0");
        cbImage.Items.Add("90");
        cbImage.Items.Add("180");
        cbImage.Items.Add("270");
        // The stored value is a list index, not degrees: for example, 2 selects "180".
        cbImage.SelectedIndex = App.mp.m_nImage;

        cbDisplay.Items.Add("0");
        cbDisplay.Items.Add("90");
        cbDisplay.Items.Add("180");
        cbDisplay.Items.Add("270");
        cbDisplay.SelectedIndex = App.mp.m_nDisplay;

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;

        // The colours are strings taken from App.mp.
        btnCancel.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnCancel.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);
    }

    private void Back_Tapped(
        object sender,
        EventArgs e
    )
    {
        // Update unique ID
        App.mp.CreateUniqueIdentifier();

        // Back to main menu
        Navigation.PopToRootAsync();

        // PopToRootAsync is not awaited, so these values are stored while the pop is still
        // running.
        App.mp.m_szServer = tbIP.Text;
        App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
        App.mp.m_szUnit = tbUnit.Text;
        App.mp.m_szPIN = tbPIN.Text;

        Preferences.Set("IPAddress", App.mp.m_szServer);
        // Preferences keeps the raw text of the box, while App.mp keeps the parsed number.
        Preferences.Set("Project", tbProduct.Text);
        Preferences.Set("PIN", tbPIN.Text);
        Preferences.Set("Unit", tbUnit.Text);

        App.mp.m_nImage = cbImage.SelectedIndex;
        Preferences.Set("ImagePhoto", cbImage.SelectedIndex.ToString());

        App.mp.m_nDisplay = cbDisplay.SelectedIndex;
        Preferences.Set("Display", cbDisplay.SelectedIndex.ToString());

        // This mirrors the constructor: Rear (index 1) stores "0", and Front stores "1".
        if (cbCamera.SelectedIndex == 1)
        {
            App.mp.m_szFrontBack = "0";
        }
        else
        {
            App.mp.m_szFrontBack = "1";
        }

        Preferences.Set("FrontBack", App.mp.m_szFrontBack);

        // The camera takes the new display turn and camera
        App.ip.cameraRestart();
    }

    private void Cancel_Tapped(
        object sender,
        EventArgs e
    )
    {
        // Edits on the page are dropped, and App.mp and Preferences keep their earlier values.
        Navigation.PopToRootAsync();
    }
}
