/*
 * Runs after each action it decorates and replaces the response body with a gzip- or
 * deflate-compressed copy, picked from the request's Accept-Encoding header. The whole body is
 * buffered in memory, compressed into a MemoryStream, and wrapped in new content that keeps the
 * original content type and adds a Content-Encoding header.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Filters;

namespace RalvaRa
{
    /// <summary>
    /// Compresses the response body with gzip or deflate when the request accepts it.
    /// </summary>
    public class CompressFilter : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            HttpContent content = context.Response?.Content;
            // Takes the first of gzip or deflate in header order, ignoring q weights except that
            // an entry with q=0 is skipped; an entry with no q counts as accepted. For
            // "deflate;q=0, GZIP" the result is gzip.
            string encoding = context.Request.Headers.AcceptEncoding
                .Where(e => e.Quality != 0)
                .Select(e => e.Value.ToLowerInvariant())
                .FirstOrDefault(e => e == "gzip" || e == "deflate");
            if (content == null || encoding == null)
                return;

            // .Result blocks the request thread until the whole body has been read.
            byte[] body = content.ReadAsByteArrayAsync().Result;
            MemoryStream output = new MemoryStream();
            // leaveOpen true keeps output usable after the compressor is disposed. Disposing it
            // flushes the last compressed block, so output.ToArray must run after this using
            // block.
            using (Stream zip = encoding == "gzip"
                ? (Stream)new GZipStream(output, CompressionMode.Compress, true)
                : new DeflateStream(output, CompressionMode.Compress, true))
            {
                zip.Write(body, 0, body.Length);
            }

            ByteArrayContent compressed = new ByteArrayContent(output.ToArray());
            compressed.Headers.ContentType = content.Headers.ContentType;
            compressed.Headers.ContentEncoding.Add(encoding);
            context.Response.Content = compressed;
        }
    }
}
