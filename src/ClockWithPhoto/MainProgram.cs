using System.Net;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using ClockWithPhoto.Views;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;
using SkiaSharp;

namespace ClockWithPhoto
{
    /// <summary>
    /// The settings, the customer server calls, the clocking photo and the off-line clockings.
    /// </summary>
    public class MainProgram
    {
        // Where the customer server's functions are, below its address
        const string m_szServicePath = "ClockingService/Service.asmx";

        // Settings (see App for their saved names)
        public string m_szServer = "";
        public int m_nProject = 0;
        public int m_nTimeOut = 0;
        public int m_nMethod = 0;
        public string m_szName = "";
        public string m_szColour = "";
        public string m_szImage = "";
        public string m_szPIN = "";
        public string m_szFrontBack = "";
        public int m_nClockMethod = 0;
        public string m_szClient = "";
        public string m_szTextColour = "";
        public string m_szincolour = "";
        public string m_szoutcolour = "";
        public string m_szFace = "";
        public int m_nGeoTimeOut = 0;
        public int m_nSound = 0;
        public int m_nDirectionCheck = 0;
        public string m_szUnit = "";
        public int m_nImage = 0;
        public int m_nDisplay = 0;
        public string m_szID = "";

        // 0 clock in, 1 clock out, 11 enrol the employee enrolID
        public int direction = 0;
        public string enrolID = "";

        // Text that is not a number counts as 0
        public int Int32Parse(string szIn)
        {
            int n;
            return int.TryParse(szIn, out n) ? n : 0;
        }

        public byte[] StringToAscii(string szIn)
        {
            return Encoding.ASCII.GetBytes(szIn);
        }

        // Rows end with ";;;" and their columns are separated by "|"; empty rows are dropped
        public string[][] getReturnedRows(string szIn)
        {
            return szIn.Split(";;;", StringSplitOptions.RemoveEmptyEntries).Select(szRow => szRow.Split('|')).ToArray();
        }

        // The tablet's identity in each clocking's appid, made once and kept
        public void CreateUniqueIdentifier()
        {
            if (App.m_szUnique == "")
            {
                App.m_szUnique = Guid.NewGuid().ToString();
                Preferences.Set("Unique", App.m_szUnique);
            }
            m_szID = Environment.MachineName;
            Preferences.Set("ID", m_szID);
        }

        // ======================================================
        // Calls a customer server function, "Name?query": the query is posted to
        // http://server/service/Name. The reply text goes to onReturn; when the server can't be
        // reached or answers with an error, the call and the error go to onFail.
        // ======================================================
        public async Task CallServerFunctionRetry(string szFunction, bool bRetry, Func<string, bool> onReturn, Func<FailData, bool> onFail, bool bShowWait, Page page)
        {
            WaitPopup wp = null;
            if (bShowWait && page != null)
            {
                wp = new WaitPopup();
                page.ShowPopupAsync(wp);
            }

            int nIndex = szFunction.IndexOf('?');
            string szName = nIndex == -1 ? szFunction : szFunction.Substring(0, nIndex);
            string szValues = nIndex == -1 ? "" : szFunction.Substring(nIndex + 1);

            string szReply = null;
            FailData fd = new FailData { function = szFunction };
            // A retried call is tried a second time before it fails
            for (int nTry = 0; szReply == null && nTry < (bRetry ? 2 : 1); nTry++)
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + m_szServer + "/" + m_szServicePath + "/" + szName);
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                    httpWebRequest.Method = "POST";
                    httpWebRequest.Timeout = m_nTimeOut;

                    byte[] bytes = StringToAscii(szValues);
                    using (var os = await httpWebRequest.GetRequestStreamAsync())
                        os.Write(bytes, 0, bytes.Length);

