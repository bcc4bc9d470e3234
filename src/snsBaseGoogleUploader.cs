/*
 * Base class for upload plugins that sign in to Google with OAuth 2.0 inside an embedded browser
 * and hold the resulting tokens in m_googleAuthData. Init hands InitPlugin to a thread-pool
 * thread, which clears the tokens and calls RenewAccessToken; with no tokens, that navigates the
 * browser to the consent page. ProcessAutorizedURL reads each browser URL it is given. On the
 * redirect URI it trades the authorization code for tokens, and on other URLs it tracks the
 * current folder and logout. A stored refresh token can be loaded and exchanged for a fresh access
 * token. The upload callbacks walk m_sFiles, using m_percent as the current file index, and report
 * overall progress.
 */
using System;
using System.Windows.Forms;
using System.Net;

using System.Text;
using System.IO;
using EDCSender;

namespace edcPlugins
{
    public abstract class snsBaseGoogleUploader : snsBaseUploader
    {

        protected const string googleUnregKey = "anonymous";
        protected const string googleUnregSecret = "anonymous";
        protected const string googleConsumerName = "Easy Document Creator";

        protected const string googlePicasaRequestUrl = "https://www.google.com/accounts/OAuthGetRequestToken?scope=https://picasaweb.google.com/data&xoauth_displayname=Easy%20Document%20Creator";
        protected const string googleDocsRequestUrl = "https://www.google.com/accounts/OAuthGetRequestToken?scope=https://docs.google.com/feeds&xoauth_displayname=Easy%20Document%20Creator";      
        protected const string googleAuthorizeUrl = "https://www.google.com/accounts/OAuthAuthorizeToken";
        protected const string googleAccessUrl = "https://www.google.com/accounts/OAuthGetAccessToken";

        protected const string googleDefaultAlbum = "default";

        //Variables for Googleplus client authentication
        protected const string googleClientID = "YOUR_GOOGLE_CLIENT_ID";
        protected const string googleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        
        protected const string googleO2TokenValidationUrlPattern = "https://www.googleapis.com/oauth2/v1/tokeninfo?access_token={0}";
        /// <summary>
        /// Placeholders: {0} is the "+"-joined scope list, {1} the redirect URI, {2} the client ID;
        /// offline access with forced approval asks for a refresh token on every consent.
        /// </summary>
        protected const string googleO2AuthEndPointPattern = "https://accounts.google.com/o/oauth2/auth?scope={0}&state=%2Fprofile&redirect_uri={1}&response_type=code&client_id={2}&approval_prompt=force&access_type=offline";

        protected const string googleUserInfoPattern = "https://www.googleapis.com/oauth2/v1/userinfo?access_token={0}";

        public const string PicasaLoginSuccess = "accounts.google.com/o/oauth2/postmessageRelay?parent=";
        public const string googleLoginSuccess = "plus.google.com/u/0/_/notifications/";
        public const string googleDriveLoginSuccess = "https://docs.google.com/#home";
        public const string googleLoginUrl = "plus.google.com/?hl";
        //Redirects after the login sequence
        public const string googleDriveWarning = "drive.google.com/drive/?rfd=1#home";

        /// <summary>
        /// Marker in a folder URL; the text after it is taken as the current album in
        /// ProcessAutorizedURL.
        /// </summary>
        protected const string googleFolderUrl = "ddrp=1#folders/";
        /// <summary>
        /// Property key under which TryLoadGoogleTokenFromProperties reads a saved refresh token.
        /// </summary>
        protected const string googleRefreshTokenProperty = "boot.save.sns.googledocs.refresh_token";
        
        /// <summary>
        /// Folder id taken from the latest folder URL; an empty string means no folder is selected.
        /// </summary>
        protected string m_sCurrAlbum;
        protected string m_sToken;

        /// <summary>
        /// DataContractJsonSerializer fills these public fields by name, so each name must match
        /// its key in the token endpoint's JSON reply.
        /// </summary>
        public class GoogleAuthData
        {
            public string access_token;
            public uint expires_in;
            public string token_type;
            public string refresh_token;
        }

        /// <summary>
        /// A refresh-grant reply carries no refresh_token, so it is parsed into this type and its
        /// values are copied into the held GoogleAuthData.
        /// </summary>
        public class GoogleAuthRefreshData
        {
            public string access_token;
            public uint expires_in;
            public string token_type;
        }
        
        protected GoogleAuthData m_googleAuthData;
        
        /// <summary>
        /// Moved by ProcessLoggedStateByURL from INITIAL to TRIED_IN to LOGGED_ID, with LOGGED_OUT
        /// able to follow from any state.
        /// </summary>
        public enum LoginStatus { INITIAL, TRIED_IN, LOGGED_ID,  LOGGED_OUT, DICONNECTED }

