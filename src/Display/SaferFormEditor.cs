/*
 * Renders a CMS form block and handles its submission within the same request.
 * InitializeCmsComponent picks a display state from the workstation flags, whether any form fields
 * were posted, and a honeypot check held in session. It then either transforms the block XML
 * through an XSL stylesheet or runs the completion path, which checks the captcha and uploads,
 * sends emails and stores the data. Every path leaves its HTML in _formattedData, which
 * CmsRenderContents writes out, so initialization must run before rendering. A honeypot field name
 * per document and block is issued each time the form is shown and removed once a submission
 * validates, so a rendered form can pass validation only once.
 */
namespace SyvoLor.Cms.Display {
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Xml;
    using SyvoLor.Cms.Utilities;
    using System.Xml.XPath;
    using SyvoLor.WebService.SiteBlockSupportWS;
    using System.Xml.Xsl;

    /// <summary>
    /// Posted values arrive in request fields prefixed cmsForms_ or cmsFormS_; the capital-S form
    /// marks a field whose value goes into the email subject.
    /// </summary>
    public class SaferFormEditor : CmsComponentBase, IBlockCmsComponent {
        /// <summary>
        /// Workstation is pinned to -1 so the other members count from 0; the member name is passed
        /// to the stylesheet as NextState, so renaming one changes what the XSL sees.
        /// </summary>
        private enum DisplayState { Workstation = -1, Entry, Restart, Complete }

        /// <summary>
        /// Set by ProcessValidate on a postback and replaced whenever the form is shown again, so
        /// it always matches the name stored in session for this document and block.
        /// </summary>
        private string _honeypotName;
        /// <summary>
        /// Output of every initialization path, written verbatim at render time.
        /// </summary>
        private string _formattedData;
        /// <summary>
        /// The two prefixes differ only in the case of the S and are both 9 characters long, so the
        /// single prefixLength strips either of them.
        /// </summary>
        private static string prefixOff = "cmsForms_";
        private static string prefixOn = "cmsFormS_";
        private static int prefixLength = prefixOff.Length;

        public void InitializeCmsComponent(short appID, String applicationPath, String userLogin, String userPassword, int docID, XmlNode block, int blockNumber) {
            // The AJAX service is registered only when SubmitAction is missing or 'ajax', the same
            // condition the AJAX validator accepts.
            if (block.SelectSingleNode("BlockData/Elements/FormEditor[not(SubmitAction) or SubmitAction='ajax']") != null) {
                IAjaxWebServiceManager ajaxManager = this.Page as IAjaxWebServiceManager;
                if (ajaxManager != null) ajaxManager.RegisterWebService(StateData.ExpandBlock("FormBlock/Support/SaferFormBlockAjax.asmx"));
            }

            int blockID = Int32.Parse(block.Attributes["BlockID"].Value);
            // Checked in order: a workstation on the default document gets the blank Workstation
            // view; any other workstation view, or a request with no posted fields, gets Entry;
            // otherwise a passing ProcessValidate gives Complete and a failing one falls back to
            // Entry, which issues a fresh honeypot name.
            DisplayState nextState = (StateData.IsWorkstation && StateData.DocumentID == StateData.DefaultDocumentID) ? DisplayState.Workstation :
                (StateData.IsWorkstation) ? DisplayState.Entry :
                (this.Page.Request.Form.Count == 0) ? DisplayState.Entry :
                (ProcessValidate(block, docID, blockID, out _honeypotName)) ? DisplayState.Complete : DisplayState.Entry;

            // The stylesheet is chosen by precedence: an explicit XslPath, then the default found
            // for the block, then the built-in form stylesheet. For example, an empty XslPath with
            // no default gives FormBlock/XSL/DefaultFormBlock.xsl, which is then expanded like any
            // other choice.
            string transformXslName = "";
            if (block.SelectSingleNode("BlockData/Elements/FormEditor/XslPath") != null) transformXslName = block.SelectSingleNode("BlockData/Elements/FormEditor/XslPath").InnerText;
            if (transformXslName.Length == 0) transformXslName = XslBlockSupport.FindDefaultXsl(block);
            if (transformXslName == null || transformXslName.Length == 0) transformXslName = "FormBlock/XSL/DefaultFormBlock.xsl";
            transformXslName = StateData.ExpandBlock(transformXslName);

            switch (nextState) {
                case DisplayState.Workstation: // initialize with blank response
                    TransformBlockData(docID, null, blockID, block, DisplayState.Workstation, transformXslName);
                    break;
                case DisplayState.Entry:
                    // The new name overwrites any earlier one under the same session key, so an
                    // older copy of this form open elsewhere in the session will fail validation.
                    _honeypotName = SaferFormEditor.SetHoneypotName(docID, blockID);
                    XmlDocument queryStringData = null;
                    // Prefill values come from prefixed query-string keys; with no query string,
                    // no FormData parameter is passed to the stylesheet at all.
                    if (this.Page != null && this.Page.Request != null && this.Page.Request.QueryString.Count > 0) {
                        queryStringData = new XmlDocument();
                        queryStringData.LoadXml(this.QueryStringDataToXml(this.Page.Request.QueryString));
                    }
                    this.TransformBlockData(docID, queryStringData, blockID, block, SaferFormEditor.DisplayState.Entry, transformXslName);
                    break;
                case DisplayState.Complete:
                    this.ProcessCompletion(docID, blockID, block, userLogin, transformXslName);
                    break;
            }
        }

