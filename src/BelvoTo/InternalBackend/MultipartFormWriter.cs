using System;
using System.Collections.Generic;
using System.Text;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// Backend class to generate sequences of multipart/form-data class with binary file attachments. 
    /// This can be used to send Form-data style commands on the synergy external backend.
    /// Currently this class is only public because the backend wishes it to be referred in other parts of the backend.
    /// It should not be accessed by any applications.
    /// </summary>
    public class MultipartFormWriter
    {
        private String _boundry;
        public String Boundary { get { return _boundry; } private set { _boundry = value; } }
        // Data to be sent in the HTTP request
        private List<byte> byteData;

        #region Byte conversions
        /// <summary>
        /// These properties re-encode on every access, so each part header builds new arrays.
        /// </summary>
        private byte[] _boundaryBytes => Encoding.UTF8.GetBytes(Boundary);
        private byte[] _boundaryBytesWithDashes => Encoding.UTF8.GetBytes("--" + Boundary);
        private byte[] _crlfBytes => Encoding.UTF8.GetBytes(_crlf);
        #endregion

        private readonly string _ValidBoundaryChars = "abcdefghijklmnopqrstuvwxyz0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private readonly string _crlf = "\r\n";

        /// <summary>
        /// Multipart form writer should be instantiated once per request only.
        /// It could be possible to use it to generate requests individually, but would not expect this to be used.
        /// No significant processing is required to execute this code.
        /// </summary>
        public MultipartFormWriter()
        {
            // Generate a GUID like string to use as the boundary.
            System.Random r = new System.Random();
            Boundary = "";
            for (int i = 0; i < 40; i++)
            {
                // The upper bound of Next is exclusive, so with Length - 1 the last character of
                // the set is never picked; the boundary is 40 characters from the remaining 61.
                Boundary += _ValidBoundaryChars[r.Next(0, _ValidBoundaryChars.Length - 1)];
            }
            byteData = new List<byte>();
        }
        /// <summary>
        /// Add basic form data to the end of the existing request
        /// </summary>
        /// <param name="fieldName">Type of data, e.g. query string</param>
        /// <param name="value">data</param>
        /// <param name="contentType">content type, e.g. text</param>
        public void AddFormData(string fieldName, string value, string contentType)
        {
            // Every part starts with "--" plus the boundary and CRLF, then its headers, then a
            // blank line made by a second CRLF, then the content and a closing CRLF.
            byteData.AddRange(_boundaryBytesWithDashes);
            byteData.AddRange(_crlfBytes);
            byteData.AddRange(ContentDispositionBytesNormal(fieldName));
            byteData.AddRange(_crlfBytes);
            byteData.AddRange(ContentTypeHeader(contentType));
            byteData.AddRange(_crlfBytes);
            byteData.AddRange(_crlfBytes);
            // The value is written raw, so it must not contain the boundary line or the body will
            // be split wrongly.
            byteData.AddRange(Encoding.UTF8.GetBytes(value));
            byteData.AddRange(_crlfBytes);
        }

        /// <summary>
        /// Add file data to the end of the existing request
        /// </summary>
        /// <param name="fieldName">type of data, e.g. the file part of the request</param>
        /// <param name="fileName">File, no path</param>
        /// <param name="filebytes">Raw byte data for file upload</param>
        /// <param name="contentType">content type, e.g. raw data</param>
        public void AddFileData(string fieldName, string fileName, byte[] filebytes, string contentType)
        {
            byteData.AddRange(_boundaryBytesWithDashes);
            byteData.AddRange(_crlfBytes);
            byteData.AddRange(ContentDispositionBytesFile(fieldName, fileName));
            byteData.AddRange(_crlfBytes);
            byteData.AddRange(ContentTypeHeader(contentType));
            byteData.AddRange(_crlfBytes);
            byteData.AddRange(_crlfBytes);
            // File bytes are copied in unchanged; the random 40-character boundary is what keeps
            // it from clashing with file content.
            byteData.AddRange(filebytes);
            byteData.AddRange(_crlfBytes);
        }

        /// <summary>
        /// Finish generating the request and add finishing formatting.
        /// </summary>
        public void EndForm()
        {
            // The closing delimiter is "--" plus boundary plus "--", with no CRLF after it; no
            // part may be added after this.
            byteData.AddRange(_boundaryBytesWithDashes);
            byteData.AddRange(Encoding.UTF8.GetBytes("--"));
        }

        /// <summary>
        /// Generate the request data from the created content request.
        /// </summary>
        /// <returns>Request body</returns>
        public byte[] GetByteData()
        {
            // This can be called at any time; before EndForm the body has no closing delimiter.
            return byteData.ToArray();
        }

        /// <summary>
        /// Return a content header for setting in the HTTP headers
        /// </summary>
        /// <returns>Content-Type: Content type header</returns>
        public string GetRequestContentHeader()
        {
            // The boundary is quoted here but written unquoted in the body, as multipart parsers
            // strip the quotes.
            return "multipart/form-data; boundary=\"" + Boundary + "\"";
        }

        #region Type Headers
        private byte[] ContentDispositionBytesNormal(string fieldname)
        {
            // Field and file names go in as they are, so a quote character in them would break the
            // header.
            return Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"" + fieldname + "\"");
        }

        private byte[] ContentDispositionBytesFile(string fieldname, string filename)
        {
            return Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"" + fieldname + "\"; filename=\"" + filename + "\"");
        }
        private byte[] ContentTypeHeader(string contentType)
        {
            return Encoding.UTF8.GetBytes("Content-Type: " + contentType);
        }
        #endregion
    }
}
