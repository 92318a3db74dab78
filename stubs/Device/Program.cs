// Stand-in phone: starts the app, shows the page in front and takes typed commands on it.
using Device;

Phone.Start();
Console.Write(Phone.Show());
string? szLine;
while ((szLine = Console.ReadLine()) != null && szLine.Trim() != "quit")
{
    if (szLine.Trim() == "")
        continue;
    try
    {
        Phone.Do(szLine);
        // Give the app's work a moment before the page is shown again
        Thread.Sleep(500);
        Console.Write(Phone.Show());
    }
    catch (Exception ex)
    {
        Console.WriteLine("Error: " + ex.Message);
    }
}