        protected override void CmsRenderContents(HtmlTextWriter writer) {
            writer.Write(_formattedData);
        }

        /// <summary>
        /// Works on a copy of the block so that absolute /Block paths resolve, and so that cleaning
        /// FormData does not alter the caller's node; the transform result replaces _formattedData.
        /// </summary>
        private void TransformBlockData(int docID, XmlDocument formDataXml, int blockID, XmlNode block, DisplayState nextState, string transformXslName) {
            string siteID = null;
            // SiteID is read two levels above the block and may stay null, in which case the
            // captcha lookups below receive null.
            if (block.SelectSingleNode("../../SiteID") != null) siteID = block.SelectSingleNode("../../SiteID").InnerText;

            XslCompiledTransform styleSheet = TitanXslCache.GetTransform(transformXslName);
            XmlDocument blockDocument = new XmlDocument();
            blockDocument.LoadXml(block.OuterXml);
            XmlNode formDataNode = blockDocument.SelectSingleNode("/Block/BlockData/Elements/FormEditor/FormData");
            if (formDataNode != null) formDataNode.InnerText = FormEditor.CleanFormData(formDataNode.InnerText);

            XmlNode styleNode = blockDocument.SelectSingleNode("/Block/BlockData/Elements/FormEditor");

            XsltArgumentList argList = new XsltArgumentList();
            argList.AddParam("StyleNode", "", styleNode == null ? null : styleNode.CreateNavigator());
            argList.AddParam("NextState", "", nextState.ToString());
            // In the workstation both protections are off: CaptchaActive is '0' and HoneypotName
            // becomes the literal 'wkst'.
            argList.AddParam("CaptchaActive", "", (!StateData.IsWorkstation && !String.IsNullOrEmpty(StateData.CaptchaProcessor(siteID)) ? "1" : "0"));
            argList.AddParam("DocID", "", docID.ToString());
            argList.AddParam("SourceDocID", "", StateData.DocumentID.ToString());
            argList.AddParam("HoneypotName", "", (!StateData.IsWorkstation && !String.IsNullOrEmpty(_honeypotName) ? _honeypotName : "wkst"));
            // CaptchaData is always supplied; without site captcha configuration the block root is
            // passed in its place, so the stylesheet never sees the parameter missing.
            if (StateData.CaptchaConfigData(siteID) != null) argList.AddParam("CaptchaData", "", StateData.CaptchaConfigData(siteID).CreateNavigator());
            else argList.AddParam("CaptchaData", "", blockDocument.SelectSingleNode("/Block").CreateNavigator());

            // Passed as a node-set at the document root, so the stylesheet can reach FormData/...
            // from it.
            if (formDataXml != null) argList.AddParam("FormData", "", formDataXml.CreateNavigator().Select("/"));

            // If the transform throws, the finally block still disposes the writer and
            // _formattedData keeps its earlier value.
            StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture);
            try {
                styleSheet.Transform(blockDocument, argList, stringWriter);
                _formattedData = stringWriter.ToString();
            } finally {
                stringWriter.Dispose();
            }
        }

