namespace ClockWithPhoto.Tests;

public class EnrolTests : AppTest
{
    [Fact]
    public void EnrolFromSelectEmployeeSendsThePhotoForThatEmployee()
    {
        StartApp(new() { ["Employees"] = "101|Ann Smith|Cleaning|1001|Ann;;;201|Cara Brown|Security|2001|Cara;;;", ["FaceRecognition"] = "1" });
        // As Enrol does once the PIN is right
        App.ip.Navigation.PushAsync(new selectemployee());
        App.ip.EnableButtons(1);
        Until(() => Phone.Front() is selectemployee, "the employee choice");

        Do("tap btnLogin");
        Thread.Sleep(300);
        Assert.IsType<selectemployee>(Phone.Front());
        Do("pick cbDepartments 2", "pick cbEmployees 1", "tap btnLogin");
        Until(() => Phone.Front() is Main, "the main page");
        Do("tap btnOK");

        Until(() => File.Exists(Path.Combine(m_szStore, "enrol", "201.jpg")), "the enrolment photo");
        Until(() => Find<Label>("lblInfo").Text == "Photo enrolled for Cara Brown", "the server's answer");
        Assert.False(Find<Button>("btnOK").IsVisible);
        Do("tap btnCancel");
        Assert.True(Find<Button>("btnIn").IsVisible);
    }
}
