using System;

namespace eDeklaracje
{
    /// <summary>
    /// The surface of EDeklaracje that the library's callers use.
    /// </summary>
    public interface IEDeklaracje
    {
        /// <summary>
        /// Each bool method returns true on success. On false, error holds a code and errorDetails
        /// a message. HasPrivateKey can return false with error 0, so false is not always a
        /// failure.
        /// </summary>
        bool SendDocument(SignType signType, String url, int timeOut, String signedDocument, out String refId, out int status, out String statusDescription, out int error, out String errorDetails);

        /// <summary>
        /// attachment_B64 must be base64 text; other text fails with error -1.
        /// </summary>
        bool SendDocumentWithAttachment(SignType signType, String url, int timeOut, String signedDocument, String attachment_B64, out String refId, out int status, out String statusDescription, out int error, out String errorDetails);

        bool SendUnsignDocument(String url, int timeOut, String document, out String refId, out int status, out String statusDescription, out int error, out String errorDetails);

        bool RequestUpo(String url, int timeOut, String refId, out int status, out String statusDescription, out String upo, out int error, out String errorDetails);

        /// <summary>
        /// certificate is the thumbprint of a certificate in the store.
        /// </summary>
        bool SignDocument(SignType signType, String document, String certificate, out String signedDocument, out int error, out String errorDetails);

        bool SignDocumentByDatabaseCert(SignType signType, String document, IntPtr pfxDataPtr, Int32 pfxDataLength, out String signedDocument, out int error, out String errorDetails);

        /// <summary>
        /// Cancelling the dialog gives E01NieWybranoCertyfikatu.
        /// </summary>
        bool SelectCertificate(IntPtr hwndParent, String pTitle, String pMessage, out String thumbprint, out String certificateName, out int error, out String errorDetails);

        bool GetCertificateName(String thumbprint, out String certificateName, out int error, out String errorDetails);

        bool GetCertificateDetails(String thumbprint, out String tCertyfikatStr, out int error, out String errorDetails);

        /// <summary>
        /// An unknown thumbprint fails with E02NieZnalezionoCertyfikatu and opens no dialog.
        /// </summary>
        bool ShowCertificateDetails(IntPtr hwndParent, String certificate, out int error, out String errorDetails);

        bool VerifySignedDocument(SignType signType, String signedDocument, out bool status, out int error, out String errorDetails);

        bool ValidateXmlWithSchema(String schemaUrl, String document, out int error, out String errorDetails);

        bool GetCertificateValidity(String certificate, out DateTime dateFrom, out DateTime dateTo, out int error, out String errorDetails);

        string GetVersion();

        /// <summary>
        /// The returned pointers are unmanaged memory, which the caller releases with
        /// Marshal.FreeHGlobal. The context bytes are the certificate's DER encoding.
        /// </summary>
        bool GetPfxBytesFromFile(string filePath, string filePassword, out IntPtr contextDataPtr,
            out int contextDataLength, out IntPtr pfxDataPtr, out int pfxDataLength, out int error, out string errorDetails);

        bool GetPfxBytesFromStorage(string thumbprint, out IntPtr contextDataPtr, out int contextDataLength, out IntPtr pfxDataPtr,
            out int pfxDataLength, out int error, out string errorDetails);

        bool GetHTML(string sourceXml, string xslStyleSheet, out string html, out string errorDetails);

        bool HasPrivateKey(string certificate, out int error, out string errorDetails);

        bool HasPrivateKeyProtected(string certificate, out int error, out string errorDetails);
    }
}