        protected LoginStatus m_loggingState;

        protected delegate void InitDelegate(CEDCSender send);

        public override void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles, string status)
        {
            // The base setup runs first, so m_send and m_errorHandler are set before InitPlugin
            // uses them.
            base.Init(browser, send, errorHandler, listOfFiles, status);
            InitDelegate del = new InitDelegate(InitPlugin);
            // Runs InitPlugin on a thread-pool thread, so Init returns before the tokens are reset
            // and the browser is navigated.
            del.BeginInvoke(send, null, null);
        }

        public virtual void RenewAccessToken()
        {
            // Raises the process-wide limit on concurrent connections per host, not just the limit
            // for this plugin.
            ServicePointManager.DefaultConnectionLimit = 10000;
            //If there is no token, sign in
            if (m_googleAuthData == null)
            {
                // With no tokens held, builds the consent URL for the three scopes joined by "+",
                // and the browser is sent there to sign in.
                string requestUrl = String.Format(googleO2AuthEndPointPattern, "https://docs.google.com/feeds" +
                    "+https://picasaweb.google.com/data" +
                    "+https://www.googleapis.com/auth/plus.me",
                    "http://www.quavilor.com/edc", googleClientID);
                NavigateTo(requestUrl);
                return;
            }
            // With tokens already held, subclasses choose where to go through this hook; the base
            // version does nothing.
            navigateToSignedInURL();
        }

        public void InitPlugin(CEDCSender send)
        {
            // Clears tokens first, so the RenewAccessToken call below always takes the sign-in
            // branch.
            ResetToken();
            m_loggingState = LoginStatus.INITIAL;
            m_send.StopProgress();
            RenewAccessToken();
        }

        
        public override void ResetToken()
        {
            m_googleAuthData = null;
            m_sCurrAlbum = "";
        }

