// Stand-in for Google's servers, which can't be reached here: an HttpListener on 127.0.0.1 that plays the
// OAuth 2 token service and Drive's upload feed, storing each upload under a folder of its own.
// Starting it points the fixed Google addresses of the code at it (WebRequest.RegisterPrefix).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class GoogleStandIn : IDisposable
    {
        private const string uploadPath = "/feeds/default/private/full";

        private static GoogleStandIn s_current;

        private readonly HttpListener m_listener = new HttpListener();
        private readonly HashSet<string> m_accessTokens = new HashSet<string>();
        private readonly HashSet<string> m_refreshTokens = new HashSet<string>();
        private readonly string m_address;

        /// <summary>Where the uploads are stored, in a sub-folder per Drive folder id ("root" for none).</summary>
        public string Folder { get; }

        /// <summary>Starts the stand-in and sends the requests for Google's addresses to it from now on.</summary>
        public GoogleStandIn(string folder)
        {
            Folder = folder;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_listener.Prefixes.Add(m_address);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            if (s_current == null)
            {
                WebRequest.RegisterPrefix("https://accounts.google.com/", new Redirect());
                WebRequest.RegisterPrefix("https://docs.google.com/", new Redirect());
            }
            s_current = this;
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(s_current.m_address + uri.PathAndQuery.Substring(1));
                request.Proxy = null;
                return request;
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    string path = Uri.UnescapeDataString(context.Request.RawUrl.Split('?')[0]);
                    bool post = context.Request.HttpMethod == "POST";
                    if (post && path == "/o/oauth2/token")
                        Token(context);
                    else if (post && path.StartsWith(uploadPath))
                        Upload(context, path.Substring(uploadPath.Length));
                    else
                        context.Response.StatusCode = 404;
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// This stub accepts any non-empty code and ignores client_id, client_secret and
        /// redirect_uri. Google's token endpoint checks them and rejects a code that has already
        /// been used.
        /// </summary>
        private void Token(HttpListenerContext context)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                foreach (string pair in reader.ReadToEnd().Split('&'))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
                }
            }
            form.TryGetValue("grant_type", out string grant);
            form.TryGetValue("code", out string code);
            form.TryGetValue("refresh_token", out string refresh);
            string json;
            if (grant == "authorization_code" && !string.IsNullOrEmpty(code))
            {
                refresh = NewToken(m_refreshTokens);
                json = "\"access_token\":\"" + NewToken(m_accessTokens) + "\",\"refresh_token\":\"" + refresh + "\",";
            }
            else if (grant == "refresh_token" && refresh != null && m_refreshTokens.Contains(refresh))
            {
                json = "\"access_token\":\"" + NewToken(m_accessTokens) + "\",";
            }
            else
            {
                context.Response.StatusCode = 400;
                json = "\"error\":\"invalid_grant\",";
            }
            byte[] body = Encoding.UTF8.GetBytes("{" + json + "\"expires_in\":3600,\"token_type\":\"Bearer\"}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static string NewToken(HashSet<string> issued)
        {
            string token = Guid.NewGuid().ToString("N");
            issued.Add(token);
            return token;
        }

        /// <summary>Stores the body of an upload to the root ("") or to "/folder:ID/contents".</summary>
        private void Upload(HttpListenerContext context, string target)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !m_accessTokens.Contains(authorization.Substring(7)))
            {
                context.Response.StatusCode = 401;
                return;
            }
            string folder = "root";
            if (target.StartsWith("/folder:") && target.EndsWith("/contents"))
                folder = Path.GetFileName(target.Substring(8, target.Length - 17));
            else if (target != "")
            {
                context.Response.StatusCode = 404;
                return;
            }
            string directory = Path.Combine(Folder, folder);
            Directory.CreateDirectory(directory);
            using (FileStream file = File.Create(Path.Combine(directory, Path.GetFileName(context.Request.Headers["Slug"]))))
                context.Request.InputStream.CopyTo(file);
            context.Response.StatusCode = 201;
        }
    }
}