        /// <summary>
        /// Succeeds only on a postback whose FormEditor SubmitAction is 'post', with a honeypot
        /// name in session and the posted honeypot field present but empty; a missing field or a
        /// filled one both fail. On success the session name is removed, so replaying the same post
        /// finds an empty name and fails.
        /// </summary>
        private bool ProcessValidate(XmlNode block, int docID, int blockID, out string honeypotName) {
            honeypotName = GetHoneypotName(docID, blockID);
            if (!(this.Page != null && this.Page.IsPostBack && block.SelectSingleNode("BlockData/Elements/FormEditor[not(SubmitAction) or SubmitAction!='post']") == null &&
                !String.IsNullOrEmpty(honeypotName) && this.Page.Request.Form["cmsForms_" + honeypotName] != null && String.IsNullOrEmpty(this.Page.Request.Form["cmsForms_" + honeypotName]))) return false;

            SaferFormEditor.RemoveHoneypotName(docID, blockID);
            return true;
        }

        /// <summary>
        /// Re-renders the submitted values in the Restart state, with the message added as an
        /// ErrorState element under the form root.
        /// </summary>
        private void ProcessError(XmlDocument formData, string errorString, XmlNode block, int docID, int blockID, string transformXslName) {
            // A document without a root element first gets an empty FormData root, so that
            // ErrorState has a parent.
            if (formData == null || formData.SelectSingleNode("/*") == null) formData.LoadXml("<FormData />");
            if (!String.IsNullOrEmpty(errorString)) {
                formData.SelectSingleNode("/*").AppendChild(formData.CreateElement("ErrorState"));
                formData.SelectSingleNode("/*/ErrorState").InnerText = errorString;
            }
            _honeypotName = SaferFormEditor.SetHoneypotName(docID, blockID); // the form shown again can be submitted again
            this.TransformBlockData(docID, formData, blockID, block, SaferFormEditor.DisplayState.Restart, transformXslName);
        }

