/*
 * Pairs a function name with its error text in one plain record whose fields are public and
 * settable.
 */
using static System.Collections.Specialized.BitVector32;
using static System.Net.WebRequestMethods;
using System.Security.Cryptography;
using System.Net;

using System.Xml.Serialization;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Storage;


namespace ClockWithPhoto
{
    public class FailData
    {
        /// <summary>
        /// Both fields start as empty strings rather than null.
        /// </summary>
        public string function = "";
        public string error = "";
    }

}
