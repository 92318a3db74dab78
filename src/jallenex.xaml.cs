/*
 * Collects notes for a clocking. The page hides its navigation bar and back button, so it is left
 * only through its two buttons. Login passes the stored direction, unit, employee and notes to the
 * parent's LoginTappedStandard, and Back returns to the clocking page.
 */
namespace ClockWithPhoto.Views;

// Notes taken on clocking out, sent with the clocking
public partial class jallenex : ContentPage
{
    selectclockoptions m_parent;
    string m_dirn;
    string m_unit;
    string m_employeeid;

    public jallenex(string dirn, string unit, string employeeid, selectclockoptions parent)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        m_dirn = dirn;
        m_unit = unit;
        m_employeeid = employeeid;
        m_parent = parent;

        lblCompany.Text = App.mp.m_szName;
        foreach (Button btn in new[] { btnLogin, btnBack })
        {
            btn.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btn.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }
    }

    private async void Login_Tapped(object sender, EventArgs e)
    {
        // Only one clocking is sent
        btnLogin.IsEnabled = false;
        // A null notes text is sent as an empty string.
        await m_parent.LoginTappedStandard(m_dirn, m_unit, m_employeeid, tbNotes.Text ?? "");
    }

    private void Back_Tapped(object sender, EventArgs e)
    {
        // Pops the navigation to its root and restarts the camera, which drops this page and the
        // options page under it.
        App.SetMainPage();
    }
}