        /// <summary>
        /// Steps run in order, and the first failure returns through ProcessError: the captcha
        /// (only with UseCaptchaPost=1), then file uploads, then the subject, emails and database
        /// write. On success the output becomes the thank-you text or a redirect script.
        /// </summary>
        private void ProcessCompletion(int docID, int blockID, XmlNode block, String userCN, string transformXslName) {
            XmlDocument formData = new XmlDocument();
            string formDataXml = FormDataToXml(this.Page.Request.Form, block);
            formData.LoadXml(formDataXml);

            if (block.SelectSingleNode("BlockData[Elements/FormEditor/UseCaptchaPost=1]") != null) {
                XmlDocument captchaDoc = new XmlDocument();
                // Challenge and response are wrapped in CDATA so that markup characters in them
                // need no escaping.
                captchaDoc.LoadXml(String.Format("<Captcha><RecaptchaChallenge><![CDATA[{0}]]></RecaptchaChallenge><RecaptchaResponse><![CDATA[{1}]]></RecaptchaResponse></Captcha>", this.Page.Request.Form["recaptcha_challenge_field"], this.Page.Request.Form["recaptcha_response_field"]));

                string siteID = null;
                if (block.SelectSingleNode("../../SiteID") != null) siteID = block.SelectSingleNode("../../SiteID").InnerText;

                string captchaRet = FormEditor.CaptchaValidation(docID, siteID, captchaDoc.SelectSingleNode("/Captcha"));

                if (!String.IsNullOrEmpty(captchaRet)) {
                    ProcessError(formData, captchaRet, block, docID, blockID, transformXslName);
                    return;
                }
            }

            string uploadResult = ProcessFileUploads(formData, block.SelectSingleNode("BlockData/Elements/FormEditor/FolderURL"));
            if (!String.IsNullOrEmpty(uploadResult)) {
                ProcessError(formData, uploadResult, block, docID, blockID, transformXslName);
                return;
            }

            XslCompiledTransform styleSheet = TitanXslCache.GetTransform(transformXslName);
            StringBuilder subject = new StringBuilder();
            // Every SubjectLine field is joined in document order with commas; for example,
            // First='Ann' and City='Oslo' give 'Ann,Oslo'.
            foreach (XmlNode child in formData.SelectNodes("/*/*[@SubjectLine=1]")) {
                subject.AppendFormat("{0}{1}", (subject.Length == 0 ? "" : ","), child.InnerText);
            }

            // Emails are sent before the database write, so they have already gone out if the
            // write below fails.
            FormEditor.ProcessFormServerEmail(formData, block, subject.ToString(), docID, blockID);
            FormEditor.ProcessClientEmail(formData, block, docID);

            // write the data to the database so it can be retrieved later
            try {
                SiteBlockSupportService saveData = new SiteBlockSupportService();
                // The record is stored under the document ID from state data, not under the docID
                // parameter.
                saveData.WriteFormBlockData(StateData.ApplicationID, StateData.DocumentID, blockID, block.SelectSingleNode("BlockData/Elements/FormEditor/Name").InnerText, StateData.UserName, StateData.UserPassword, HttpContext.Current.Session.SessionID, HttpContext.Current.Request.UserHostAddress, formData.OuterXml);
            } catch (Exception) {
                // Any exception from the service becomes a generic message and a Restart render
                // with a new honeypot name.
                ProcessError(formData, "General error processing your data.  Please contact your web administrator", block, docID, blockID, transformXslName);
                return;
            }

            // PostSubmit='text' outputs ThankYouData as it stands; any other value emits a script
            // that redirects to FollowupURL.
            if (block.SelectSingleNode("BlockData[Elements/FormEditor/PostSubmit='text']") != null) _formattedData = block.SelectSingleNode("BlockData/Elements/FormEditor/ThankYouData").InnerText;
            else _formattedData = String.Format("<script type='text/javascript'>location.href='{0}'</script>", block.SelectSingleNode("BlockData/Elements/FormEditor/FollowupURL").InnerText);
        }

        /// <summary>
        /// Returns 0 with a user-facing message when the block has no folder link, or when the link
        /// does not resolve to a document with DocumentTypeID 20; otherwise it returns that
        /// document's DocID.
        /// </summary>
        private int ExtractUploadFolderID(XmlNode folderURLNode, out string errorMessage) {
            errorMessage = null;
            if (folderURLNode == null || String.IsNullOrEmpty(folderURLNode.InnerText)) {
                errorMessage = "File attachments cannot be accepted at this time";
                return 0;
            }
            XmlDocument wkstDocInfo = WkstDocumentSupport.GetWorkstationDocInfoByLinkParameter(folderURLNode.InnerText);
            if (wkstDocInfo == null || wkstDocInfo.SelectSingleNode("/DocInfo[@DocumentTypeID=20]/@DocID") == null) {
                errorMessage = "File upload directory is currently unavailable";
                return 0;
            }
            return Int32.Parse(wkstDocInfo.SelectSingleNode("/DocInfo[@DocumentTypeID=20]/@DocID").InnerText);
        }

