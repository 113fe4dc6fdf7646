/*
 * Extension helpers for HttpListener requests and responses: writing UTF-8 text, HTML or XML
 * bodies with exact lengths, reading a body as XML, streaming a file out, and splitting a
 * multipart body into parts. parseMultipart reads the whole body into memory and finds every
 * boundary with findLocations. For each pair of neighbouring boundaries, it finds the blank line
 * that ends that part's headers. Parts hold a reference to the shared body array with an offset
 * and length instead of copies of their bytes.
 */
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System;

namespace CALTADEX.CALVORIX.Service {
    public static class StreamExtensions {

        public static string contentBoundary(this HttpListenerRequest req) {
            // Takes the second ';'-separated piece of Content-Type, keeps the text after its first
            // '=', strips quotes and adds "--" in front. Example: multipart/form-data;
            // boundary="abc" gives --abc. Indexing throws when there is no ';' or no '='.
            return "--" + req.ContentType.Split(';')[1].Split('=')[1].Trim('"');
        }

        public static Task writeUTF8(this HttpListenerResponse res, string utf8, string mime) {
            byte[] content = Encoding.UTF8.GetBytes(utf8);
            res.ContentLength64 = content.Length;
            res.ContentType = mime;
            return res.OutputStream.WriteAsync(content, 0, content.Length);
        }


        public static Task writeHTML(this HttpListenerResponse res, string str) { 
            return writeUTF8(res, str, "text/html");
        }

        /// <summary>
        /// Wraps content in an element named node; content can be anything XElement accepts, such
        /// as text or child elements.
        /// </summary>
        public static Task writeXML(this HttpListenerResponse res, string node, object content) {
            return writeXML(res, new XElement(XName.Get(node), content));
        }

        /// <summary>
        /// ServerAPI's handlers reach this through ctx.Response.writeXML.
        /// </summary>
        public static Task writeXML(this HttpListenerResponse res, XElement xml) {
            byte[] content = Encoding.UTF8.GetBytes(xml.ToString());
            res.ContentLength64 = content.Length;
            res.ContentType = "application/xml";
            return res.OutputStream.WriteAsync(content, 0, content.Length);
        }


        public static async Task<XElement> XMLContent(this HttpListenerRequest req) {
            using(var reader = new StreamReader(req.InputStream, UTF8Encoding.UTF8)) {
                string body = await reader.ReadToEndAsync();
                return XElement.Parse(body);
            }
        }


        /// <summary>
        /// Copies in 64 KB chunks until a read returns 0. len is only announced as Content-Length,
        /// so it has to equal the number of bytes the stream actually yields.
        /// </summary>
        public static async Task pipeFileToOutputStream(Stream file, long len, HttpListenerResponse res) {
            res.ContentLength64 = len;

            byte[] buf = new byte[64 * 1024];
            int bytesRead;

            while ((bytesRead = await file.ReadAsync(buf, 0, buf.Length)) > 0) await res.OutputStream.WriteAsync(buf, 0, bytesRead);
        }


        /// <summary>
        /// content is the whole request body, shared by all parts. A part's bytes run from
        /// contentOffset for contentLength bytes.
        /// </summary>
        public class MultipartPart {
            public string contentDisposition { get; set; }
            public string filename { get; set; }

            public byte[] content { get; set; }
            public int contentOffset { get; set; }
            public int contentLength { get; set; }
        }

        public static async Task<IEnumerable<MultipartPart>> parseMultipart(this HttpListenerRequest req) { 

            byte[] boundary = req.ContentEncoding.GetBytes(req.contentBoundary()); // the --blah--blah that precedes each part of the multipart request;
            byte[] contentSeperator = req.ContentEncoding.GetBytes("\r\n\r\n"); 

            byte[] body = await readToEnd(req.InputStream);

            // Only the gaps between neighbouring boundaries hold parts, so n boundaries give n-1
            // parts. The closing --boundary-- marker is found too, because its prefix matches, and
            // so it ends the last part.
            int[] boundaryLocations = findLocations(body, 0, body.Length, boundary);

            List<MultipartPart> parts = new List<MultipartPart>();

            for (int i = 1; i < boundaryLocations.Length; i++) {
                int startOfPart = boundaryLocations[i-1] + boundary.Length;
                int endOfPart = boundaryLocations[i];

                // Headers end at the first blank line inside the part. Indexing seperatorLoc[0]
                // throws when a part has no blank line.
                int[] seperatorLoc = findLocations(body, startOfPart, endOfPart, contentSeperator);

                string[] lines = req.ContentEncoding.GetString(body, startOfPart, seperatorLoc[0] - startOfPart).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Substring(20) drops the Content-Disposition: prefix. filename is read from its
                // own filename: header line, not from the disposition value.
                string contentDisposition = lines.FirstOrDefault(x => x.StartsWith("Content-Disposition:"))?.Substring(20)?.Trim();
                string filename = lines.FirstOrDefault(x => x.StartsWith("filename:"))?.Substring(9)?.Trim();

                // Example: if the separator starts at 100 and the next boundary at 150, the offset
                // is 104 and the length is 150-100-4-2 = 44, which leaves out the CRLF before the
                // boundary.
                parts.Add(new MultipartPart { 
                    content = body,
                    contentOffset = seperatorLoc[0] + contentSeperator.Length,
                    contentLength = (endOfPart - seperatorLoc[0] - contentSeperator.Length - 2), // -2 is for the \r\n before the boundary begins
                    contentDisposition = contentDisposition ?? "",
                    filename = filename == null ? "" : Uri.UnescapeDataString(filename) // LOL .net, treating filename as an actual uri!
                });
            }

            return parts;
        }

        /// <summary>
        /// Scans positions from start up to end and records each match, jumping past a match so
        /// matches never overlap. A match may begin before end and run past it. compare rejects any
        /// position where the pattern would run past the end of the array.
        /// </summary>
        static int[] findLocations(byte[] bytes, int start, int end, byte[] pattern) {
            bool compare(long pos) {
                for (int i = 0; i < pattern.Length; ++i) if (i + pos >= bytes.Length || bytes[i + pos] != pattern[i]) return false;
                return true;
            }


            int bodyOffset = start;
            List<int> found = new List<int>();

            while (bodyOffset < end) {
                if (compare(bodyOffset)) {
                    found.Add(bodyOffset);
                    bodyOffset += pattern.Length;
                } else bodyOffset += 1;
            }

            return found.ToArray();
        }

        /// <summary>
        /// Reads up to chunkSize bytes at a time into a MemoryStream until a read returns 0, then
        /// returns everything collected.
        /// </summary>
        public static async Task<byte[]> readToEnd(Stream inputStream, int chunkSize = 4096) {
            using(MemoryStream ms = new MemoryStream()) {
                byte[] buffer = new byte[chunkSize];

                while(true) {
                    int r = await inputStream.ReadAsync(buffer, 0, chunkSize);
                    if (r < 1) return ms.ToArray(); // end
                    await ms.WriteAsync(buffer, 0, r);
                }
            }
        }
    }
}
