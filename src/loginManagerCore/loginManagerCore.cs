/*
 * Manages a local user's login session against an identity server. It logs in by POSTing
 * credentials, keeps the returned tokens in a per-user XML file, and hands out access tokens or
 * token-bearing URLs, refreshing the access token once its JWT "exp" claim has passed. Every
 * public entry point starts from getLoggedinUserData. When SWHttpService.isPlatFormSupported or
 * use3DpassportID is true, that method builds the session from JSON, either data supplied through
 * the setters or a response fetched from SWHttpService. Otherwise it reads the XML file, checks
 * its stored machine id and decodes its stored access token. doUserLogin calls userLogin only when
 * no session is found and then writes the result to the file; doUserLogout either calls the
 * service logout or posts to the server's logout endpoint and deletes the file. Server and parsing
 * failures surface as LoginManagerException carrying a loginManagerStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using loginManagerUtils;

namespace loginManagerCore
{
    /// <summary>
    /// Session data is not cached in fields: each public call rebuilds it through
    /// getLoggedinUserData, either by rereading the XML file or by reparsing or refetching the
    /// JSON.
    /// </summary>
    public class LoginManagerCore
    {
      
        /// <summary>
        /// When true, doUserLogin and refreshAccessToken write the session, with its password
        /// cleared, to the XML file.
        /// </summary>
        private bool mPersistSession = true;
        /// <summary>
        /// Together with mlogger, this decides whether logMessage writes anything.
        /// </summary>
        private bool DebugModeOn = false;
        private DebugLogger mlogger;

        /* Adding new member variables for HTML Data supplied by SolidWorks */
        private string mLoginPageHtmlData;
        /// <summary>
        /// Read by getLoggedinUserData under its "values" key when isCookieSet is true; the
        /// response fetched from SWHttpService is also stored here.
        /// </summary>
        private string mLoginPageJSONRawData;
        /// <summary>
        /// When true, and both the HTML and JSON data have been set, getLoggedinUserData parses the
        /// supplied JSON instead of fetching it; the service branch of doUserLogout sets it back to
        /// false.
        /// </summary>
        public bool isCookieSet = false;

        /*Constructor with optional arguments*/
        public LoginManagerCore(bool DebugModeOnVal = false,
                                DebugLogger logger = null)
        {
            // Both arguments are optional, so a bare constructor gives a manager that logs
            // nothing.
            DebugModeOn = DebugModeOnVal;
            mlogger = logger;
        }

        /* These two functions are only used when calling the library via MAC solidworks */
        public void setLoginPageHTMLData(string htmlstring)
        {
            // A null argument is ignored and the previous value is kept, so these setters cannot
            // clear the data.
            if (htmlstring != null)
            {
                mLoginPageHtmlData = htmlstring;
            }

        }

        /// <summary>
        /// As with the HTML setter, null leaves the stored JSON unchanged.
        /// </summary>
        public void setLoginPageJSONData(string jsonrawstr)
        {
            if (jsonrawstr != null)
            {
                mLoginPageJSONRawData = jsonrawstr;
            }
        }

        /// <summary>
        /// Messages are dropped silently unless debug mode is on and a logger was given.
        /// </summary>
        private void logMessage(string msg)
        {
            if (DebugModeOn && mlogger != null)
            {
                mlogger.logDebugMsg(msg);
            }
        }



        /* userSessionData member function descriptions*/
        public string getUserDetailsFileName(string windowsUserName)
        {
            //File path {Local-app-Vendor}\Credentials\ud.xml
            string VendorPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\SolidWorks\Credentials";
            // CreateDirectory does nothing when the folder already exists, so every call can run
            // it; the path depends only on the process's local application data folder, not on
            // windowsUserName.
            System.IO.Directory.CreateDirectory(VendorPath);
            return VendorPath + @"\ud.xml";
        }

        /// <summary>
        /// The id is a hash of windowsUserName joined to the device name from MiscUtils, so the
        /// same user on the same device always reproduces it. A file written for another user or
        /// device therefore fails isMachineIdValid.
        /// </summary>
        private string getMachineId(string windowsUserName)
        {
            //get device id from MiscUtils
            string deviceId = MiscUtils.GetUniqueName();
            return MiscUtils.GetStringHash(windowsUserName + deviceId);
        }

        /// <summary>
        /// Compares the stored id with one recomputed now; a null idIn gives false, because
        /// string.Equals(null) returns false.
        /// </summary>
        private bool isMachineIdValid(string idIn, string windowsUserName)
        {
            String currMcId = getMachineId(windowsUserName);

            if (currMcId.Equals(idIn))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no session, and throws RE_AUTHENTICATE_REQUIRED when the
        /// stored access token cannot be decoded. The result is rebuilt on every call, so callers
        /// see the current file or service state.
        /// </summary>
        private userSessionData getLoggedinUserData(string windowsUserName)
        {
            dynamic decodedToken = null;
            userSessionData userData = null;
            dynamic decodedjwtRawData = null;
         
            // This choice of branch decides where a session comes from: the JSON service path when
            // either SWHttpService check passes, the XML file otherwise.
            if(SWHttpService.isPlatFormSupported() || SWHttpService.use3DpassportID())
            {
                try
                {
                    // All three conditions must hold; if any is missing, the code fetches from
                    // SWHttpService even when JSON was supplied.
                    if (isCookieSet == true && mLoginPageHtmlData != null && mLoginPageJSONRawData != null)
                    {
                        // DeserializeObject returns a Dictionary<string, object> for a JSON
                        // object, so later indexing by a missing key throws KeyNotFoundException,
                        // which the catch below turns into a null result.
                        decodedToken = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(mLoginPageJSONRawData);

                        if (decodedToken != null)
                        {
                            //get the user data from HTML raw string supplied 
                            decodedjwtRawData = decodedToken["values"];
                        }
                    }
                    else
                    {
                        // The chained assignment keeps the fetched response in
                        // mLoginPageJSONRawData as well as parsing it here.
                        String jsonresponse = mLoginPageJSONRawData = SWHttpService.GetUserInformation(SWHttpService.GetPassportUrl(), SWHttpService.GetCASCookie());

                        decodedToken = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(jsonresponse);

                        // The fetched format carries the user fields under "fields", whereas the
                        // supplied one uses "values".
                        if (decodedToken != null)
                        {
                            //MacOS is using latest version fo 3DPassport API(ReleaseDE20x)
                            decodedjwtRawData = decodedToken["fields"];
                        }

                    }

                    // When neither source yields a field set, userData stays null and null is
                    // returned.
                    if (decodedjwtRawData != null)
                    {
                        userData = new userSessionData();
                        userData.firstname = decodedjwtRawData["firstName"];
                        userData.lastname = decodedjwtRawData["lastName"];
                        userData.aliasName = decodedjwtRawData["username"];
                        userData.username = decodedjwtRawData["username"];
                        // This is a placeholder that the id lookup below always replaces.
                        userData.rowId = "0"; //just assigning this aftter login.
                        
                        //check platform to see if me gateway api is supported.
                        //else use the 3dpassportiden api see 3DpassportDE20x
                        if(SWHttpService.isPlatFormSupported())
                            userData.cookiedomain = "passport.example";
                        else
                            userData.cookiedomain = "3dsLogout"; //we can hardcode it.( just for osx as of now).

                        // getCurrentlyLoggedInUser builds a LoggedInUser only when this flag is
                        // true.
                        userData.isLoggedIn = true;

                        // The row id is chosen in order: user_uuid, then userId, then username.
                        // For example, fields holding username "a" and userId "42" but no
                        // user_uuid give rowId "42".
                        if (decodedjwtRawData.ContainsKey("user_uuid"))
                        {
                            userData.rowId = decodedjwtRawData["user_uuid"];
                        }
                        else if (decodedjwtRawData.ContainsKey("userId"))
                        {
                            userData.rowId = decodedjwtRawData["userId"];
                        }
                        else
                        {
                            userData.rowId = decodedjwtRawData["username"];
                        }

                        // The avatar is saved on every successful parse, that is, on each call
                        // that reaches this branch.
                        SWHttpService.SaveUserAvatarImage();
                    }

                    // This branch never sets machineId, accessToken or idpUrl, so file-based
                    // checks such as isMachineIdValid fail for sessions built here.
                    return userData;
                }
                catch (Exception)
                {

                    // Any exception in this branch, including a missing key or a failing avatar
                    // save, is swallowed and reported as no session.
                    userData = null;
                }


            }
            else
            {
                //otherwise check this windows file in appdata.
                userData = XmlSerialization.ReadFromXmlFile<userSessionData>(getUserDetailsFileName(windowsUserName));

                // A missing or unreadable file is expected to come back as null here, which means
                // no session.
                if (userData != null)
                {
                    // A file whose machine id doesn't match this user and device is discarded and
                    // deleted.
                    if (!isMachineIdValid(userData.machineId, windowsUserName))
                    {
                        userData = null;
                        if (File.Exists(getUserDetailsFileName(windowsUserName)) == true)
                        {
                            File.Delete(getUserDetailsFileName(windowsUserName));
                        }
                    }

                    if (userData != null)
                    {
                        ///Decode token: Get the access right and return it
                        dynamic decodedJWTtoken = null;
                        // A stored session without an access token reaches the else branch below
                        // and forces re-authentication.
                        if (userData.accessToken != null)
                        {
                            decodedJWTtoken = getDecodedJWTPayload(userData.accessToken);
                        }
                        if (decodedJWTtoken != null)
                        {
                            // Names and ids are refreshed from the token's claims on every read. A
                            // missing claim throws KeyNotFoundException, which is not caught here
                            // and reaches the caller.
                            userData.firstname = decodedJWTtoken["dsswFirstName"];
                            userData.lastname = decodedJWTtoken["sn"];
                            userData.rowId = decodedJWTtoken["dsswRowID"];
                            userData.aliasName = decodedJWTtoken["DirXML-ADAliasName"];
                            // The empty domain marks a file-based session, unlike the service
                            // branch, which sets a non-empty value.
                            userData.cookiedomain = "";
                        }
                        else
                        {
                            // The file is deleted before throwing, so the next doUserLogin finds
                            // no session and sends a fresh login.
                            userData = null;
                            if (File.Exists(getUserDetailsFileName(windowsUserName)) == true)
                            {
                                File.Delete(getUserDetailsFileName(windowsUserName));
                            }
                            throw new LoginManagerException(loginManagerStatusCode.RE_AUTHENTICATE_REQUIRED);
                        }
                    }

                }

            }

            // Reached with null when the file was absent or its machine id didn't match.
            return userData;
        }



        /* This function simply sends a login request to the wex server as a simple HTML request,
         * and processes the received JSON response.
         * If Login is successful, the userSessionData structure of loginCore class is updated 
         * with the session parameters {i.e AccessToken, RefreshToken, MachineId*/
        public userSessionData userLogin(string userName, string password, string loginUrl, string genMachineID)
        {
            // The login URL is kept so it can be stored as idpUrl for later logout, refresh and
            // access-URL calls.
            String entitledIdp = loginUrl;
            String logmsg = "";
            userSessionData currUserData = null;
            HttpWebRequest httpRequest = null;
            WebResponse webResponse = null;
            dynamic accessTokenPayload = null;

            // This sets the process-wide ServicePointManager protocols, so it affects every later
            // request in the process, not just this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            // The path is appended directly, so a loginUrl of X becomes
            // X/nidp/app?id=dtsso&op=login&mid=<machine id>; a trailing slash on X would give a
            // double slash.
            string uri = entitledIdp + "/nidp/app?id=dtsso&op=login&mid=" + genMachineID;
            
            try
            {
                httpRequest = (HttpWebRequest)WebRequest.Create(uri);

                // Proxy credentials come from SWHttpService whenever the request has a proxy.
                if (httpRequest.Proxy != null)
                {
                    httpRequest.Proxy.Credentials = new NetworkCredential(SWHttpService.GetProxyUsername(),
                                                                            SWHttpService.GetProxyPassword());
                }

                httpRequest.ContentType = "application/json;charset=UTF-8";
                httpRequest.Method = "POST";
                httpRequest.KeepAlive = true;
                httpRequest.Accept = "application/json, text/plain, text/javascript, */*; q=0.01";
                httpRequest.Headers["Accept-Encoding"] = "gzip, deflate";
                httpRequest.Headers["Accept-Language"] = "en-US,en;q=0.8";


                // The body is a JSON object with Username and Password properties, named after the
                // anonymous type's members.
                using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
                {
                    string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { Username = userName, Password = password });

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // The password is masked in the log; only the URI and username appear.
                logmsg =    "Sending login request: loginURL=" + 
                            uri + 
							"\nusername=" + userName + 
							", password=*********";

                logMessage(logmsg);

                // GetResponse throws WebException for an HTTP error status, so a rejected request
                // ends in NETWORK_ERROR rather than in the status checks below.
                webResponse = httpRequest.GetResponse();
            }
            catch (WebException excep)
            {
                logmsg = "WebException encountered: " + excep.Message;
                logMessage(logmsg);
                // Each network-stage failure is reported to callers as the same NETWORK_ERROR
                // code; only the log tells them apart.
                throw new LoginManagerException(loginManagerStatusCode.NETWORK_ERROR);
            }
            catch(NullReferenceException excep)
            {
                logmsg = "NullReferenceException encountered: " + excep.Message;
                logMessage(logmsg);
                throw new LoginManagerException(loginManagerStatusCode.NETWORK_ERROR);
            }
            catch (UriFormatException)
            {
                logmsg = "Invalid Login Url entered";
                logMessage(logmsg);
                // WebRequest.Create throws UriFormatException for a malformed loginUrl.
                throw new LoginManagerException(loginManagerStatusCode.NETWORK_ERROR);
            }

            string sResponse = "";
            dynamic serializedResponse = null;
            // The whole body is read as text first, so it can be logged verbatim if parsing fails.
            using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
            {
                sResponse = sr.ReadToEnd();
            }

            try
            {
                // A body that is not valid JSON raises one of the exceptions below, each mapped to
                // RE_AUTHENTICATE_REQUIRED after logging the raw response.
                serializedResponse = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(sResponse);
            }
            catch (ArgumentNullException except)
            {
                logmsg = "Login Failed!! Exception: " + except.Message;
                logMessage(logmsg);
                logmsg = "Server returned: \n" + sResponse;
                logMessage(logmsg);
                throw new LoginManagerException(loginManagerStatusCode.RE_AUTHENTICATE_REQUIRED);
            }
            catch (ArgumentException except)
            {
                logmsg = "Login Failed!! Exception: " + except.Message;
                logMessage(logmsg);
                logmsg = "Server returned: \n" + sResponse;
                logMessage(logmsg);
                throw new LoginManagerException(loginManagerStatusCode.RE_AUTHENTICATE_REQUIRED);
            }
            catch (InvalidOperationException except)
            {
                logmsg = "Login Failed!! Exception: " + except.Message;
                logMessage(logmsg);
                logmsg = "Server returned: \n" + sResponse;
                logMessage(logmsg);
                throw new LoginManagerException(loginManagerStatusCode.RE_AUTHENTICATE_REQUIRED);
            }

            logMessage("Login response received from server");
            
            // A response without a "status" key throws KeyNotFoundException, which is not caught
            // in this method.
            string status = serializedResponse["status"];
            // Only "success" builds a session; "error" means bad credentials; any other value
            // falls through to the null check below.
            if (status == "success")
            {
                //Process HTML response to extract access token
                currUserData = new userSessionData();
                currUserData.isLoggedIn = true;
                currUserData.idpUrl = entitledIdp;
                currUserData.username = serializedResponse["user"];
                // The password is kept in the returned object; doUserLogin clears it before
                // writing the file.
                currUserData.password = password;
                currUserData.accessToken = serializedResponse["access_token"];
                currUserData.refreshToken = serializedResponse["refresh_token"];

                // A success response without access_token leaves the payload null and ends in
                // RE_AUTHENTICATE_REQUIRED.
                if (currUserData.accessToken != null)
                {
                    accessTokenPayload = getDecodedJWTPayload(currUserData.accessToken);
                }
                // The same claims that getLoggedinUserData reads from the file are copied here, so
                // both paths fill the same fields.
                if (accessTokenPayload != null)
                {
                    currUserData.firstname = accessTokenPayload["dsswFirstName"];
                    currUserData.lastname = accessTokenPayload["sn"];
                    currUserData.rowId = accessTokenPayload["dsswRowID"];
                    currUserData.aliasName = accessTokenPayload["DirXML-ADAliasName"];
                }
                else
                {
                    currUserData = null;
                    throw new LoginManagerException(loginManagerStatusCode.RE_AUTHENTICATE_REQUIRED);
                }

                // The machine id sent in the URL is stored so later reads can check it with
                // isMachineIdValid.
                currUserData.machineId = genMachineID;
            }
            else if (status == "error")
            {
                // An "error" status maps to INVALID_AUTHENTICATION_CREDENTIALS, unlike parse
                // failures, which map to RE_AUTHENTICATE_REQUIRED.
                throw new LoginManagerException(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS);
            }
            // Any status other than "success" or "error", for example "pending", leaves
            // currUserData null and is reported here as invalid credentials.
            if (currUserData != null && currUserData.accessToken != null)
            {
                
                logmsg = "Assertions from server: ";
                logMessage(logmsg);
                // The claims are written to the log only in debug mode.
                writeJWTDecodedPayloadToLog(accessTokenPayload);
                
            }
            else
            {
                throw new LoginManagerException(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS);
            }

            return currUserData;
        }

        /* This function is primarily called by our front end code. It calls the lower level
         * function to send a login request, and parse the JSON response to get our required
         * session paramters.*/
        public LoggedInUser doUserLogin(string userName, string password, string windowsUserName, string loginUrl, bool persistSession = true)
        {
            // An existing session short-circuits login and the given credentials are not used. A
            // stored token that cannot be decoded throws RE_AUTHENTICATE_REQUIRED from this call,
            // after the file has been deleted.
            userSessionData currUserData = getLoggedinUserData(windowsUserName);

            if (currUserData == null)
            {
                //generate unique machine id and send to server in login request too.
                string generatedMachineID = getMachineId(windowsUserName);
                // The machine id is generated before login so the server receives the same value
                // that is later stored and rechecked.
                currUserData = userLogin(userName, password, loginUrl, generatedMachineID);
                if (currUserData != null)
                {
                    //Persist this user session data in the app data folder
                    if (mPersistSession)
                    {
                        // The password is cleared before the session is written to disk.
                        currUserData.password = null;
                        XmlSerialization.WriteToXmlFile<userSessionData>(getUserDetailsFileName(windowsUserName), currUserData, false);
                    }
                    logMessage("Login Successful!!");
                }
                else
                {
                    logMessage("Login Failed!!");
                    throw new LoginManagerException(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS);
                }
            }

            // The returned user is read back through getLoggedinUserData rather than taken from
            // currUserData, so it reflects the file or service state just after the write.
            return getCurrentlyLoggedInUser(windowsUserName);
        }

        /// <summary>
        /// Returns null when no session exists or the session is not marked logged in.
        /// </summary>
        public LoggedInUser getCurrentlyLoggedInUser(string windowsUserName)
        {
            LoggedInUser loggedInUser = null;
            userSessionData currUserData = getLoggedinUserData(windowsUserName);
            if ((currUserData != null) && (currUserData.isLoggedIn))
            {
                loggedInUser = new LoggedInUser();
                loggedInUser.strUserName = currUserData.username;
                loggedInUser.strUserFirstName = currUserData.firstname;
                loggedInUser.strUserLastName = currUserData.lastname;
                loggedInUser.strUserRowId = currUserData.rowId;
                // Sessions from the service branch have no idpUrl, so this is null for them.
                loggedInUser.strIdpUrl = currUserData.idpUrl;
                loggedInUser.strADAliasName = currUserData.aliasName;
                /*  check for 3dpassport for mac solidworks in which we send the 3dsLogout domain 
                 *  as an indicator to native code on the osx platform, since we do not have any
                 *  native api to excute 3ds logout
                 */
                loggedInUser.strDomainName = currUserData.cookiedomain;
            }
            return (loggedInUser);
        }

        /// <summary>
        /// Posts to the server's logout endpoint for the session's machine id; a null session does
        /// nothing.
        /// </summary>
        public void userLogout(userSessionData currUserData)
        {
            if (currUserData != null)
            {
                HttpWebRequest httpRequest = null;
                WebResponse webResponse = null;
                String logmsg = "";

                // The URL has the same shape as the login URL, with op=logout and the stored
                // machine id.
                String logoutUri = currUserData.idpUrl + "/nidp/app?id=dtsso&op=logout&mid=" + currUserData.machineId;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

                try
                {
                    httpRequest = (HttpWebRequest)WebRequest.Create(logoutUri);

                    if (httpRequest.Proxy != null)
                    {
                        httpRequest.Proxy.Credentials = new NetworkCredential(SWHttpService.GetProxyUsername(),
                                                                               SWHttpService.GetProxyPassword());
                    }

                    httpRequest.ContentType = "application/json;charset=UTF-8";
                    httpRequest.Method = "POST";
                    httpRequest.KeepAlive = true;
                    httpRequest.Accept = "application/json, text/plain, text/javascript, */*; q=0.01";
                    httpRequest.Headers["Accept-Encoding"] = "gzip, deflate";
                    httpRequest.Headers["Accept-Language"] = "en-US,en;q=0.8";
                    using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
                    {
                        // The body is the raw refresh token text, not a JSON object, although the
                        // content type says JSON.
                        streamWriter.Write(currUserData.refreshToken);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    logmsg = "Sending logout request to: " + logoutUri;
                    logMessage(logmsg);
                    // An HTTP error status throws WebException here and becomes NETWORK_ERROR.
                    webResponse = httpRequest.GetResponse();
                }
                catch (WebException excep)
                {
                    logmsg = "WebException encountered: " + excep.Message;
                    logMessage(logmsg);
                    throw new LoginManagerException(loginManagerStatusCode.NETWORK_ERROR);
                }
                catch(NullReferenceException excep)
                {
                    logmsg = "NullReferenceException encountered: " + excep.Message;
                    logMessage(logmsg);
                    throw new LoginManagerException(loginManagerStatusCode.NETWORK_ERROR);
                }


                string sResponse = "";
                using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                {
                    sResponse = sr.ReadToEnd();
                }

                logmsg = "Logout Response: " + sResponse;
                logMessage(logmsg);

                // A status other than "success" is only visible in the response logged above; no
                // exception is raised for it.
                dynamic serializedResponse = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(sResponse);
                string status = serializedResponse["status"];
                if (status == "success")
                {
                    //Process HTML response to check if user has logged out
                    currUserData = null;
                }
            }
        }

        /// <summary>
        /// Ends the session for windowsUserName, by the service logout or by the server logout
        /// endpoint, depending on where the session came from.
        /// </summary>
        public void doUserLogout(string windowsUserName)
        {

            // If the stored token cannot be decoded, getLoggedinUserData throws
            // RE_AUTHENTICATE_REQUIRED from this call, after deleting the file.
            userSessionData currUserData = getLoggedinUserData(windowsUserName);
            if (currUserData != null)
            {
                // For service-based sessions, no request is posted and no file is touched; only
                // the service logout below runs, when use3DpassportID is true.
                if (SWHttpService.isPlatFormSupported() || SWHttpService.use3DpassportID())
                {
                    if (SWHttpService.use3DpassportID())
                    {
                        //for latest version of 3dpasspost - DE2021x
                        SWHttpService.PassportLogout();
                    }
                    
                    currUserData = null;
                    // Resetting the flag makes the next getLoggedinUserData fetch from
                    // SWHttpService instead of reusing supplied data.
                    this.isCookieSet = false;
                    return;
                }
            }

            // File-based sessions are logged out only when their machine id matches this user and
            // device.
            if (currUserData != null && isMachineIdValid(currUserData.machineId, windowsUserName) == true)
            {
                // If userLogout throws, the file is not deleted and the session remains.
                userLogout(currUserData);
                String fileName = getUserDetailsFileName(windowsUserName);
                if (fileName != null)
                {
                    // File.Delete does not throw when the file is already gone.
                    File.Delete(fileName);
                }
            }
            else
            {
                // Also reached when the service branch found no session.
                logMessage("Attempted logout: no user currently logged in");
            }


        }

        /* Three different types of tokens need to be refreshed or acquired.
         * Access token: if its expired, use the refreshToken
         * refreshToken: if its expired then need to re-authenticate with username password
         * Intermediate tokens for 3DS to generate their tokens*/

        private void writeJWTDecodedPayloadToLog(dynamic jwDecodedtoken)
        {
            // Writes one "key -  value" line per claim, for example "sn -  value", and only in
            // debug mode.
            if (jwDecodedtoken != null)
            {
                //Write to log all contents of access token decoded
                if (DebugModeOn == true)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, object> l in jwDecodedtoken)
                    {
                        sb.AppendFormat("{0} -  {1}{2}", l.Key, l.Value.ToString(), Environment.NewLine);
                    }
                    logMessage(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Decodes the middle part of a JWT as base64url JSON. It returns null when the token
        /// doesn't have exactly three dot-separated parts or the JSON is invalid.
        /// </summary>
        private dynamic getDecodedJWTPayload(string token)
        {
            dynamic jsonPayload = null;
            string[] tkSplit = token.Split('.');
            if (tkSplit.Length == 3)
            {
                string payload = tkSplit[1];
                // Base64url uses '-' and '_'; mapping them back to '+' and '/' lets
                // Convert.FromBase64String read the payload.
                payload = payload.Replace('-', '+').Replace('_', '/');
                // Padding restores a length that is a multiple of four: a 22-character payload
                // gets "==" to reach 24, and a 23-character one gets "=". A length with remainder
                // 1 gets "===", which FromBase64String rejects with a FormatException that is not
                // caught here.
                int mod4 = payload.Length % 4;
                if (mod4 > 0)
                {
                    payload += new string('=', 4 - mod4);
                }
                string decodedTk = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                try
                {
                    jsonPayload = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(decodedTk);
                }
                catch (ArgumentException)
                {//possibly user has encrypted the access token and JSON deserialization fails
                    logMessage("Invalid Token recieved");
                    return null;
                }
            }
            return (jsonPayload);
        }

        /// <summary>
        /// Trades the refresh token for a new access token and updates the caller's session object.
        /// It throws INVALID_AUTHENTICATION_CREDENTIALS when there is no valid session or the
        /// server refuses, and NETWORK_ERROR when the request fails.
        /// </summary>
        private void refreshAccessToken(ref userSessionData currUserData, string windowsUserName)
        {
            if (currUserData != null && isMachineIdValid(currUserData.machineId, windowsUserName) == true)
            {
                // The current access token travels in the query string, and the refresh token is
                // sent as the body below.
                string uri = currUserData.idpUrl + "/nidp/app?id=dtsso&op=refresh&mid=" + currUserData.machineId + "&token=" + currUserData.accessToken;
                WebResponse webResponse = null;
                string logmsg = "";


                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

                try
                {


                    HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uri);

                    if (httpRequest.Proxy != null)
                    {
                        httpRequest.Proxy.Credentials = new NetworkCredential(SWHttpService.GetProxyUsername(),
                                                                               SWHttpService.GetProxyPassword());

                    }

                    httpRequest.ContentType = "application/json;charset=UTF-8";
                    httpRequest.Method = "POST";
                    httpRequest.KeepAlive = true;
                    httpRequest.Accept = "application/json, text/plain, text/javascript, */*; q=0.01";
                    httpRequest.Headers["Accept-Encoding"] = "gzip, deflate";
                    httpRequest.Headers["Accept-Language"] = "en-US,en;q=0.8";
                    string postDataRaw = "";
                    using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
                    {
                        streamWriter.Write(currUserData.refreshToken);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                    // The token is cut from the logged URI: everything from "&token=" on is
                    // replaced by "&token=*********".
                    logmsg = "Requesting New Access Token from: " + uri.Substring(0, uri.IndexOf("&token=")) + "&token=*********";
                    logMessage(logmsg);
                    logmsg = "Request payload data: " + postDataRaw;
                    logMessage(logmsg);
                    // An HTTP error status throws WebException here and becomes NETWORK_ERROR.
                    webResponse = httpRequest.GetResponse();
                }
                catch (WebException excep)
                {
                    logmsg = "WebException encountered: " + excep.Message;
                    logMessage(logmsg);
                    throw new LoginManagerException(loginManagerStatusCode.NETWORK_ERROR);
                }

                string sResponse = "";
                using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                {
                    sResponse = sr.ReadToEnd();
                }

                logmsg = "AcessToken-Refresh Response received from server";
                logMessage(logmsg);

                dynamic serializedResponse = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(sResponse);
                string status = serializedResponse["status"];
                // Any status other than "success" is treated as an authentication failure.
                if (status == "success")
                {
                    //Process HTML response to re-authenticate
                    currUserData.accessToken = serializedResponse["access_token"];

                    // Writing the file lets the next getLoggedinUserData see the new token;
                    // otherwise each later call would find the old, expired token and refresh
                    // again.
                    if (mPersistSession)
                    {
                        currUserData.password = null;
                        XmlSerialization.WriteToXmlFile<userSessionData>(getUserDetailsFileName(windowsUserName), currUserData, false);
                    }
                    logmsg = "AccessToken Refreshed!! New Assertions from server: ";
                    logMessage(logmsg);
                    // The payload is decoded only when debug logging could use it.
                    if (currUserData.accessToken != null && DebugModeOn)
                    {
                        writeJWTDecodedPayloadToLog(getDecodedJWTPayload(currUserData.accessToken));
                    }
                }
                else
                {
                    logMessage("Unable to refresh access token: Authentication error");
                    throw new LoginManagerException(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS);
                }
            }
            else
            {
                logMessage("Attempted accesstoken-refresh: no user currently logged in");
                throw new LoginManagerException(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS);
            }
        }

        /// <summary>
        /// Compares the token's "exp" claim with the current Unix time in seconds. The token counts
        /// as expired once now &gt;= exp, so with exp 1000 and now 1000 it is expired. A payload
        /// without "exp" throws KeyNotFoundException.
        /// </summary>
        private Boolean acessTokenValid(dynamic accessTokenPayload)
        {
            // Return false if Access token has expired
            dynamic expIn = accessTokenPayload["exp"];
            DateTime currentDate = DateTime.UtcNow;
            DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Convert.ToInt64 rounds the fractional seconds to the nearest whole second.
            long seconds = Convert.ToInt64((currentDate - epochStart).TotalSeconds);
            if (seconds >= expIn)
            {
                //expired
                return false;
            }
            else
            {
                //still valid
                return true;
            }

        }

        /* Core library exposed APIs which generates tokens as and when required */

        public string getAccessToken(string windowsUserName)
        {
            // Returns the stored access token, refreshed first if it has expired. The result is
            // null when no session exists.
            String logmsg = "Request for access Token";
            logMessage(logmsg);
            userSessionData currUserData = getLoggedinUserData(windowsUserName);
            dynamic AccessTokenPayload = null;
            // Sessions from the service branch carry no machine id or access token, so for them
            // this check fails and null is returned.
            if (currUserData != null && isMachineIdValid(currUserData.machineId, windowsUserName) == true)
            {
                // A token that decodes to null is returned as stored, without an expiry check or
                // refresh.
                AccessTokenPayload = getDecodedJWTPayload(currUserData.accessToken);
                if (AccessTokenPayload != null)
                {
                    if (acessTokenValid(AccessTokenPayload) != true)
                    { //token has expired
                        try
                        {
                            // Refresh failures reach the caller as LoginManagerException; no
                            // re-login is attempted here.
                            refreshAccessToken(ref currUserData, windowsUserName);
                        }
                        catch (LoginManagerException excep)
                        {
                            //if refresh-token has also  expired : do the re-authenticate immediately if username&passowrd is known
                            throw excep;
                        }

                    }
                }
            }
            // After a refresh, currUserData holds the new token, because refreshAccessToken
            // updated the same object.
            return currUserData != null ? currUserData.accessToken : null;
        }

        /// <summary>
        /// Wraps destUrl in the identity server's URL with the current access token, refreshing it
        /// first if it has expired. It returns destUrl unchanged when there is no valid session or
        /// the token cannot be decoded.
        /// </summary>
        public string formatAccessUrl(string destUrl, string windowsUserName)
        {
            String logmsg = "Formatted accessUrl requested for :" + destUrl;
            logMessage(logmsg);

            string ret = destUrl;

            userSessionData currUserData = getLoggedinUserData(windowsUserName);
            dynamic AccessTokenPayload = null;
            if (currUserData != null && isMachineIdValid(currUserData.machineId, windowsUserName) == true)
            {

                AccessTokenPayload = getDecodedJWTPayload(currUserData.accessToken);
                if (AccessTokenPayload != null)
                {
                    if (acessTokenValid(AccessTokenPayload) != true)
                    { //token has expired
                        // Unlike getAccessToken, this call has no try block, but refresh
                        // exceptions still propagate to the caller the same way.
                        refreshAccessToken(ref currUserData, windowsUserName);
                    }
                    // The target is percent-encoded so its own query characters don't break the
                    // outer URL; for example, a space in destUrl becomes %20.
                    ret = currUserData.idpUrl + "/nidp/app?id=dtsso&mid=" + currUserData.machineId + "&token=" + currUserData.accessToken + "&target=" + Uri.EscapeDataString(destUrl);
                }
            }
            // Only destUrl is logged; the returned URL, which contains the token, is not.
            logmsg = "Formatted access url returned for: " + destUrl;
            logMessage(logmsg);
            return ret;
        }
    }
}
