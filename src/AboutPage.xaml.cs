/*
 * Shows the company name and tints the three buttons with the saved branding colours. Settings and
 * Import push their page onto the clocking page's navigation, then switch to the first tab so that
 * page shows. Refresh reloads the lists from the server, with this page hosting the wait popup and
 * any alert.
 */
namespace ClockWithPhoto.Views;

public partial class AboutPage : ContentPage
{
    public static AboutPage ap = null;

    public AboutPage()
    {
        InitializeComponent();
        BrandPage();
        // Later code can reach this page through the static ap, which holds the last one built.
        ap = this;
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        foreach (Button btn in new[] { btnSettings, btnImport, btnRefresh })
        {
            btn.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btn.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }
    }

    // Settings and import open over the clocking page, which they return to
    private void Settings_Tapped(object sender, EventArgs e)
    {
        ShowOnMain(new settings());
    }

    private void Import_Tapped(object sender, EventArgs e)
    {
        ShowOnMain(new import());
    }

    private void ShowOnMain(Page page)
    {
        App.ip.Navigation.PushAsync(page);
        // The cast relies on App setting MainPage to a TabbedPage whose first child wraps the
        // clocking page.
        TabbedPage tabs = (TabbedPage)Application.Current.MainPage;
        tabs.CurrentPage = tabs.Children[0];
    }

    // Reload the staff, site and division lists
    private async void Refresh_Tapped(object sender, EventArgs e)
    {
        await App.mp.LoadStaffLists(this);
    }
}
