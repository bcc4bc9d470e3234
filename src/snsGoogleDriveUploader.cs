/*
 * Uploads files to Google Drive through the GData Service. RenewAccessToken tries a saved refresh
 * token before the base renewal, and each page address goes through ProcessLoggedStateByURL before
 * the base handling. After a sign-in, the refresh token is passed to the host through OnChange.
 * UploadImage starts one asynchronous POST per file to the feed root or to the folder in
 * m_sCurrAlbum, with the access token as a Bearer header. Its outcome arrives through onGoogleDone
 * and onGoogleProgress.
 */
using System;
using System.IO;
using EDCSender;
using Google.GData.Client;

namespace edcPlugins
{
    /// <summary>
    /// The Google Drive uploader that the host creates: it signs in from a saved refresh token where it
    /// can, hands a new one to the host, and uploads each file to the Drive folder that the user opened.
    /// </summary>
    public class snsGoogleDriveUploader : snsBaseGoogleUploader
    {
        private const string googleDriveUploadUrl = "https://docs.google.com/feeds/default/private/full";

        public override void RenewAccessToken()
        {
            // ObtainNewGoogleAccessToken runs only when TryLoadGoogleTokenFromProperties returns
            // true; base.RenewAccessToken runs in either case.
            if (TryLoadGoogleTokenFromProperties())
                ObtainNewGoogleAccessToken();
            base.RenewAccessToken();
        }

        public override void ProcessAutorizedURL(string sUrl)
        {
            ProcessLoggedStateByURL(sUrl);
            base.ProcessAutorizedURL(sUrl);
        }

        protected override void navigateToSignedInURL()
        {
            NavigateTo(googleDriveLoginSuccess);
            // With no auth data the page is still opened, but no refresh token is passed to the
            // host from here.
            if (m_googleAuthData != null)
            {
                object refreshToken = m_googleAuthData.refresh_token;
                m_send.OnChange(CEDCSender.GUID_EDCPBase, googleRefreshTokenProperty, ref refreshToken);
            }
        }

        protected override bool UploadImage(string sFile)
        {
            // For the first file, false makes StartUpload call CancelUpload(false), so the batch
            // ends without success and no request is sent.
            if (m_googleAuthData == null || string.IsNullOrEmpty(m_googleAuthData.access_token))
                return false;
            Stream stream;
            try
            {
                stream = File.OpenRead(sFile);
            }
            catch (Exception)
            {
                // An unreadable file is handled like a missing token: false, with no error
                // reported from here.
                return false;
            }
            GDataRequestFactory factory = new GDataRequestFactory(googleConsumerName);
            factory.CustomHeaders.Add("Authorization: Bearer " + m_googleAuthData.access_token);
            Service service = new Service("writely", googleConsumerName);
            service.RequestFactory = factory;
            service.AsyncOperationCompleted += onGoogleDone;
            service.AsyncOperationProgress += onGoogleProgress;
            // An empty m_sCurrAlbum gives the feed root; an id such as F1 gives
            // .../full/folder%3AF1/contents, %3A being an encoded colon.
            string url = string.IsNullOrEmpty(m_sCurrAlbum) ? googleDriveUploadUrl
                : googleDriveUploadUrl + "/folder%3A" + m_sCurrAlbum + "/contents";
            // This returns once the send is started, so true means started, not stored.
            service.StreamSendStreamAsync(new Uri(url), stream, GDataRequestType.Insert, "application/octet-stream", Path.GetFileName(sFile), null);
            return true;
        }
    }
}
