using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoLor.Cms.Tests {
    // A visitor's browser on the program that ./run.sh test starts, and what the program mails and stores.
    public class Browser {
        /// <summary>
        /// This walks up from the test binaries to the folder holding run.sh. If there is none, the
        /// walk fails at the filesystem root.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// The cookie container keeps the session, so honeypot names issued with a page still hold
        /// for later posts. A new Browser is a new session.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };
        private string _url;

        public string Page { get; private set; }

        private static string FindRoot(string dir) {
            return File.Exists(Path.Combine(dir, "run.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir));
        }

        public string Get(string url) {
            // The address is kept so that Submit posts back to the last page fetched.
            return Page = _client.GetStringAsync(_url = url).Result;
        }

        // the honeypot input of the page's first form block, or of the next ones
        public string Honeypot(int block = 0) {
            // block counts honeypot inputs in page order, and an index past the last one throws.
            return Regex.Matches(Page, "name=\"(cmsForms_[0-9]+)\"")[block].Groups[1].Value;
        }

        public string CaptchaWord() {
            // Each call fetches the script again, and each fetch makes a new word.
            string script = _client.GetStringAsync(Regex.Match(Page, "src=\"(/captcha.ashx[^\"]*)\"").Groups[1].Value).Result;
            return Regex.Match(script, "<b>([a-z0-9]+)</b>").Groups[1].Value;
        }

        // posts the page's form as a browser does: its view state, the empty honeypot, the fields given and the file input
        public string Submit(Dictionary<string, string> fields, string fileName = "", string fileText = "") {
            MultipartFormDataContent content = new MultipartFormDataContent();
            content.Add(new StringContent(Regex.Match(Page, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value), "__VIEWSTATE");
            if (!fields.ContainsKey(Honeypot())) content.Add(new StringContent(""), Honeypot());
            foreach (KeyValuePair<string, string> field in fields) content.Add(new StringContent(field.Value), field.Key);
            // A file part is always sent, empty when no file is given, as a browser sends an
            // untouched file input.
            ByteArrayContent file = new ByteArrayContent(Encoding.UTF8.GetBytes(fileText));
            file.Headers.TryAddWithoutValidation("Content-Disposition", String.Format("form-data; name=\"cmsForms_Attachment\"; filename=\"{0}\"", fileName));
            content.Add(file);
            return Page = _client.PostAsync(_url, content).Result.Content.ReadAsStringAsync().Result;
        }

        // calls the web service as the proxy that the page's ScriptManager serves does
        public string CallProcessComment(int blockID, string packagedData) {
            // packagedData goes into the JSON unescaped, so it must hold no quotes or backslashes.
            // docID is always 4.
            string json = String.Format("{{\"docID\":4,\"blockID\":{0},\"packagedData\":\"{1}\"}}", blockID, packagedData);
            return _client.PostAsync("Blocks/FormBlock/Support/SaferFormBlockAjax.asmx/ProcessComment", new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        }

        public static string[] Mails(string text) {
            return Directory.GetFiles(Path.Combine(Root, ".run/mail/new")).Select(File.ReadAllText).Where(mail => mail.Contains(text)).ToArray();
        }

        public static string[] Records(string text) {
            string folder = Path.Combine(Root, "src/App_Data/FormRecords");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).Where(record => record.Contains(text)).ToArray() : new string[0];
        }

        // a copy of sample document 1 as document docID, with one element of its form changed, or removed where value is null
        public static string WriteDocument(int docID, string element, string value) {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(Root, "src/App_Data/Documents/1.xml"));
            XmlNode node = document.SelectSingleNode("//FormEditor/" + element);
            if (value == null) node.ParentNode.RemoveChild(node);
            else node.InnerText = value;
            string path = Path.Combine(Root, String.Format("src/App_Data/Documents/{0}.xml", docID));
            document.Save(path);
            return path;
        }
    }
}
