/*
 * Static helpers that a form block uses to handle a submission. CleanFormData strips script from
 * stored form markup, and BuildMailFields numbers the fields to mail. ProcessFormServerEmail and
 * ProcessClientEmail read the block's FormEditor settings and hand the submitted data to SendMail.
 * SendMail builds the body from the submitted elements marked EmailField. CaptchaValidation posts
 * the visitor's answer to the site's verify URL. Failures go through LogError, which writes to the
 * error log and returns the text meant for the visitor.
 */
namespace SyvoLor.Cms.Display {
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Xml;
    using SyvoLor.Cms.Utilities;

    // The form block's own work: its markup, its mails and its captcha.
    public static class FormEditor {
        // the form's markup as the editor stored it, less any script
        public static string CleanFormData(string formData) {
            // Singleline lets the dot match line breaks, so a script that spans lines is removed.
            // The lazy match stops at the first closing tag, so "<b>a</b><SCRIPT>x</script><i>"
            // becomes "<b>a</b><i>".
            return Regex.Replace(formData, "<script.*?</script>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // EmailFields/Field names the fields that are mailed, in their order
        public static Dictionary<string, int> BuildMailFields(XmlNode emailFields) {
            Dictionary<string, int> mailFields = new Dictionary<string, int>();
            // A null node gives an empty dictionary rather than an exception.
            if (emailFields == null) return mailFields;
            foreach (XmlNode field in emailFields.SelectNodes("Field")) {
                // Numbers follow first appearance from 1, and a repeated name keeps its first
                // number, so Topic, Name, Topic gives Topic 1 and Name 2.
                if (!mailFields.ContainsKey(field.InnerText)) mailFields.Add(field.InnerText, mailFields.Count + 1);
            }
            return mailFields;
        }

        public static void ProcessFormServerEmail(XmlDocument formData, XmlNode block, string subject, int docID, int blockID) {
            XmlNode formEditor = block.SelectSingleNode("BlockData/Elements/FormEditor");
            string address = Element(formEditor, "EmailAddress");
            // Without an EmailAddress no mail is sent. That address is both the sender and the
            // recipient of the server copy.
            if (String.IsNullOrEmpty(address)) return;
            // A null EmailSubject formats as empty and the outer Trim drops the spare space. So
            // "Contact form:" and " topic-x " give "Contact form: topic-x", and a missing
            // EmailSubject gives "topic-x".
            SendMail(address, address, String.Format("{0} {1}", Element(formEditor, "EmailSubject"), subject.Trim()).Trim(), formData, docID);
        }

        // mails the visitor at the address typed into the field that ClientEmailField names
        public static void ProcessClientEmail(XmlDocument formData, XmlNode block, int docID) {
            XmlNode formEditor = block.SelectSingleNode("BlockData/Elements/FormEditor");
            string field = Element(formEditor, "ClientEmailField");
            // The field is looked up as a child of formData's root element. A missing or empty
            // ClientEmailField skips the visitor's copy.
            XmlNode address = String.IsNullOrEmpty(field) ? null : formData.SelectSingleNode(String.Format("/*/{0}", field));
            // The visitor's copy is sent from the form's EmailAddress, with EmailSubject alone as
            // its subject.
            if (address != null && !String.IsNullOrEmpty(address.InnerText)) SendMail(Element(formEditor, "EmailAddress"), address.InnerText, Element(formEditor, "EmailSubject"), formData, docID);
        }

        // returns an empty string when the captcha service accepts the answer, else the message for the visitor
        public static string CaptchaValidation(int docID, string siteID, XmlNode captchaNode) {
            XmlNode captcha = StateData.CaptchaConfigData(siteID);
            // A site with no Captcha element gets the empty string, which callers read as an
            // accepted answer.
            if (captcha == null) return "";
            NameValueCollection values = new NameValueCollection();
            // PrivateKey, RecaptchaChallenge, RecaptchaResponse and VerifyURL must all be present.
            // A missing one throws NullReferenceException, which the catch below does not take.
            values["privatekey"] = captcha.SelectSingleNode("PrivateKey").InnerText;
            values["remoteip"] = HttpContext.Current.Request.UserHostAddress;
            values["challenge"] = captchaNode.SelectSingleNode("RecaptchaChallenge").InnerText;
            values["response"] = captchaNode.SelectSingleNode("RecaptchaResponse").InnerText;
            try {
                using (WebClient client = new WebClient()) {
                    // A relative VerifyURL such as "/captcha.ashx" resolves against the current
                    // request's address, so it reaches the same host; an absolute one is used as
                    // it is.
                    Uri verifyURL = new Uri(HttpContext.Current.Request.Url, captcha.SelectSingleNode("VerifyURL").InnerText);
                    string answer = Encoding.UTF8.GetString(client.UploadValues(verifyURL, values));
                    // UploadValues posts the values form-encoded, and only the start of the answer
                    // is checked. An answer such as "false\nincorrect-captcha-sol" gives the fixed
                    // message.
                    return answer.StartsWith("true") ? "" : "The words you typed did not match.  Please try again.";
                }
            } catch (WebException ex) {
                // Only a WebException, such as an unreachable host or an error status, is caught.
                // The visitor gets the short text, while the log also gets the DocID and the
                // exception's message.
                return LogError("The captcha could not be checked.  Please try again later.", String.Format("DocID {0}: {1}", docID, ex.Message), ex);
            }
        }

        // logs the error and returns the message for the visitor
        public static string LogError(string externalMessage, string internalMessage, Exception ex) {
            // The log entry is the external message, a space, then the internal one.
            StateData.LogError(String.Format("{0} {1}", externalMessage, internalMessage), ex);
            return externalMessage;
        }

        private static string Element(XmlNode formEditor, string name) {
            XmlNode node = formEditor.SelectSingleNode(name);
            // An absent element gives null, and an empty one gives the empty string.
            return node == null ? null : node.InnerText;
        }

        // mails the fields that carry EmailField, in SortOrder; Mono reads no mailSettings, so the server comes from appSettings
        private static void SendMail(string from, string to, string subject, XmlDocument formData, int docID) {
            StringBuilder body = new StringBuilder();
            // Only children of the root with EmailField equal to 1 are mailed. OrderBy is stable
            // and a missing SortOrder counts as 0, so such fields come first in document order.
            // SortOrder 1, 2 and 3 on Topic, Name and Email give "Topic: ..", "Name: .." and
            // "Email: .." lines.
            foreach (XmlNode field in formData.SelectNodes("/*/*[@EmailField=1]").Cast<XmlNode>().OrderBy(f => f.Attributes["SortOrder"] == null ? 0 : Int32.Parse(f.Attributes["SortOrder"].Value))) {
                body.AppendFormat("{0}: {1}\r\n", field.Name, field.InnerText);
            }
            try {
                // A non-numeric SmtpPort, or an address that MailAddress cannot read, throws
                // FormatException inside the try.
                SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings["SmtpHost"], Int32.Parse(ConfigurationManager.AppSettings["SmtpPort"]));
                client.Send(new MailMessage(new MailAddress(from), new MailAddress(to)) { Subject = subject, Body = body.ToString() });
            } catch (Exception ex) when (ex is SmtpException || ex is FormatException) {
                // LogError's return value is dropped here, so the caller is not told that the mail
                // failed.
                LogError("The form could not be mailed.", String.Format("DocID {0} to {1}: {2}", docID, to, ex.Message), ex);
            }
        }
    }
}