        private string ProcessFileUploads(XmlDocument formData, XmlNode folderURLNode) {
            // Returns null when there is nothing to report, or else the first error, stopping at
            // that file; files stored before it stay stored.
            if (this.Page.Request.Files.AllKeys.Length == 0) return null;

            // A value of -1 means not yet resolved. The folder is looked up only on reaching the
            // first non-empty, prefixed file that has an element in formData, so forms with blank
            // file inputs need no folder.
            int uploadFolderID = -1;
            foreach (string fieldKey in this.Page.Request.Files.AllKeys) {
                if (this.Page.Request.Files[fieldKey].ContentLength == 0) continue;
                if (String.IsNullOrEmpty(fieldKey)) continue;
                if (!fieldKey.StartsWith(prefixOn) && !fieldKey.StartsWith(prefixOff)) continue;
                // FormDataToXml wrote this element empty; files for fields left out of formData
                // have no element and are skipped.
                XmlNode fieldNode = formData.SelectSingleNode(String.Format("/*/{0}", fieldKey.Substring(prefixLength)));
                if (fieldNode == null) continue;

                if (uploadFolderID < 0) {
                    string errorMessage;
                    uploadFolderID = ExtractUploadFolderID(folderURLNode, out errorMessage);
                    if (!String.IsNullOrEmpty(errorMessage)) return errorMessage;
                }

                int recID = 0;
                string ret = WkstFileSupport.ProcessNewFile(uploadFolderID.ToString(), new FileUploadWrapper(this.Page.Request.Files[fieldKey]), false, null, ref recID);
                if (!String.IsNullOrEmpty(ret)) {
                    // A reply containing 'not authorized' gets its own message; any other error
                    // text is shown after a generic prefix.
                    if (ret.Contains("not authorized")) return "You have not been granted rights to upload an attachment.  Please submit without the attachment or contact your system administrator.";
                    return "An error was encountered uploading your file: " + ret;
                }

                // need to get the file path.
                XmlDocument docInfo = WkstDocumentSupport.GetWorkstationDocInfo(recID);
                // The element's text becomes the stored file's link parameter, which is what the
                // emails and the database record then carry.
                fieldNode.InnerText = docInfo.SelectSingleNode("/DocInfo/LinkParameter").InnerText;
            }
            return null;
        }

        /// <summary>
        /// Builds the FormData XML from the posted fields: the prefix is stripped, cmsFormS_ fields
        /// get SubjectLine, EmailField is set when no email fields are configured or the field is
        /// listed, and SortOrder comes from the configured position.
        /// </summary>
        private string FormDataToXml(NameValueCollection collection, XmlNode blockData) {
            StringWriter stringWriter = null;
            XmlTextWriter writer = null;

            Dictionary<string, int> mailFields = FormEditor.BuildMailFields(blockData.SelectSingleNode("BlockData/Elements/FormEditor/EmailFields"));
            // An empty set (the block defines no FormFields/Field/Name) means every prefixed field
            // is accepted.
            HashSet<string> definedFields = new HashSet<string>();
            foreach (XmlNode node in blockData.SelectNodes("BlockData/Elements/FormEditor/FormFields/Field/Name")) {
                if (!definedFields.Contains(node.InnerText)) definedFields.Add(node.InnerText);
            }

            try {
                stringWriter = new StringWriter(CultureInfo.CurrentCulture);
                writer = new XmlTextWriter(stringWriter);
                writer.WriteStartElement("FormData");

                foreach (string fullName in collection.AllKeys) {
                    if (String.IsNullOrEmpty(fullName)) continue; // name should never be null and sometimes happens randomly
                    // The honeypot field is excluded by its full cmsForms_ name.
                    if (fullName != "cmsForms_" + _honeypotName && (fullName.StartsWith(prefixOn) || fullName.StartsWith(prefixOff))) {
                        string shortName = fullName.Substring(prefixLength);
                        if (shortName == "submitUDF") continue; // this is the shortname for the hidden submitUDF fields and will conflict with concatenating the user's submitUDF values
                        if (definedFields.Count > 0 && !definedFields.Contains(shortName)) continue; // if the form field isn't defined in the metadata, don't include it
                        writer.WriteStartElement(shortName);
                        if (fullName.StartsWith(prefixOn)) writer.WriteAttributeString("SubjectLine", "1");
                        if (mailFields.Count == 0 || mailFields.ContainsKey(shortName)) writer.WriteAttributeString("EmailField", "1");
                        if (mailFields.ContainsKey(shortName)) writer.WriteAttributeString("SortOrder", mailFields[shortName].ToString());
                        writer.WriteString(collection[fullName].Replace("\"", "\\\""));
                        writer.WriteEndElement();
                    }
                }
                // File inputs become empty elements with the same attributes; ProcessFileUploads
                // fills in their link later.
                foreach (string fullName in this.Page.Request.Files.AllKeys) {
                    if (!String.IsNullOrEmpty(fullName) && (fullName.StartsWith(prefixOn) || fullName.StartsWith(prefixOff))) {
                        string shortName = fullName.Substring(prefixLength);
                        if (definedFields.Count > 0 && !definedFields.Contains(shortName)) continue; // if the form field isn't defined in the metadata, don't include it

                        HttpPostedFile uploadFile = this.Page.Request.Files[fullName];
                        writer.WriteStartElement(shortName);
                        if (fullName.StartsWith(prefixOn)) writer.WriteAttributeString("SubjectLine", "1");
                        if (mailFields.Count == 0 || mailFields.ContainsKey(shortName)) writer.WriteAttributeString("EmailField", "1");
                        if (mailFields.ContainsKey(shortName)) writer.WriteAttributeString("SortOrder", mailFields[shortName].ToString());
                        writer.WriteEndElement();
                    }
                }
                // ClientIP and SessionID are always appended, but they are marked as email fields
                // only when listed explicitly, whereas user fields are all marked when no list
                // exists.
                writer.WriteStartElement("ClientIP");
                if (mailFields.Count > 0 && mailFields.ContainsKey("ClientIP")) { writer.WriteAttributeString("EmailField", "1"); writer.WriteAttributeString("SortOrder", mailFields["ClientIP"].ToString()); }
                writer.WriteString(HttpContext.Current.Request.UserHostAddress);
                writer.WriteEndElement();
                writer.WriteStartElement("SessionID");
                if (mailFields.Count > 0 && mailFields.ContainsKey("SessionID")) { writer.WriteAttributeString("EmailField", "1"); writer.WriteAttributeString("SortOrder", mailFields["SessionID"].ToString()); }
                writer.WriteString(HttpContext.Current.Session.SessionID);
                writer.WriteEndElement();
                writer.WriteEndElement();

                return stringWriter.ToString();
            } finally {
                if (writer != null) writer.Close();
                if (stringWriter != null) stringWriter.Close();
            }
        }

