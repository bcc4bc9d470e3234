using System;
using System.Windows.Forms;
using EDCSender;

namespace edcPlugins
{
    /// <summary>
    /// Base of the uploader plug-ins: keeps what the host hands in, passes each page that the browser
    /// reaches to ProcessAutorizedURL, and runs a batch of uploads one file at a time.
    /// </summary>
    public abstract class snsBaseUploader
    {
        protected WebBrowser uploadBrowser;
        protected CEDCSender m_send;
        protected ErrorHandler m_errorHandler;
        protected Array m_sFiles;
        protected int m_percent;
        protected bool m_bCancel;

        public virtual void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles, string status)
        {
            uploadBrowser = browser;
            m_send = send;
            m_errorHandler = errorHandler;
            m_sFiles = listOfFiles;
            uploadBrowser.Navigated += delegate(object sender, WebBrowserNavigatedEventArgs e)
            {
                ProcessAutorizedURL(e.Url.ToString());
            };
        }

        public abstract void ResetToken();

        public abstract void ProcessAutorizedURL(string sUrl);

        protected abstract bool UploadImage(string sFile);

        /// <summary>
        /// Starts a batch with the first file; the completion callbacks carry it on to the next ones.
        /// </summary>
        public virtual void StartUpload()
        {
            m_percent = 0;
            m_bCancel = false;
            if (!UploadImage((string)m_sFiles.GetValue(0)))
                CancelUpload(false);
        }

        protected void NavigateTo(string url)
        {
            if (uploadBrowser.InvokeRequired)
                uploadBrowser.BeginInvoke(new Action<string>(uploadBrowser.Navigate), url);
            else
                uploadBrowser.Navigate(url);
        }

        protected void NavigateToBlank()
        {
            NavigateTo("about:blank");
        }

        protected bool IsLoggedOut(string url)
        {
            return url.Contains("accounts.google.com/Logout");
        }

        protected void CancelUpload(bool bSuccess)
        {
            m_bCancel = true;
            if (bSuccess)
            {
                object scale = (uint)100;
                m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref scale);
            }
            m_send.StopProgress();
        }
    }
}