        /// <summary>
        /// Every URL passes through all the checks below, including the redirect URL handled in the
        /// first block.
        /// </summary>
        public override  void ProcessAutorizedURL(string sUrl)
        {
            //Check logged
            if (sUrl.IndexOf("http://www.quavilor.com/edc") == 0)
            {
                m_sCurrAlbum = "";
                const string code = "&code=";
                int index = sUrl.IndexOf(code);
                if (index > -1)
                {
                    // Everything after the first "&code=" becomes the code, including any later
                    // parameters; e.g. "...?state=x&code=abc" gives "abc".
                    string recCode = sUrl.Substring(index + code.Length);

                    //Client code -> Client ID, Client Secret, Redirect URI + our recieved authorization code-> Access Token, Refresh Token
                    string postData = String.Format("code={0}&client_id={1}&client_secret={2}&redirect_uri={3}&grant_type=authorization_code",
                        Google.GData.Client.HttpUtility.UrlEncode(recCode), Google.GData.Client.HttpUtility.UrlEncode(googleClientID), Google.GData.Client.HttpUtility.UrlEncode(googleClientSecret), Google.GData.Client.HttpUtility.UrlEncode("http://www.quavilor.com/edc"));
                  
                    HttpWebRequest postRequest = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
                    postRequest.Method = "POST";
                    // ContentLength must equal the UTF-8 byte count written below, or the request
                    // fails.
                    byte[] data = Encoding.UTF8.GetBytes(postData);
                    postRequest.ContentType = "application/x-www-form-urlencoded";
                    postRequest.ContentLength = data.Length;
                   
                    try
                    {
                        using (Stream stream = postRequest.GetRequestStream())
                        {
                            stream.Write(data, 0, data.Length);
                            // Closing the stream completes the body before GetResponse sends the
                            // request and waits for the reply.
                            stream.Close(); // Commited the bytes to the actual request stream

                            WebResponse webResponse = postRequest.GetResponse();
                            using (Stream inResponseStream = webResponse.GetResponseStream())
                            {
                                System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(GoogleAuthData));
                                try
                                {
                                    m_googleAuthData = serializer.ReadObject(inResponseStream) as GoogleAuthData;
                                    // Throws when the reply had no refresh_token, which sends
                                    // control to the catch so partial tokens are dropped and the
                                    // error is reported.
                                    m_googleAuthData.refresh_token.ToString();

                                }
                                catch (Exception ex)
                                {
                                    m_googleAuthData = null;
                                    m_errorHandler.ReportError(this, ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_errorHandler.ReportError(this, ex);
                    }
                    // A failed token request or read is reported above and leaves no partial auth
                    // data, so the state becomes LOGGED_ID only when tokens are held.
                    if (m_googleAuthData != null)
                    {
                        m_loggingState = LoginStatus.LOGGED_ID;
                        navigateToSignedInURL();
                    }
                    else
                    {
                        NavigateToBlank();
                    }
                }
                else
                {
                    NavigateToBlank();
                }
            }


           
            // folder changed, so stop adding more than max album
            int n = sUrl.IndexOf(googleFolderUrl);
            if (n >= 0)
            {
                int pos = n+ googleFolderUrl.Length;
                m_sCurrAlbum = sUrl.Substring(pos);

            }
           
           // Returning to the drive root clears the album, and this runs after the folder check,
           // so it wins when both match.
           if (sUrl.IndexOf("my-drive") >= 0)
           {
               m_sCurrAlbum = "";
           }

           if (IsLoggedOut(sUrl))
           {
               m_loggingState = LoginStatus.LOGGED_OUT;
               ResetToken();
           }
           // Reads the state set just above, so a logout seen in this URL can restart sign-in here
           // if the URL is also the sign-in page.
           if (m_loggingState.Equals(LoginStatus.LOGGED_OUT))
           {
               if ((m_googleAuthData == null && 
                   sUrl.Contains("accounts.google.com/ServiceLogin?elo=1")))
               {
                   RenewAccessToken();
               }
           }
        }

        /// <summary>
        /// Only loads when no tokens are held; on success the data holds just the refresh token,
        /// and ObtainNewGoogleAccessToken must fill the access token.
        /// </summary>
        protected bool TryLoadGoogleTokenFromProperties()
        {
            object refreshToken = 0;
            if (m_googleAuthData == null &&
                m_send.Read(googleRefreshTokenProperty, ref refreshToken, IntPtr.Zero) == (uint)snsErrorOperation.EDC_SNS_ERROR_SUCCESS)
            {
                m_googleAuthData = new GoogleAuthData();
                m_googleAuthData.refresh_token = refreshToken.ToString();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the refresh-token grant to get a new access token, expiry and type while keeping
        /// the held refresh token.
        /// </summary>
        protected bool ObtainNewGoogleAccessToken()
        {
            bool result = false;
            string postData = "client_id={0}&client_secret={1}&refresh_token={2}&grant_type=refresh_token";
            if (m_googleAuthData != null)
            {
                string data = string.Format(postData, Google.GData.Client.HttpUtility.UrlEncode(googleClientID), Google.GData.Client.HttpUtility.UrlEncode(googleClientSecret), Google.GData.Client.HttpUtility.UrlEncode(m_googleAuthData.refresh_token));
                try
                {
                    HttpWebRequest postRequest = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
                    postRequest.Method = "POST";
                    byte[] databytes = Encoding.UTF8.GetBytes(data);
                    postRequest.ContentType = "application/x-www-form-urlencoded";
                    postRequest.ContentLength = databytes.Length;
                    using (Stream stream = postRequest.GetRequestStream())
                    {
                        stream.Write(databytes, 0, databytes.Length);
                        stream.Close(); // Commited the bytes to the actual request stream
                        WebResponse webResponse = postRequest.GetResponse();
                        using (Stream inResponseStream = webResponse.GetResponseStream())
                        {
                            System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(GoogleAuthRefreshData));
                            try
                            {
                                // A parse failure here is not reported, but it leaves result
                                // false, so the tokens are cleared below.
                                GoogleAuthRefreshData respond = serializer.ReadObject(inResponseStream) as GoogleAuthRefreshData;
                                m_googleAuthData.access_token = respond.access_token;
                                m_googleAuthData.expires_in = respond.expires_in;
                                m_googleAuthData.token_type = respond.token_type;
                                result = true;

                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    m_errorHandler.ReportError(this, ex);
                }
            }
            // Any failure, including having no tokens to start with, leaves m_googleAuthData null,
            // so the next RenewAccessToken goes back through sign-in.
            if (!result) {
                m_googleAuthData = null;
            }
            return result;
        }

        #region IAsyncStreamWriterOwner callbacks
        /// <summary>
        /// Called when one file's async upload finishes; an error or cancel ends the batch without
        /// success, otherwise continueUpload starts the next file.
        /// </summary>
        protected void onGoogleDone(object sender, Google.GData.Client.AsyncOperationCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    processException(e.Error);
                    CancelUpload(false);
                    uploadBrowser.Refresh();
                    return;
                }

                if (continueUpload())
                    return;

                // Reached only when no next file exists, so the batch ends with success.
                CancelUpload(true);
                uploadBrowser.Refresh();
                return;
            }

            CancelUpload(false);
            uploadBrowser.Refresh();
        }
        /// <summary>
        /// Scales one file's percentage into the whole batch; e.g. 4 files, m_percent 1, 50% done
        /// gives 50/4 + 100/4 = 37.5, sent as 37.
        /// </summary>
        protected void onGoogleProgress(object sender, Google.GData.Client.AsyncOperationProgressEventArgs e)
        {
            float factor = m_sFiles.Length;
            object scale = (uint)(e.ProgressPercentage / factor + m_percent * 100 / factor);
            if (m_send != null)
                m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref scale);
        }
        #endregion

        protected virtual void navigateToSignedInURL()
        {
            //At least the Drive plugin needs a specific process here
        }

        /// <summary>
        /// Moves to the next file index. It returns true whenever a next file exists and the batch
        /// is not cancelled, even if UploadImage refuses that file. In that case no completion
        /// event follows, so the batch is stopped here without success.
        /// </summary>
        protected virtual bool continueUpload()
        {
            m_percent++;
            // m_percent is now the index of the next file; e.g. with 3 files, finishing index 2
            // makes it 3, so this returns false and the batch completes.
            if (!m_bCancel && m_percent < m_sFiles.Length)
            {
                if (UploadImage((string)m_sFiles.GetValue(m_percent)))
                {
                     // Reports the share of files already finished; e.g. index 1 of 4 gives 25.
                     object scale = (uint)((float)(m_percent * 100) / m_sFiles.Length);
                     if (m_send != null)
                     {
                         m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref scale);
                         m_send.Refresh(); //Tell the browser to do something
                     }


                }
                else
                {
                    CancelUpload(false);
                }
                return true;
            }
            return false;

        }

        /// <summary>
        /// Starts from the generic upload error and narrows it only for library LoggedException
        /// types; a captcha request returns without reporting anything.
        /// </summary>
        protected void processException(Exception ex)
        {
            int error = (int)snsErrorOperation.EDC_SNS_ERROR_UPLOAD;
            if (ex is Google.GData.Client.LoggedException)
            {
                if (ex is Google.GData.Client.AuthenticationException)
                {
                    if (ex is Google.GData.Client.ServiceUnavailableException)
                    {
                        error = (int)snsErrorOperation.EDC_SNS_ERROR_SERVICE_DOWN;
                    }
                    else if (ex is Google.GData.Client.CaptchaRequiredException)
                    {
                        return;
                    }
                    else
                    {
                        error = (int)snsErrorOperation.EDC_SNS_ERROR_AUTHENTICATION;
                    }
                }
                // Checked after the authentication branch, so a GDataRequestException always ends
                // up reported as forbidden.
                if (ex is Google.GData.Client.GDataRequestException)
                {
                    error = (int)snsErrorOperation.EDC_SNS_ERROR_FORBIDDEN;
                }
            }

            m_errorHandler.ReportError(this, error);
        }

        /// <summary>
        /// Each branch tests the state as it was on entry, so one URL moves the state forward at
        /// most one step.
        /// </summary>
        protected virtual void ProcessLoggedStateByURL(string urlIncoming)
        {
            LoginStatus newState = m_loggingState;

            if(m_loggingState.Equals(LoginStatus.INITIAL))
            {
                if (urlIncoming.Contains("ServiceLoginAuth") || 
                    urlIncoming.Contains("accounts.google.com/o/oauth2/auth"))
                {
                    newState = LoginStatus.TRIED_IN;

                }

            }

            if(m_loggingState.Equals(LoginStatus.TRIED_IN))
            {
                if (urlIncoming.Contains("docs.google.com"))
                {
                    newState = LoginStatus.LOGGED_ID;
                }

            }

            if (IsLoggedOut(urlIncoming))
            {
                newState = LoginStatus.LOGGED_OUT;
                m_googleAuthData = null;
            }

            // Restarts sign-in only on a call after the one that saw the logout, and with a scope
            // list that leaves out the profile scope used by RenewAccessToken.
            if (m_loggingState.Equals(LoginStatus.LOGGED_OUT))
            {
                if (m_googleAuthData == null)
                {
                    newState = LoginStatus.INITIAL;
                    string requestUrl = String.Format(googleO2AuthEndPointPattern, "https://docs.google.com/feeds" +
                    "+https://picasaweb.google.com/data", "http://www.quavilor.com/edc", googleClientID);
                    NavigateTo(requestUrl);
                }
            }
            // m_send.Refresh runs only when the state actually changed.
            if (!newState.Equals(m_loggingState))
            {
                m_loggingState = newState;
                m_send.Refresh();
            }
        }
    }
}