                    using (var response = (HttpWebResponse)await httpWebRequest.GetResponseAsync())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The text comes inside an XML string element
                        szReply = XElement.Parse(await reader.ReadToEndAsync()).Value;
                    }
                }
                catch (Exception ex)
                {
                    fd.error = ex.Message;
                }
            }

            if (wp != null)
                wp.Close();

            if (szReply != null)
                onReturn(szReply);
            else
                onFail(fd);
        }

        // ======================================================
        // Clock In, Clock Out and Enrol: takes the photo, turned as set. A clocking goes on to
        // the clocking options; an enrolment (direction 11) sends the photo for enrolID.
        // ======================================================
        public async void ClockIn()
        {
            try
            {
                App.m_Photo = "";
                using (Stream photo = await App.ip.cameraView.TakePhotoAsync())
                {
                    if (photo != null)
                        App.m_Photo = Convert.ToBase64String(TurnPhoto(photo));
                }

                if (direction == 11)
                {
                    await CallServerFunctionRetry("EnrolEmployee?employeeID=" + App.Encrypt(enrolID) + "&photo=" + App.Encrypt(App.m_Photo), false, HandleEnrol, HandleEnrolFail, true, App.ip);
                }
                else
                {
                    await App.ip.Navigation.PushAsync(new selectclockoptions(AudioManager.Current));
                }
            }
            catch (Exception ex)
            {
                await App.ip.DisplayAlert("Error", ex.Message, "Close");
            }
        }

        // Turns the photo by the Turn Final Image setting, a quarter turn clockwise a step
        byte[] TurnPhoto(Stream photo)
        {
            using SKBitmap bitmap = SKBitmap.Decode(photo);
            bool bSideways = m_nImage % 2 == 1;
            using SKBitmap turned = new SKBitmap(bSideways ? bitmap.Height : bitmap.Width, bSideways ? bitmap.Width : bitmap.Height);
            using (SKCanvas canvas = new SKCanvas(turned))
            {
                canvas.Translate(turned.Width / 2f, turned.Height / 2f);
                canvas.RotateDegrees(90 * m_nImage);
                canvas.Translate(-bitmap.Width / 2f, -bitmap.Height / 2f);
                canvas.DrawBitmap(bitmap, 0, 0);
            }
            using SKData data = turned.Encode(SKEncodedImageFormat.Jpeg, 90);
            return data.ToArray();
        }

        bool HandleEnrol(string szIn)
        {
            App.ip.SetText(szIn);
            App.ip.EnableButtons(2);
            return true;
        }

        bool HandleEnrolFail(FailData fd)
        {
            App.ip.SetText("Enrollment not sent: " + fd.error);
            return true;
        }

        // ======================================================
        // Staff, sites and divisions from the customer server, kept for the next start
        // ======================================================
        public async Task LoadStaffLists(Page page)
        {
            if (await LoadList("GetEmployees", "Employees", szIn => App.m_szEmployees = szIn, page) &&
                await LoadList("GetSites", "Sites", szIn => App.m_szSites = szIn, page))
            {
                await LoadList("GetDivisions", "Divisions", szIn => App.m_szDivisions = szIn, page);
            }
        }

        async Task<bool> LoadList(string szFunction, string szKey, Action<string> keep, Page page)
        {
            bool bLoaded = false;
            await CallServerFunctionRetry(szFunction, false, szIn =>
            {
                keep(szIn);
                Preferences.Set(szKey, szIn);
                return bLoaded = true;
            }, fd =>
            {
                page.DisplayAlert("Communications Problem", "Customer server not found", "Close");
                return true;
            }, true, page);
            return bLoaded;
        }

        // ======================================================
        // Off-line clockings, kept in a file until the server accepts them
        // ======================================================
        string FailDataFile => Path.Combine(FileSystem.AppDataDirectory, "FailData.xml");

        public void SaveFailData()
        {
            using (var stream = File.Create(FailDataFile))
                new XmlSerializer(typeof(List<FailData>)).Serialize(stream, App.fds);
        }

        public void LoadFailData()
        {
            App.fds = new List<FailData>();
            if (File.Exists(FailDataFile))
            {
                using (var stream = File.OpenRead(FailDataFile))
                    App.fds = (List<FailData>)new XmlSerializer(typeof(List<FailData>)).Deserialize(stream);
            }
        }

        // Each saved clocking is sent again; those the server accepts are taken out
        public async void SendFailData()
        {
            foreach (FailData fd in App.fds.ToList())
            {
                await CallServerFunctionRetry(fd.function, false, szIn =>
                {
                    if (szIn.StartsWith("OK"))
                    {
                        App.fds.Remove(fd);
                        SaveFailData();
                    }
                    return true;
                }, failed => true, false, null);
            }
        }
    }
}
