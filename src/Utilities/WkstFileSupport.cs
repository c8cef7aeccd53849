/*
 * Reads the workstation's file store of per-document XML descriptions and adds uploaded files to
 * it. WkstDocumentSupport finds a description by DocID or by its LinkParameter. ProcessNewFile
 * checks that the target is a folder, takes the next free DocID under a lock, saves the bytes
 * beneath the folder's link, and only then writes the new description. FileUploadWrapper hands the
 * store a posted file's name and its save call.
 */
namespace SyvoLor.Cms.Utilities {
    using System;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Web.Hosting;
    using System.Xml;

    // The workstation's document store: one App_Data/Store/{DocID}.xml for each folder (DocumentTypeID 20) and file,
    // <DocInfo DocID=".." DocumentTypeID=".."><LinkParameter>..</LinkParameter></DocInfo>; a file's bytes lie under the web root at its link.
    public static class WkstDocumentSupport {
        public static string StorePath {
            get { return HostingEnvironment.MapPath("~/App_Data/Store"); }
        }

        public static XmlDocument GetWorkstationDocInfo(int docID) {
            string path = Path.Combine(StorePath, docID + ".xml");
            // An unknown DocID gives null, not an exception.
            if (!File.Exists(path)) return null;
            XmlDocument docInfo = new XmlDocument();
            docInfo.Load(path);
            return docInfo;
        }

        public static XmlDocument GetWorkstationDocInfoByLinkParameter(string linkParameter) {
            // Every description is read in turn, and each file's name must parse as a whole
            // number. The first exact, case-sensitive LinkParameter match in GetFiles order is
            // returned.
            foreach (string path in Directory.GetFiles(StorePath, "*.xml")) {
                XmlDocument docInfo = GetWorkstationDocInfo(Int32.Parse(Path.GetFileNameWithoutExtension(path)));
                if (docInfo.SelectSingleNode("/DocInfo/LinkParameter").InnerText == linkParameter) return docInfo;
            }
            return null;
        }
    }

    public static class WkstFileSupport {
        private static readonly object storeLock = new object();

        // saves the file into the folder as a new document of the store; returns null, else the reason it could not
        public static string ProcessNewFile(string folderID, FileUploadWrapper file, bool replaceExisting, string comment, ref int recID) {
            // A folderID that is not a number throws FormatException instead of returning a
            // message.
            XmlDocument folder = WkstDocumentSupport.GetWorkstationDocInfo(Int32.Parse(folderID));
            // Only a description with DocumentTypeID 20 counts as a folder; anything else returns
            // "folder 12 not found" for folderID "12".
            if (folder == null || folder.SelectSingleNode("/DocInfo[@DocumentTypeID=20]") == null) return String.Format("folder {0} not found", folderID);
            lock (storeLock) {
                // The lock keeps two uploads in this process from taking the same number. The new
                // number is the highest stored DocID plus one, so 1, 20 and 35 give 36. Max never
                // sees an empty list, because the folder's own description was just found.
                recID = Directory.GetFiles(WkstDocumentSupport.StorePath, "*.xml").Max(docInfoPath => Int32.Parse(Path.GetFileNameWithoutExtension(docInfoPath))) + 1;
                // Path.GetFileName keeps only the last part of the browser's file name. A folder
                // link "/uploads/" with recID 36 and "note.txt" gives "/uploads/36/note.txt".
                string link = String.Format("{0}/{1}/{2}", folder.SelectSingleNode("/DocInfo/LinkParameter").InnerText.TrimEnd('/'), recID, Path.GetFileName(file.FileName));
                // The link is mapped under the web root, so it must begin with "/".
                string path = HostingEnvironment.MapPath("~" + link);
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    file.SaveAs(path);
                } catch (IOException ex) {
                    // Only an IOException becomes the returned reason, and recID has already been
                    // set by then.
                    return ex.Message;
                }
                // The description is written only after the bytes are saved, with DocumentTypeID 1
                // for a file.
                XmlDocument docInfo = new XmlDocument();
                docInfo.AppendChild(docInfo.CreateElement("DocInfo"));
                docInfo.DocumentElement.SetAttribute("DocID", recID.ToString());
                docInfo.DocumentElement.SetAttribute("DocumentTypeID", "1");
                docInfo.DocumentElement.AppendChild(docInfo.CreateElement("LinkParameter")).InnerText = link;
                docInfo.Save(Path.Combine(WkstDocumentSupport.StorePath, recID + ".xml"));
            }
            // Null tells the caller that the file was stored.
            return null;
        }
    }

    // what the store needs of a posted file
    public class FileUploadWrapper {
        private HttpPostedFile _file;

        /// <summary>
        /// FileName is the name as the browser sent it, which is why ProcessNewFile reduces it with
        /// Path.GetFileName.
        /// </summary>
        public FileUploadWrapper(HttpPostedFile file) {
            _file = file;
        }

        public string FileName {
            get { return _file.FileName; }
        }

        public void SaveAs(string path) {
            _file.SaveAs(path);
        }
    }
}
