using CommunityToolkit.Maui.Views;

namespace ClockWithPhoto.Views;

// Shown over a page while it waits for the server
public class WaitPopup : Popup
{
    public WaitPopup()
    {
        Content = new Label { Text = "Please wait...", TextColor = Colors.Black, FontSize = 20 };
    }
}
