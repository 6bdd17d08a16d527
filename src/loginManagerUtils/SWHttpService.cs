/*
 * The library's client of the platform passport service. Its settings are environment variables:
 * LOGINMANAGER_PLATFORM_SUPPORTED and LOGINMANAGER_USE_PASSPORT_ID ("true" or "1" turn the passport
 * path on), LOGINMANAGER_PASSPORT_URL, LOGINMANAGER_CAS_COOKIE, LOGINMANAGER_PROXY_USERNAME and
 * LOGINMANAGER_PROXY_PASSWORD. The service is asked with the CAS cookie sent as CASTGC.
 */
using System;
using System.IO;
using System.Net;

namespace loginManagerUtils
{
    public static class SWHttpService
    {
        private static bool isSettingOn(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool isPlatFormSupported()
        {
            return isSettingOn("LOGINMANAGER_PLATFORM_SUPPORTED");
        }

        public static bool use3DpassportID()
        {
            return isSettingOn("LOGINMANAGER_USE_PASSPORT_ID");
        }

        public static string GetPassportUrl()
        {
            return Environment.GetEnvironmentVariable("LOGINMANAGER_PASSPORT_URL");
        }

        public static string GetCASCookie()
        {
            return Environment.GetEnvironmentVariable("LOGINMANAGER_CAS_COOKIE");
        }

        public static string GetProxyUsername()
        {
            return Environment.GetEnvironmentVariable("LOGINMANAGER_PROXY_USERNAME");
        }

        public static string GetProxyPassword()
        {
            return Environment.GetEnvironmentVariable("LOGINMANAGER_PROXY_PASSWORD");
        }

        private static HttpWebRequest createRequest(string url, string method, string casCookie)
        {
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(url, UriKind.Absolute));
            if (httpRequest.Proxy != null)
            {
                httpRequest.Proxy.Credentials = new NetworkCredential(GetProxyUsername(), GetProxyPassword());
            }
            httpRequest.Method = method;
            httpRequest.Headers[HttpRequestHeader.Cookie] = "CASTGC=" + casCookie;
            if (method == "POST")
            {
                httpRequest.ContentLength = 0;
            }
            return httpRequest;
        }

        /// <summary>
        /// The JSON text of the signed-in user that the service holds for the cookie. A failure throws.
        /// </summary>
        public static string GetUserInformation(string passportUrl, string casCookie)
        {
            HttpWebRequest httpRequest = createRequest(passportUrl + "/api/user", "GET", casCookie);
            using (WebResponse webResponse = httpRequest.GetResponse())
            using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// The file that SaveUserAvatarImage writes.
        /// </summary>
        private static string GetUserAvatarFileName()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "loginManager", "avatar.png");
        }

        /// <summary>
        /// Fetches the signed-in user's picture with the cookie and saves it to GetUserAvatarFileName().
        /// </summary>
        public static void SaveUserAvatarImage()
        {
            HttpWebRequest httpRequest = createRequest(GetPassportUrl() + "/api/user/avatar", "GET", GetCASCookie());
            string fileName = GetUserAvatarFileName();
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (WebResponse webResponse = httpRequest.GetResponse())
            using (Stream image = webResponse.GetResponseStream())
            using (FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                image.CopyTo(file);
            }
        }

        /// <summary>
        /// Ends the passport session of the cookie.
        /// </summary>
        public static void PassportLogout()
        {
            HttpWebRequest httpRequest = createRequest(GetPassportUrl() + "/logout", "POST", GetCASCookie());
            httpRequest.GetResponse().Close();
        }
    }
}
