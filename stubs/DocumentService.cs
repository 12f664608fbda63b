// Stand-in for the client of the document web service and of the local service that delivers
// documents (BEHC32Client), which cannot be had here. The service's store lives for as long as
// the process runs and is shared by every client: each patient's documents, their XML, and the
// document accesses recorded (AccessLog, also written to the console). A retrieved document is
// written DES-encrypted to the temp files that the viewer reads, and its arrival is told through
// the session's C32Data event (C32Error when it cannot be delivered), from another thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using BEHC32Client.BEHCVC32Client;
using CIA_CSS;

namespace BEHC32Client.BEHCVC32Client
{
    public enum DocumentType
    {
        CCD,
        CCR,
        FAIL
    }

    public enum DocumentOutputFormat
    {
        Html,
        Pdf,
        Xml,
        Text
    }

    public enum DocumentOutputDestination
    {
        File,
        Printer
    }

    /// <summary>The web service's record of one document.</summary>
    public class DocumentInformation
    {
        public string DocumentId;
        public string PatientId;
        public string Description;
        public int LineCount;
        public bool Internal;
        public bool Built;
        public DateTime BuiltDate;
        /// <summary>DateTime.MinValue for a document over all dates.</summary>
        public DateTime FromDate;
        public DateTime ToDate;
        public DocumentType DocumentType;
        public bool DocumentTypeSpecified;
        public string Url;
    }
}

namespace BEHC32Client
{
    public enum serverType
    {
        RpcServer,
        CareVueServer
    }

    public class BEHC32Traffic : IDisposable
    {
        private static readonly Dictionary<string, List<DocumentInformation>> documents = new Dictionary<string, List<DocumentInformation>>();
        private static readonly Dictionary<string, string> contents = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> fullDocuments = new Dictionary<string, string>();
        private static int lastId = 1000;
        /// <summary>Each recorded access: messageId^patientId^destination^format.</summary>
        public static readonly List<string> AccessLog = new List<string>();

        private readonly ICSS_Session session;
        private readonly serverType server;
        public string URL = string.Empty;

        public BEHC32Traffic(ICSS_Session session, serverType server, string localIpPort)
        {
            this.session = session;
            this.server = server;
        }

        public void Dispose()
        {
        }

        public DocumentInformation[] RetrieveDocuments(string patientId)
        {
            CheckUrl();
            lock (documents) {
                List<DocumentInformation> list;
                return documents.TryGetValue(patientId, out list) ? list.ToArray() : new DocumentInformation[0];
            }
        }

        public DocumentInformation GenerateFullDocumentForPatient(string patientId)
        {
            CheckUrl();
            lock (documents) {
                string earlier;
                fullDocuments.TryGetValue(patientId, out earlier);
                DocumentInformation info = Keep(patientId, "Full document", DateTime.MinValue, DateTime.Now, earlier);
                fullDocuments[patientId] = info.DocumentId;
                return info;
            }
        }

        public DocumentInformation GenerateInternalDocumentForPatient(string patientId, DateTime from, DateTime to)
        {
            CheckUrl();
            lock (documents)
                return Keep(patientId, "Internal document", from, to, null);
        }

        /// <summary>
        /// Keeps an uploaded document whose root fits its type; otherwise answers FAIL with the reason.
        /// </summary>
        public DocumentInformation SaveExternalDocument(string patientId, DocumentType type, DateTime from, DateTime to, byte[] content)
        {
            CheckUrl();
            string root = type == DocumentType.CCR ? "ContinuityOfCareRecord" : "ClinicalDocument";
            string reason = null;
            XmlDocument xml = new XmlDocument();
            if (content == null || content.Length == 0)
                reason = "the document is empty";
            else {
                try {
                    xml.Load(new MemoryStream(content));
                    if (xml.DocumentElement.LocalName != root)
                        reason = "the document's root is " + xml.DocumentElement.LocalName + ", not " + root + " as a " + type + " needs";
                } catch (XmlException e) {
                    reason = "the document is not XML (" + e.Message + ")";
                }
            }
            if (reason != null)
                return new DocumentInformation { PatientId = patientId, DocumentType = DocumentType.FAIL, DocumentTypeSpecified = true, Description = reason };
            lock (documents)
                return Keep(patientId, "Uploaded " + type, from, to, null, xml.OuterXml, type);
        }

        /// <summary>
        /// Returns at once; the local service delivers the document on another thread.
        /// </summary>
        public void RetrieveDocumentForPatient(string documentId, string patientId, DocumentType type)
        {
            new Thread(() => Deliver(documentId, patientId)) { IsBackground = true }.Start();
        }

        public void ShowDocumentAccess(string messageId, string patientId, DocumentOutputDestination destination, DocumentOutputFormat format)
        {
            CheckUrl();
            string entry = messageId + "^" + patientId + "^" + destination + "^" + format;
            lock (AccessLog)
                AccessLog.Add(entry);
            Console.WriteLine("Document access recorded: " + entry);
        }

        private void CheckUrl()
        {
            if (string.IsNullOrEmpty(URL))
                throw new UriFormatException("Invalid URI: The URI is empty.");
        }