        /// <summary>
        /// Used only for Entry prefill. Unlike FormDataToXml it applies no defined-field filter and
        /// no honeypot exclusion, and it writes the subject flag as UseInSubject '1' or '0'.
        /// </summary>
        private string QueryStringDataToXml(NameValueCollection collection) {
            StringWriter stringWriter = null;
            XmlTextWriter writer = null;

            try {
                stringWriter = new StringWriter(CultureInfo.CurrentCulture);
                writer = new XmlTextWriter(stringWriter);
                writer.WriteStartElement("FormData");

                foreach (string fullName in collection.AllKeys) {
                    if (!String.IsNullOrEmpty(fullName) && (fullName.StartsWith(prefixOn) || fullName.StartsWith(prefixOff))) {
                        writer.WriteStartElement(fullName.Substring(prefixLength));
                        writer.WriteAttributeString("UseInSubject", fullName.StartsWith(prefixOn) ? "1" : "0");
                        writer.WriteString(collection[fullName].Replace("\"", "\\\""));
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();

                return stringWriter.ToString();
            } finally {
                if (writer != null) writer.Close();
                if (stringWriter != null) stringWriter.Close();
            }
        }

        public static string SetHoneypotName(int docID, int blockID) {
            // The name is the tick count of the current UTC time shifted by a fixed offset, so it
            // is a digit string that differs between calls at different times.
            string name = DateTime.UtcNow.AddTicks(-624251232000000000L).Ticks.ToString(); // just needs to be a valid identifier
            // Stored under the document and block key, replacing any earlier value.
            HttpContext.Current.Session[HoneypotSessionKey(docID, blockID)] = name;
            return name;
        }

        public static string GetHoneypotName(int docID, int blockID) {
            // Returns '' rather than null when no name is stored, and both validators treat '' as
            // a failure.
            return (string)HttpContext.Current.Session[HoneypotSessionKey(docID, blockID)] ?? "";
        }

        public static void RemoveHoneypotName(int docID, int blockID) {
            HttpContext.Current.Session.Remove(HoneypotSessionKey(docID, blockID));
        }

        private static string HoneypotSessionKey(int docID, int blockID) {
            // For example, docID 12 and blockID 3 give 'FB-D12B3'.
            return String.Format("FB-D{0}B{1}", docID.ToString(), blockID.ToString());
        }
    }
}
