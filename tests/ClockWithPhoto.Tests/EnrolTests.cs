/*
 * Enrols a face photo: with FaceRecognition on, btnEnrol asks for the PIN through the answer
 * command, a wrong one gives an alert and leaves the main page, and the right one opens the
 * employee choice, after which btnOK on the main page sends the photo that the server stores as
 * enrol/EMPLOYEEID.jpg.
 */
namespace ClockWithPhoto.Tests;

public class EnrolTests : AppTest
{
    [Fact]
    public void EnrolAsksThePINThenSendsThePhotoForThePickedEmployee()
    {
        StartApp(new() { ["FaceRecognition"] = "1", ["PIN"] = "4321" });
        Do("tap btnEnrol", "answer 1111");
        Until(() => Phone.Alerts.Count == 1, "the alert");
        Assert.Equal(["Error: Incorrect PIN [Close]"], Phone.Alerts);
        Assert.IsType<Main>(Phone.Front());
        Assert.True(Find<Button>("btnIn").IsVisible);

        // No staff list yet: both pickers are empty
        Do("tap btnEnrol", "answer 4321");
        Until(() => Phone.Front() is selectemployee, "the employee choice");
        Do("tap btnLogin");
        Until(() => Phone.Alerts.Count == 2, "the alert");
        Assert.Equal("Clocking: Please select a department [Close]", Phone.Alerts[1]);
        Assert.IsType<selectemployee>(Phone.Front());

        StartApp(new() { ["Employees"] = "101|Ann Smith|Cleaning|1001|Ann;;;201|Cara Brown|Security|2001|Cara;;;" });
        Do("tap btnEnrol", "answer 4321");
        Until(() => Phone.Front() is selectemployee, "the employee choice");
        // Department 2 is Security and employee 1 Cara Brown, whose ID 201 names the file.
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
