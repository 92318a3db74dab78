/*
 * A customer-setup import page: the user enters a customer ID and submits it either by finishing
 * the entry or by tapping Save. CallServerFunctionRetry posts the ID to a registration web service
 * and cuts out the text between the first two ";;;" markers in the reply. It then hands that text
 * to HandleReturn, or calls HandleFail when the reply cannot be used or the request throws.
 * HandleReturn splits the text into rows with App.mp.getReturnedRows and passes selected columns
 * of the first row to ForceSettings. ForceSettings writes each setting both to the shared App.mp
 * fields and to persistent Preferences, then rebrands the open pages from those fields.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;

namespace ClockWithPhoto.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class import : ContentPage
    {
        public import()
        {
            // BrandPage must run after this call, because the labels and buttons it colours are
            // only created by InitializeComponent.
            InitializeComponent();

            BrandPage();

            // Hide navigation bar and back
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            // Add an event handlder
            tbID.Completed += delegate {
                // Unlike Save_Tapped, this path disables the entry while the request runs;
                // HandleFail re-enables it, and HandleReturn closes the page instead.
                App.mp.CreateUniqueIdentifier();
                tbID.IsEnabled = false;

                // Now get the customers ID
                String szID = "";
                // A null entry text is sent as an empty ID rather than skipped, so the server
                // still gets a request.
                if (tbID.Text != null)
                    szID = tbID.Text.Trim();
                CallServerFunctionRetry(szID);
            };
        }

        /// <summary>
        /// Reads the company name and the hex colour strings held in App.mp, so it must be rerun
        /// after those fields change, as ForceSettings does.
        /// </summary>
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;

            // Background Colour
            btnSave.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            // Text Colour
            btnSave.TextColor = Color.FromArgb(App.mp.m_szTextColour);

            // Background Colour
            btnCancel.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            // Text Colour
            btnCancel.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        }

        // ===============================================
        // Button Click
        // ===============================================
        // User has completed form and click save
        void Save_Tapped(object sender, EventArgs e)
        {
            // Create the guid
            App.mp.CreateUniqueIdentifier();

            // Now get the customers ID
            String szID = "";
            if (tbID.Text != null)
                szID = tbID.Text.Trim();
            CallServerFunctionRetry(szID);
        }

        void Cancel_Tapped(object sender, EventArgs e)
        {
            // Leaves the page without touching any setting.
            Navigation.PopAsync();
        }

        // ======================================================
        // Function Fail
        // This is called by CallServerFunctionRetry() when it fails
        // ======================================================
        public bool HandleFail()
        {
            // Response popup
            DisplayAlert("Communications Problem", "Customer server not found", "Close");
            // Only the failure path re-enables the entry, so the user can correct the ID and try
            // again on the same page.
            tbID.IsEnabled = true;

            return true;
        }

        // ============================================================
        // Function Return
        // This function is called by CallServerFunctionRetry() when a 
        // response is made
        // ============================================================
        public bool HandleReturn(String szIn)
        {
            // Has a response been received
            if (szIn != null)
            {
                // The text arrives without its closing ";;;" because CallServerFunctionRetry cuts
                // it off, so the marker is added back before getReturnedRows splits it into rows
                // of columns.
                String[][] result = App.mp.getReturnedRows(szIn + ";;;");

                // Response
                if (result.Length == 0 || szIn == "")
                {
                    // An empty reply also lands here, for example when the server sent an opening
                    // ";;;" but no closing one.
                    DisplayAlert("Customer ID", "This customer ID is not recognised", "Close");
                }
                else // now save everything in the settings
                {
                    // If the first row has fewer than 41 columns, indexing throws before
                    // ForceSettings starts, because arguments are evaluated first. No setting is
                    // written and the catch shows the exception text.
                    try
                    {
                        // Only 18 columns are used, and not in column order: for example column 22
                        // becomes the text colour and column 40 becomes the geo timeout. Columns
                        // such as 8, 9, 14 and 15 are ignored.
                        ForceSettings(result[0][0], // IP Address
                        result[0][1], // Project
                        result[0][2], // getTimeout
                        result[0][3], // Method
                        result[0][4], // Name
                        result[0][5], // Colour
                        result[0][6], // Image
                        result[0][10], // PIN
                        result[0][11], // FrontBack
                        result[0][16], // ClientID
                        result[0][17], // Employee Clocking Method
                        result[0][22],  // Employee Clocking Text colour
                        result[0][12],  // Clock In Colour
                        result[0][13],   // Clock Out Colour
                        result[0][7],    // Face
                        result[0][20],   // Sound
                        result[0][21],   // direction check
                        result[0][40]); // georadius

                        DisplayAlert("Customer ID", "Customer settings imported successfully", "Close");
                    }
                    catch (Exception ex)
                    {
                        DisplayAlert("Error", ex.Message, "Close");
                    }
                }
            }

            // The page is closed whatever the outcome, including a null input, an unknown ID or a
            // caught exception.
            Navigation.PopAsync();

            return true;

        }

        // This will just force everything on
        public void ForceSettings(String szIP,
                                  String szProject,
                                  String szTimeout,
                                  String szMethod,
                                  String szName,
                                  String szColour,
                                  String szImage,
                                  String szPIN,
                                  String szFrontBack,
                                  String ClientID,
                                  String EmployeeClockingMethod,
                                  String szTextColour,
                                  String incolour,
                                  String outcolour,
                                  String szFace,
                                  String Sound,
                                  String DirectionCheck,
                                  String GeoTimeOut)
        {

            // Set IP Address
            App.mp.m_szServer = szIP;
            // The App.mp fields hold the parsed numbers, while Preferences keep the raw strings as
            // received.
            App.mp.m_nProject = App.mp.Int32Parse(szProject);
            App.mp.m_nTimeOut = App.mp.Int32Parse(szTimeout);

            // Preferences persist across app launches, so the imported values outlive this
            // session.
            Preferences.Set("IPAddress", App.mp.m_szServer);
            Preferences.Set("Project", szProject);
            Preferences.Set("TimeOut", szTimeout);

            // Now set the back and front
            if (szMethod == "Both")
            {
                // Method text maps "Both" to 2, "QR Code" to 1 and "Geolocation" to 0. Any other
                // text leaves both the field and the stored preference unchanged.
                App.mp.m_nMethod = 2;
                Preferences.Set("Method", "2");
            }
            if (szMethod == "QR Code")
            {
                App.mp.m_nMethod = 1;
                Preferences.Set("Method", "1");
            }
            if (szMethod == "Geolocation")
            {
                App.mp.m_nMethod = 0;
                Preferences.Set("Method", "0");
            }

            // Set the company name
            if (szName == "")
                szName = "sytaVan Ltd";

            // An empty name is replaced by a fixed default before it is stored, so the label never
            // shows blank after an import.
            App.mp.m_szName = szName;
            Preferences.Set("Name", szName);

            // Set the colour
            if (szColour == "")
                szColour = "#CCCCCC";
            // An empty colour falls back to "#CCCCCC", so BrandPage and the tab bar still get a
            // hex string to parse.
            App.mp.m_szColour = szColour;
            Preferences.Set("Colour", szColour);

            // Set the image
            Preferences.Default.Set("Image", szImage);
            // The image value is stored as received, with no default and no check.
            App.mp.m_szImage = szImage;

            // Set the PIN
            if (szPIN.Length > 0) // only change though if it has a length
            {
                // An empty PIN keeps the existing one, so a server row without a PIN cannot wipe
                // it.
                App.mp.m_szPIN = szPIN;
                Preferences.Set("PIN", szPIN);
            }

            // Any value other than "1", including empty, is normalised to "0".
            if (szFrontBack == "1")
            {
                App.mp.m_szFrontBack = szFrontBack;
                Preferences.Set("FrontBack", App.mp.m_szFrontBack);
            }
            else
            {
                App.mp.m_szFrontBack = "0";
                Preferences.Set("FrontBack", App.mp.m_szFrontBack);
            }

            if (EmployeeClockingMethod == "Dropdown Only")
            {
                // "Dropdown Only" maps to 1 and "ID Only" to 0. Other text leaves the clock method
                // as it was.
                App.mp.m_nClockMethod = 1;
                Preferences.Set("ClockMethod", "1");
            }
            if (EmployeeClockingMethod == "ID Only")
            {
                App.mp.m_nClockMethod = 0;
                Preferences.Set("ClockMethod", "0");
            }

            // Set the ClientID
            Preferences.Set("Client", ClientID);
            App.mp.m_szClient = ClientID;

            // Set the text colour 
            if (szTextColour == "")
                szTextColour = "#000000";

            // The text colour defaults to black, "#000000", when the server sends none.
            App.mp.m_szTextColour = szTextColour;
            Preferences.Set("TextColour", szTextColour);

            // Set the incolour
            Preferences.Set("InColour", incolour);
            // The clock-in and clock-out colours are stored with no default, so empty strings are
            // kept.
            App.mp.m_szincolour = incolour;

            Preferences.Set("OutColour", outcolour);
            App.mp.m_szoutcolour = outcolour;

            Preferences.Set("FaceRecognition", szFace);
            App.mp.m_szFace = szFace;

            // Geo Lock timeout
            App.mp.m_nGeoTimeOut = App.mp.Int32Parse(GeoTimeOut);
            // This value comes from column 40 of the server row.
            Preferences.Set("GeoTimeOut", GeoTimeOut);

            // Sound
            App.mp.m_nSound = App.mp.Int32Parse(Sound);
            Preferences.Set("Sound", Sound);

            // Sound and direction check follow the same pattern: the parsed number goes to App.mp
            // and the raw string goes to Preferences.
            App.mp.m_nDirectionCheck = App.mp.Int32Parse(DirectionCheck);
            Preferences.Set("DirectionCheck", DirectionCheck);
            // Update Pages
            AboutPage.ap.BrandPage();
            // Rebranding runs only after every App.mp field is assigned, because each BrandPage
            // reads them. The cast on the next statement throws if the main page is not a
            // TabbedPage; HandleReturn's catch then shows that error after the settings are
            // already saved.
            App.ip.BrandPage();
            BrandPage();

            // Update main TabbedPage     
            ((TabbedPage)Application.Current.MainPage).BarBackgroundColor = Color.FromArgb(App.mp.m_szColour);

        }

        //Cancel Popup
        private async void PopAllPopupAsync(WaitPopup wp)
        {
            // Closes the wait popup only if one was passed. Clearing wp affects only the local
            // parameter.
            if (wp != null)
            {
                wp.Close();
                wp = null;
            }
        }

        /// <summary>
        /// Makes a single request and routes every outcome to HandleReturn or HandleFail; all
        /// exceptions are caught here because the method is async void.
        /// </summary>
        public async void CallServerFunctionRetry(String szCode)
        {
            WaitPopup wp = new WaitPopup();
            // The popup is shown without awaiting, so the request starts while it is displayed.
            this.ShowPopupAsync(wp);

            HttpWebResponse? response = null;
            Stream? dataStream = null;
            StreamReader? reader = null;

            try
            {
                // URL is created from Template property
                String szResult = "http://ftp1.sytavan.example/RegistrationService/Customer.asmx/GetTabletSetupEx?ID=" + szCode;

                // The URL is split at "?": the part before it is the address, and the query after
                // it is sent as a form-encoded POST body. For example, "...GetTabletSetupEx?ID=42"
                // posts the body "ID=42" to "...GetTabletSetupEx".
                int nIndex = szResult.IndexOf('?');

                var webAddr = szResult;
                var httpValue = "";
                if (nIndex != -1)
                {
                    webAddr = szResult.Substring(0, nIndex);
                    httpValue = szResult.Substring(nIndex + 1, szResult.Length - nIndex - 1);
                }

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(webAddr);
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.Method = "POST";

                byte[] bytes = App.mp.StringToAscii(httpValue);
                using (var os = await httpWebRequest.GetRequestStreamAsync())
                {
                    // With an empty body, the request stream is still opened and closed, but
                    // nothing is written.
                    if (bytes.Length > 0)
                        os.Write(bytes, 0, bytes.Length);

                }

                // A non-success HTTP status makes GetResponseAsync throw a WebException, which the
                // outer catch turns into HandleFail.
                response = (HttpWebResponse)await httpWebRequest.GetResponseAsync();

                // Open the stream using a StreamReader for easy access.
                dataStream = response.GetResponseStream();
                reader = new StreamReader(dataStream);

                // ALL THE READ DATA *****************************
                string xml = reader.ReadToEnd();
                // ***********************************************

                // The data is held between ;;; delimiters
                string sOut = "";
                // The payload sits between the first two ";;;" markers. For
                // "<string>;;;X;;;</string>", nStart is 8, nEnd is 12 and sOut is "X".
                int nStart = xml.IndexOf(";;;", 0);
                if (nStart != -1)
                {
                    int nEnd = xml.IndexOf(";;;", nStart + 3);
                    if (nEnd != -1)
                    {
                        sOut = xml.Substring(nStart + 3, nEnd - (nStart + 3));
                    }
                    else
                    {
                        // An opening marker without a closing one is passed on as an empty string,
                        // so the user sees "not recognised" rather than a communications failure.
                        HandleReturn(sOut);
                        if (dataStream != null) dataStream.Dispose();
                        if (reader != null) reader.Dispose();
                        if (response != null) response.Dispose();
                        try
                        {
                            PopAllPopupAsync(wp);
                            return;
                        }
                        catch
                        {
                            return;
                        }
                    }
                }
                else
                {
                    // A reply with no ";;;" at all is treated as a server failure, not an unknown
                    // ID.
                    if (dataStream != null) dataStream.Dispose();
                    if (reader != null) reader.Dispose();
                    if (response != null) response.Dispose();
                    HandleFail();
                    try
                    {
                        PopAllPopupAsync(wp);
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
                // call all data to delimeter parse
                HandleReturn(sOut);

                // close
                if (dataStream != null) dataStream.Dispose();
                // Streams are disposed only after HandleReturn has run; HandleReturn has already
                // started closing the page before the popup is closed.
                if (reader != null) reader.Dispose();
                if (response != null) response.Dispose();

                // hide wait
                try
                {
                    PopAllPopupAsync(wp);
                    return;
                }
                catch
                {
                    return;
                }
            }
            catch (Exception)
            {
                // close
                if (dataStream != null) dataStream.Dispose();
                if (reader != null) reader.Dispose();
                if (response != null) response.Dispose();
                // Any exception thrown in the try block lands here, including network errors, bad
                // status codes and anything HandleReturn itself throws outside its own catch.
                HandleFail();
                try
                {
                    PopAllPopupAsync(wp);
                    return;
                }
                catch
                {
                    return;
                }
            }
        }
    }
}
