/*
 * Loads the current document and adds one SaferFormEditor to the CmsBlocks placeholder for each
 * block that holds a FormEditor element. Each editor is also handed its block and a number.
 * Components can add script services to the page's ScriptManager.
 */
namespace SyvoLor.Cms.Display {
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Xml;
    using SyvoLor.Cms.Utilities;

    // Default.aspx: shows the document named by the query string's DocID, else the default document, with its form blocks.
    public class DisplayPage : Page, IAjaxWebServiceManager {
        protected ScriptManager CmsScriptManager;
        protected PlaceHolder CmsBlocks;

        /// <summary>
        /// The editors are created in OnInit so that they are in the control tree before ASP.NET
        /// loads view state and posted values.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
            DisplayDocument document = new DisplayDocument(StateData.ApplicationID, StateData.DocumentID, StateData.UserName, StateData.UserPassword, true);
            int blockNumber = 0;
            foreach (XmlNode block in document.DocumentAsXml.SelectNodes("/DispDocument/Article/Block[BlockData/Elements/FormEditor]")) {
                SaferFormEditor formEditor = new SaferFormEditor();
                CmsBlocks.Controls.Add(formEditor);
                // Each editor joins the placeholder before it is initialized, and pre-increment
                // numbers the blocks from 1, so a document with three form blocks gives 1, 2 and
                // 3.
                formEditor.InitializeCmsComponent(StateData.ApplicationID, Request.ApplicationPath, StateData.UserName, StateData.UserPassword, StateData.DocumentID, block, ++blockNumber);
            }
        }

        public void RegisterWebService(string path) {
            CmsScriptManager.Services.Add(new ServiceReference(path));
        }
    }
}
