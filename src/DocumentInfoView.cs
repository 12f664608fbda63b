namespace BEHCCDC32
{
    using System;
    using BEHC32Client.BEHCVC32Client;

    /// <summary>
    /// The display strings of a DocumentInformation, one for each column of the document list.
    /// </summary>
    public class DocumentInfoView
    {
        public string Description;
        public string PayloadSize;
        public string PatientId;
        public string Classification;
        public string DocumentType;
        public string DocumentTypeSpecified;
        public string GeneratedDate;
        public string DateRange;
        public string BuildAction;
        public string Id;
        public string Url;

        public DocumentInfoView(DocumentInformation info)
        {
            Description = info.Description;
            PayloadSize = info.LineCount.ToString();
            PatientId = info.PatientId;
            Classification = info.Internal ? "Internal" : "External";
            DocumentType = info.DocumentType.ToString();
            DocumentTypeSpecified = info.DocumentTypeSpecified ? "Yes" : "No";
            GeneratedDate = info.Built ? info.BuiltDate.ToShortDateString() + " " + info.BuiltDate.ToShortTimeString() : string.Empty;
            // A document over all dates has no start date.
            DateRange = (info.FromDate == DateTime.MinValue ? "All dates" : info.FromDate.ToShortDateString()) + " - " + info.ToDate.ToShortDateString();
            // Only an internal document can be built; an empty action leaves its button inert.
            BuildAction = info.Internal ? (info.Built ? "Rebuild" : "Build") : string.Empty;
            Id = info.DocumentId;
            Url = info.Url;
        }
    }
}
