// Stand-in: the plain HTTP listener that the stand-ins for Dynamics NAV and the Selletec service serve on.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// Serves the requests under a prefix one at a time on a background thread.
    /// </summary>
    public abstract class HttpStandIn : IDisposable
    {
        #region Fields

        private readonly HttpListener _listener = new HttpListener();

        #endregion

        #region Constructors

        protected HttpStandIn(string prefix)
        {
            Prefix = prefix;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        #endregion

        #region Properties

        public string Prefix { get; }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            _listener.Close();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Answers a request to the path below the prefix; the status stays 200 unless it is set.
        /// </summary>
        protected abstract string Answer(string method, string path, string body, ref int status);

        #endregion

        #region Private Methods

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url.AbsolutePath.Substring(new Uri(Prefix).AbsolutePath.Length);
                int status = 200;
                byte[] answer = Encoding.UTF8.GetBytes(Answer(context.Request.HttpMethod, path, body, ref status));

                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        #endregion
    }
}
