namespace SyvoLor.Cms.Utilities {
    using System;
    using System.Configuration;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Hosting;
    using System.Xml;

    // The state of the request being served and the site's settings (web.config and App_Data/Sites.xml).
    public static class StateData {
        private static readonly object logLock = new object();

        public static short ApplicationID {
            // Each read parses web.config again. A missing or non-numeric value throws.
            get { return Int16.Parse(ConfigurationManager.AppSettings["ApplicationID"]); }
        }

        public static int DefaultDocumentID {
            get { return Int32.Parse(ConfigurationManager.AppSettings["DefaultDocumentID"]); }
        }

        // the document named by the query string's DocID, else the default document
        public static int DocumentID {
            get {
                string docID = HttpContext.Current.Request.QueryString["DocID"];
                // An empty DocID counts as absent. A non-numeric one throws FormatException.
                return String.IsNullOrEmpty(docID) ? DefaultDocumentID : Int32.Parse(docID);
            }
        }

        // the CMS workstation shows its preview of a page with Workstation=1 in the address
        public static bool IsWorkstation {
            // Only the exact value "1" counts.
            get { return HttpContext.Current.Request.QueryString["Workstation"] == "1"; }
        }

        // the site's visitors read and write through the site's own account
        public static string UserName {
            get { return ConfigurationManager.AppSettings["UserName"]; }
        }

        public static string UserPassword {
            get { return ConfigurationManager.AppSettings["UserPassword"]; }
        }

        // block paths such as "FormBlock/XSL/DefaultFormBlock.xsl" live under the web root's Blocks folder
        public static string ExpandBlock(string blockPath) {
            // "FormBlock/XSL/DefaultFormBlock.xsl" becomes
            // "~/Blocks/FormBlock/XSL/DefaultFormBlock.xsl".
            return "~/Blocks/" + blockPath;
        }

        public static XmlNode CaptchaConfigData(string siteID) {
            XmlDocument sites = new XmlDocument();
            // Sites.xml is read from disk on every call.
            sites.Load(HostingEnvironment.MapPath("~/App_Data/Sites.xml"));
            // Returns null when no Site has that SiteID or the Site has no Captcha.
            return sites.SelectSingleNode(String.Format("/Sites/Site[@SiteID='{0}']/Captcha", siteID));
        }

        public static string CaptchaProcessor(string siteID) {
            XmlNode captcha = CaptchaConfigData(siteID);
            // A Captcha without Processor throws here.
            return captcha == null ? null : captcha.SelectSingleNode("Processor").InnerText;
        }

        // removes markup from a visitor's input
        public static string CleanInput(string input) {
            // Removes everything from a < to the next >: "a <b>bold</b> x " gives "a bold x".
            return Regex.Replace(input, "<[^>]*>", "").Trim();
        }

        // the first line of an exception's message
        public static string ParseErrorMessage(string message) {
            // "Bad value\r\n   at ..." gives "Bad value", since Trim also drops the \r.
            return message.Split('\n')[0].Trim();
        }

        public static void LogError(string message, Exception ex) {
            // The lock keeps concurrent requests in this process from interleaving entries.
            lock (logLock) {
                // Each entry is the UTC time in "u" form, the message, a newline, the exception
                // and a newline.
                File.AppendAllText(HostingEnvironment.MapPath("~/App_Data/Error.log"), String.Format("{0:u} {1}{2}{3}{2}", DateTime.UtcNow, message, Environment.NewLine, ex));
            }
        }
    }
}
