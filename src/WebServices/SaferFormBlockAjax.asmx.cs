/*
 * Handles AJAX submissions of form blocks as a script-callable web service that returns a status,
 * a message and an action to the browser. ProcessComment parses the posted XML, loads the block
 * from its document, and checks the session honeypot name shared with SaferFormEditor and, when
 * enabled, the captcha. It then builds a FormData document, sends the emails and stores the
 * record. The honeypot name is removed only after the captcha passes, so a failed captcha can be
 * retried with the same rendered form while a successful submission cannot be replayed.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using SyvoLor.Cms.Utilities;
using SyvoLor.Cms.Display;

namespace SyvoLor.Cms.WebServices {
    [System.Web.Script.Services.ScriptService]
    public class SaferFormBlockAjax : System.Web.Services.WebService  {
        /// <summary>
        /// Action stays 'confirmation' on every path here; a false status carries the message to
        /// show.
        /// </summary>
        public class ReturnData {
            public bool status;
            public string message = "";
            public string action = "confirmation";
        }

        /// <summary>
        /// Sets EmailField on every element when no email fields are configured, or EmailField with
        /// SortOrder when this name is listed. Values are written as CDATA, which throws for text
        /// containing ']]&gt;', and ProcessComment's catch turns that into an error reply.
        /// </summary>
        private static void AddFormDataElement(XmlWriter xmlWriter, System.Collections.Generic.Dictionary<string, int> mailFields, string nodeName, string processedData) {
            xmlWriter.WriteStartElement(nodeName);
            if (mailFields.Count == 0) xmlWriter.WriteAttributeString("EmailField", "1");
            else if (mailFields.ContainsKey(nodeName)) {
                xmlWriter.WriteAttributeString("EmailField", "1");
                xmlWriter.WriteAttributeString("SortOrder", mailFields[nodeName].ToString());
            }

            xmlWriter.WriteCData(processedData);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Session state is needed because the honeypot name and the SessionID both come from it.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public ReturnData ProcessComment(int docID, int blockID, string packagedData) {
            XmlDocument form = new XmlDocument();
            // With no resolver set, external entities referenced in the posted XML are not
            // fetched.
            form.XmlResolver = null;
            form.LoadXml(packagedData);

            DisplayDocument displayDocument = new DisplayDocument(StateData.ApplicationID, docID, StateData.UserName, StateData.UserPassword, true);
            XmlNode block = displayDocument.DocumentAsXml.SelectSingleNode(String.Format("/DispDocument/Article/Block[@BlockID={0}]", blockID));

            string honeypotName = SaferFormEditor.GetHoneypotName(docID, blockID);
            if (!ProcessValidate(form, block, docID, blockID, honeypotName)) {
                ReturnData errorReturnData = new ReturnData();
                errorReturnData.status = false;
                errorReturnData.message = "raspberry";
                return errorReturnData;
            }

            ReturnData returnData = new ReturnData { status = true };
            // The captcha is checked only when the block sets UseCaptcha=1, and it is read from
            // the Captcha element under the posted root.
            if (block.SelectSingleNode("BlockData[Elements/FormEditor/UseCaptcha=1]") != null) {
                returnData = CaptchaValidation(docID, displayDocument.SiteIDAsString, form.SelectSingleNode("/*/Captcha"));
                if (!returnData.status) return returnData;
            }
            SaferFormEditor.RemoveHoneypotName(docID, blockID); // only now: a wrong captcha answer can be tried again

            System.Collections.Generic.Dictionary<string, int> mailFields = FormEditor.BuildMailFields(block.SelectSingleNode("BlockData/Elements/FormEditor/EmailFields"));

            string submitUDF = "";
            string xmlFormData = "";
            StringWriter stringWriter = null;
            XmlWriter xmlWriter = null;
            try {
                stringWriter = new StringWriter();
                xmlWriter = new XmlTextWriter(stringWriter);
                xmlWriter.WriteStartElement("FormData");

                foreach (XmlNode child in form.SelectNodes(String.Format("/*/*[name(.)!='cmsForms_{0}']", honeypotName))) {
                    // skip fields that don't start with our prefix
                    string fullName = child.Name;
                    string processedData = StateData.CleanInput(child.InnerText);
                    // Both prefixes are 9 characters long, so Substring(9) leaves the short name.
                    // cmsFormS_ fields are also collected for the subject; for example,
                    // cmsFormS_Name='Ann' adds ' Name:Ann'.
                    if (fullName.StartsWith("cmsForm")) AddFormDataElement(xmlWriter, mailFields, fullName.Substring(9), processedData);
                    if (fullName.StartsWith("cmsFormS_")) submitUDF += String.Format(" {0}:{1}", fullName.Substring(9), processedData);
                }
                // ClientIP and SessionID are added last and follow the same email-field rule as
                // user fields.
                AddFormDataElement(xmlWriter, mailFields, "ClientIP", HttpContext.Current.Request.UserHostAddress);
                AddFormDataElement(xmlWriter, mailFields, "SessionID", HttpContext.Current.Session.SessionID);
                xmlWriter.WriteEndElement();
                xmlFormData = stringWriter.ToString();
            } catch (Exception ex) {
                return LogError("Error processing form data", StateData.ParseErrorMessage(ex.Message), ex);
            } finally {
                if (xmlWriter != null) xmlWriter.Close();
                if (stringWriter != null) stringWriter.Close();
            }

            XmlDocument xmlFormDataDocument = new XmlDocument();
            xmlFormDataDocument.LoadXml(xmlFormData);
            // submitUDF, the space-separated name:value pairs, is passed where the page path
            // passes its comma-joined subject.
            FormEditor.ProcessFormServerEmail(xmlFormDataDocument, block, submitUDF, docID, blockID);
            FormEditor.ProcessClientEmail(xmlFormDataDocument, block, docID);

            try {
                SyvoLor.WebService.SiteBlockSupportWS.SiteBlockSupportService saveData = new SyvoLor.WebService.SiteBlockSupportWS.SiteBlockSupportService();
                // Stored under the docID parameter; the emails have already been sent if this
                // write fails.
                saveData.WriteFormBlockData(StateData.ApplicationID, docID, blockID, block.SelectSingleNode("BlockData/Elements/FormEditor/Name").InnerText, StateData.UserName, StateData.UserPassword, HttpContext.Current.Session.SessionID, HttpContext.Current.Request.UserHostAddress, xmlFormData);
            } catch (Exception ex) {
                StateData.LogError(string.Format("Error writing record for form block for DocID {0} with message: {1}", docID, ex.Message), ex);
                ReturnData errorReturnData = new ReturnData();
                errorReturnData.status = false;
                errorReturnData.message = "Error submitting form";
                return errorReturnData;
            }

            return returnData;
        }

        private bool ProcessValidate(XmlDocument form, XmlNode block, int docID, int blockID, string honeypotName) {
            // Accepts only when SubmitAction is absent or 'ajax', a honeypot name is in session,
            // and the posted root is Data with a cmsForms_<name> child that is empty.
            if (!(block.SelectSingleNode("BlockData/Elements/FormEditor[SubmitAction!='ajax']") == null && !String.IsNullOrEmpty(honeypotName) && form.SelectSingleNode(String.Format("/Data[cmsForms_{0} and cmsForms_{0}='']", honeypotName)) != null)) return false;

            return true;
        }

        /// <summary>
        /// Logs both messages and returns a failed result whose message comes from
        /// FormEditor.LogError.
        /// </summary>
        private static ReturnData LogError(string externalMessage, string internalMessage, Exception ex) {
            StateData.LogError(String.Format("Captcha error processing form data.  Returned: {0}.  More Info: {1}", externalMessage, internalMessage), ex);
            return new ReturnData {
                status = false,
                message = FormEditor.LogError(externalMessage, internalMessage, ex)
            };
        }

        private static ReturnData CaptchaValidation(int docID, string siteID, XmlNode captchaData) {
            // A null or empty result means the captcha passed; any other text becomes the failure
            // message.
            string result = FormEditor.CaptchaValidation(docID, siteID, captchaData);
            if (String.IsNullOrEmpty(result)) return new ReturnData { status = true };
            else return new ReturnData {
                status = false,
                message = result
            };
        }
    }
}
