/*
 * Subclasses WebClient so each request it creates accepts gzip or deflate responses, and keeps the
 * latest request so its response can be closed later.
 */
using System;
using System.Net;

namespace EasyCore
{
    public class GZipWebClient : WebClient
    {
        private HttpWebRequest _request;

        protected override WebRequest GetWebRequest(Uri address)
        {
            // The cast assumes an HTTP or HTTPS address; other schemes would throw here.
            _request = (HttpWebRequest)base.GetWebRequest(address);
            _request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // These settings go on the per-host ServicePoint, so they affect other requests to
            // that host.
            _request.ServicePoint.ConnectionLimit = 10;
            _request.ServicePoint.Expect100Continue = false;
            return _request;
        }

        public void CloseLastWebResponse()
        {
            try
            {
                // Does nothing if no request has been made yet.
                if (_request != null)
                {
                    var response = _request.GetResponse();
                    if (response != null)
                    {
                        response.Close();
                    }
                }
            }
            catch
            {
                // Ignore errors
            }
        }
    }
}
