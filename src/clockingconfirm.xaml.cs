/*
 * Shows a confirmation page for one clocking. The constructor stores the request details, colours
 * the two action buttons and asks the server for clocking information, sending the ID, the current
 * time and the direction, each encrypted. HandleReturnInfo parses the reply, sets the message and
 * may disable one button. Either action button disables both buttons and passes a direction, the
 * unit and the employee back to the parent page's LoginTapped.
 */
using Microsoft.Maui.Controls.Xaml;
using Plugin.Maui.Audio;

namespace ClockWithPhoto.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class clockingconfirm : ContentPage
{
    selectclockoptions m_parent;
    private readonly IAudioManager audioManager;
    DateTime m_dt = DateTime.Now;
    string m_OnlineID = "";
    string m_dirn = "";
    string m_unit = "";
    string m_employeeid = "";
    public clockingconfirm(string OnlineID, string dirn, string unit, string employeeid, selectclockoptions parent, IAudioManager audioManager)
	{
		InitializeComponent();
		App.messageParent = this;

		BrandPage();
		NavigationPage.SetHasNavigationBar(this, false);
		NavigationPage.SetHasBackButton(this, false);
        // Set again here, so the time sent to the server is the moment the page was built.
        m_dt = DateTime.Now;
		m_OnlineID = OnlineID;
		m_dirn = dirn;
		m_unit = unit;
		m_employeeid = employeeid;  
		m_parent = parent;
        this.audioManager = audioManager;
        // A custom in or out colour longer than three characters replaces the brand colour that
        // BrandPage set, and the text colour replaces the black that BrandPage set.
        if (App.mp.m_szincolour.Length > 3)
        {
            btnLogin.BackgroundColor = Color.FromArgb(App.mp.m_szincolour);
            btnLogin.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }
        else
        {
            btnLogin.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btnLogin.TextColor = Color.FromArgb(App.mp.m_szTextColour);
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
       

        // The date is formatted as day/month/year with a 24-hour time before it is encrypted.
        App.mp.CallServerFunctionRetry("GetClockingInformationEx?ID=" + App.Encrypt(OnlineID) + "&date=" + App.Encrypt(m_dt.ToString("dd/MM/yyyy HH:mm")) + "&dirn=" + App.Encrypt(dirn), false, HandleReturnInfo, HandleFail, true, this);
    }
	public bool HandleFail(FailData fd)
	{
		// The alert is not awaited, so true is returned at once.
		this.DisplayAlert("Communications Problem", "Customer server not found", "Close");
		return (true);
	}
	private async void PlaySound()
	{
		// The bell plays only when the sound setting is 1, and the player and the stream are
		// disposed of when playback ends.
		if (App.mp.m_nSound == 1)
		{
            var bell = await FileSystem.OpenAppPackageFileAsync("bell.wav");
            var player = audioManager.CreatePlayer(bell);
            if (player != null)
            {
                player.PlaybackEnded += delegate { player.Dispose(); bell.Dispose(); };
                player.Play();
            }
		}
	}

    /// <summary>
    /// Expects at least three ';;;' markers: the text between the first and second is the message,
    /// and the text between the second and third is the photo flag. For example,
    /// 'x;;;Hello;;;no;;;' with direction In shows Hello and disables the Out button. A reply with
    /// any other shape leaves the page unchanged.
    /// </summary>
    public bool HandleReturnInfo(string szIn)
	{
		if (szIn != null)
		{
			int nIndex = szIn.IndexOf(";;;");
			if (nIndex >= 0)
			{
				int nEnd = szIn.IndexOf(";;;", nIndex + 3);
				if (nEnd >= 0)
				{
					string szMess = szIn.Substring(nIndex + 3, nEnd - nIndex - 3);
					int nPhotoIndex = szIn.IndexOf(";;;", nEnd + 3);
					if (nPhotoIndex >= 0)
					{
						string szNoPhoto = szIn.Substring(nEnd + 3, nPhotoIndex - nEnd - 3);
						if (szNoPhoto == "no")
						{
							lblMessage.Text = szMess;
							if(m_dirn == "Out" || m_dirn == "Departed")
							{
								btnLogin.IsEnabled = false;
							}
							else
							{
								btnOut.IsEnabled = false;
							}
						}
						else
						{
							PlaySound();
							lblMessage.Text = szMess;
						}
					}
				}
			}
		}
		return (true);
	}
    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        btnLogin.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnOut.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnLogin.TextColor = Colors.Black;
        btnOut.TextColor = Colors.Black;
        btnBack.TextColor = Colors.Black;
    }
    private void Back_Tapped(object sender, EventArgs e)
    {
        App.SetMainPage();
    }
    private void Login_Tapped(object sender, EventArgs e)
	{
		// Both buttons are disabled first, so a second tap cannot send another clocking.
		btnLogin.IsEnabled = false;
		btnOut.IsEnabled = false;
		// The directions In and Out send In, and any other direction sends Arrived.
		if(m_dirn == "In" || m_dirn == "Out")
		{
			m_parent.LoginTapped("In", m_unit, m_employeeid);
        }
		else
		{
            m_parent.LoginTapped("Arrived", m_unit, m_employeeid);
        }
    }

    private void btnOut_Clicked(object sender, EventArgs e)
    {
        btnLogin.IsEnabled = false;
        btnOut.IsEnabled = false;
        // The directions In and Out send Out, and any other direction sends Departed.
        if (m_dirn == "In" || m_dirn == "Out")
        {
            m_parent.LoginTapped("Out", m_unit, m_employeeid);
        }
        else
        {
            m_parent.LoginTapped("Departed", m_unit, m_employeeid);
        }
    }
}