        /// <summary>
        /// Keeps an uploaded document, or builds the patient's CCD when there is none, in place of
        /// the document replaced if there is one.
        /// </summary>
        private DocumentInformation Keep(string patientId, string description, DateTime from, DateTime to, string replaced,
            string uploaded = null, DocumentType type = DocumentType.CCD)
        {
            DateTime now = DateTime.Now;
            string id = (++lastId).ToString();
            string xml = uploaded ?? "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ClinicalDocument xmlns=\"urn:hl7-org:v3\">\n" +
                "  <id extension=\"" + id + "\"/>\n" +
                "  <title>Continuity of Care Document: " + SecurityElement.Escape(description) + "</title>\n" +
                "  <effectiveTime value=\"" + now.ToString("yyyyMMddHHmmss") + "\"/>\n" +
                "  <recordTarget><patientRole><id extension=\"" + SecurityElement.Escape(patientId) + "\"/></patientRole></recordTarget>\n" +
                "  <documentationOf><serviceEvent><effectiveTime><low value=\"" + from.ToString("yyyyMMdd") + "\"/><high value=\"" + to.ToString("yyyyMMdd") + "\"/></effectiveTime></serviceEvent></documentationOf>\n" +
                "</ClinicalDocument>\n";
            DocumentInformation info = new DocumentInformation {
                DocumentId = id, PatientId = patientId, Description = description, LineCount = xml.Split('\n').Length,
                Internal = uploaded == null, Built = true, BuiltDate = now, FromDate = from, ToDate = to,
                DocumentType = type, DocumentTypeSpecified = true, Url = URL.TrimEnd('/') + "/documents/" + id
            };
            List<DocumentInformation> list;
            if (!documents.TryGetValue(patientId, out list))
                documents[patientId] = list = new List<DocumentInformation>();
            int i = list.FindIndex(d => d.DocumentId == replaced);
            if (i >= 0) {
                contents.Remove(replaced);
                list[i] = info;
            } else
                list.Add(info);
            contents[id] = xml;
            return info;
        }

        private void Deliver(string documentId, string patientId)
        {
            string xml;
            lock (documents)
                contents.TryGetValue(documentId, out xml);
            if (xml == null) {
                Fire("C32Error", documentId + "^404^Document " + documentId + " was not found");
                return;
            }
            string messageId = Guid.NewGuid().ToString("N").Substring(0, 16);
            string folder = server == serverType.CareVueServer ? "C:\\c32\\S" + session.SessionID + "_" : "C:\\c32\\";
            try {
                WriteEncrypted(folder + messageId + ".html", RenderHtml(xml), messageId);
                WriteEncrypted(folder + "xml-" + messageId + ".html", "<html><body><pre>" + WebUtility.HtmlEncode(xml) + "</pre></body></html>", messageId);
                WriteEncrypted(folder + messageId + ".xml", xml, messageId);
            } catch (Exception e) {
                Fire("C32Error", documentId + "^500^" + e.Message);
                return;
            }
            Fire("C32Data", documentId + "^" + messageId + "^" + patientId);
        }

        private void Fire(string eventType, string eventStub)
        {
            ((SessionClass)session).FireEvent(eventType, eventStub);
        }

        /// <summary>The document as HTML: each element with text or attributes on a line of its own.</summary>
        private static string RenderHtml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            StringBuilder html = new StringBuilder("<html><body><h1>" + doc.DocumentElement.LocalName + "</h1>");
            foreach (XmlElement element in doc.GetElementsByTagName("*")) {
                StringBuilder text = new StringBuilder();
                foreach (XmlAttribute attribute in element.Attributes)
                    if (attribute.Prefix != "xmlns" && attribute.Name != "xmlns")
                        text.Append(attribute.LocalName).Append('=').Append(attribute.Value).Append(' ');
                foreach (XmlNode child in element.ChildNodes)
                    if (child is XmlText)
                        text.Append(child.Value.Trim());
                if (text.Length > 0)
                    html.Append("<p><b>").Append(element.LocalName).Append(":</b> ").Append(WebUtility.HtmlEncode(text.ToString().Trim())).Append("</p>");
            }
            return html.Append("</body></html>").ToString();
        }

        /// <summary>DES with the key and IV that the viewer derives from the message id.</summary>
        private static void WriteEncrypted(string fileName, string text, string messageId)
        {
            int keyLen = Math.Min((messageId.Length + 1) >> 1, 8);
            int ivLen = Math.Min(messageId.Length - keyLen, 8);
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider()) {
                des.Key = Encoding.ASCII.GetBytes(messageId.Substring(0, keyLen).PadRight(8, '*'));
                des.IV = Encoding.ASCII.GetBytes(messageId.Substring(keyLen, ivLen).PadRight(8, '*'));
                using (FileStream file = new FileStream(fileName, FileMode.Create))
                using (CryptoStream crypt = new CryptoStream(file, des.CreateEncryptor(), CryptoStreamMode.Write)) {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    crypt.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
