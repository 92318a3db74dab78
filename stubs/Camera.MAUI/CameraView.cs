// Stand-in for the Camera.MAUI package, which no registry here serves: the camera is a device.
// It offers a rear and a front camera and its picture is the image file that the environment
// variable PHONE_CAMERA_IMAGE names (none: no picture).
namespace Camera.MAUI;

public class CameraInfo
{
    public string Name { get; set; } = "";
}

public class CameraView : View
{
    public List<CameraInfo> Cameras { get; } = [new() { Name = "Rear" }, new() { Name = "Front" }];
    public CameraInfo? Camera { get; set; }
    bool m_bStarted;

    public event EventHandler? CamerasLoaded;

    // The cameras are found once the view is shown in a window
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == nameof(Window) && Window != null)
            CamerasLoaded?.Invoke(this, EventArgs.Empty);
    }

    public Task StartCameraAsync()
    {
        m_bStarted = Camera != null;
        return Task.CompletedTask;
    }

    public Task StopCameraAsync()
    {
        m_bStarted = false;
        return Task.CompletedTask;
    }

    public Task<Stream?> TakePhotoAsync()
    {
        string? szFile = Environment.GetEnvironmentVariable("PHONE_CAMERA_IMAGE");
        Stream? photo = m_bStarted && File.Exists(szFile) ? new MemoryStream(File.ReadAllBytes(szFile)) : null;
        return Task.FromResult(photo);
    }

    public override string ToString() => $"{Camera?.Name} camera, turned {Rotation}, {(m_bStarted ? "running" : "stopped")}";
}
