/*
 * Checks how saved preferences shape the main page at start, and how the settings page saves
 * values, shows them again after a restart and discards them on cancel.
 */
using Camera.MAUI;
using Microsoft.Maui.Graphics;

namespace ClockWithPhoto.Tests;

public class StartAndSettingsTests : AppTest
{
    [Fact]
    public void StartShowsClockButtonsInSavedColoursAndEnrolOnlyWithFaceRecognition()
    {
        // The clock-in button takes InColour while clock-out keeps the general Colour.
        StartApp(new() { ["Colour"] = "#336699", ["TextColour"] = "#FFFFFF", ["InColour"] = "#2E8B57", ["FaceRecognition"] = "0" });

        Assert.IsType<Main>(Phone.Front());
        Assert.Equal("Clock In", Find<Button>("btnIn").Text);
        Assert.Equal("Clock Out", Find<Button>("btnOut").Text);
        Assert.Equal(Color.FromArgb("#2E8B57"), Find<Button>("btnIn").BackgroundColor);
        Assert.Equal(Color.FromArgb("#336699"), Find<Button>("btnOut").BackgroundColor);
        Assert.Equal(Color.FromArgb("#FFFFFF"), Find<Button>("btnOut").TextColor);
        Assert.False(Find<Button>("btnEnrol").IsVisible);

        // StartApp merges into the saved settings, so only FaceRecognition changes here.
        StartApp(new() { ["FaceRecognition"] = "1" });
        Assert.True(Find<Button>("btnEnrol").IsVisible);
    }

    [Fact]
    public void SettingsAreKeptAndShownAfterRestartAndCancelChangesNothing()
    {
        StartApp();
        // Camera index 0 is expected to give m_szFrontBack "1" and the front camera, display index
        // 1 a view turned 90 degrees, and btnBack to save all the values.
        Do("tab 1", "tap btnSettings", "type tbIP 10.1.2.3:8080", "type tbProduct 42", "type tbUnit 7",
           "pick cbCamera 0", "pick cbDisplay 1", "pick cbImage 3", "type tbPIN 9999", "tap btnBack");

        Until(() => Phone.Front() is Main, "the main page");
        Assert.Equal("10.1.2.3:8080", App.mp.m_szServer);
        Assert.Equal(42, App.mp.m_nProject);
        Assert.Equal("7", App.mp.m_szUnit);
        Assert.Equal("1", App.mp.m_szFrontBack);
        Assert.Equal(1, App.mp.m_nDisplay);
        Assert.Equal(3, App.mp.m_nImage);
        Assert.Equal("9999", Preferences.Get("PIN", ""));
        // The camera view takes the front camera and the display turn
        CameraView camera = App.ip.cameraView;
        Assert.Equal("Front", camera.Camera!.Name);
        Assert.Equal(90, camera.Rotation);

        // After a restart the page must show the saved values back in its controls.
        StartApp();
        Do("tab 1", "tap btnSettings");
        Assert.Equal("10.1.2.3:8080", Find<Entry>("tbIP").Text);
        Assert.Equal("42", Find<Entry>("tbProduct").Text);
        Assert.Equal("7", Find<Entry>("tbUnit").Text);
        Assert.Equal(0, Find<Picker>("cbCamera").SelectedIndex);
        Assert.Equal(1, Find<Picker>("cbDisplay").SelectedIndex);
        Assert.Equal(3, Find<Picker>("cbImage").SelectedIndex);
        Assert.Equal("9999", Find<Entry>("tbPIN").Text);

        // btnCancel drops the typed address and the picked image, leaving both the running values
        // and the saved IPAddress as they were.
        Do("type tbIP 1.1.1.1", "pick cbImage 0", "tap btnCancel");
        Until(() => Phone.Front() is Main, "the main page");
        Assert.Equal("10.1.2.3:8080", App.mp.m_szServer);
        Assert.Equal(3, App.mp.m_nImage);
        Assert.Equal("10.1.2.3:8080", Preferences.Get("IPAddress", ""));
    }
}
