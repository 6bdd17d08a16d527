/*
 * Example host of the login manager: does the host's part only. It signs in with the given
 * identity-server URL, user name and password, shows the user, the access token and the
 * single-sign-on URL for a target, and signs out. Every debug log entry is printed as well.
 * Usage: LoginExample.exe idpUrl userName password [targetUrl]
 */
using System;
using System.IO;
using loginManagerCore;

namespace LoginExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: LoginExample.exe idpUrl userName password [targetUrl]");
                return 2;
            }
            string target = args.Length > 3 ? args[3] : "https://www.example.com/";
            string windowsUserName = Environment.UserName;

            DebugLogger logger = new DebugLogger(Path.Combine(Path.GetTempPath(), "loginManager-example.log"));
            logger.dataWrittenHandler += (sender, e) => Console.Write("[log] " + e.message);
            LoginManagerCore core = new LoginManagerCore(true, logger);
            try
            {
                LoggedInUser user = core.doUserLogin(args[1], args[2], windowsUserName, args[0]);
                Console.WriteLine("Signed in: " + user.strUserName + " (" + user.strUserFirstName + " " + user.strUserLastName
                    + ", row id " + user.strUserRowId + ", alias " + user.strADAliasName + ")");
                user = core.getCurrentlyLoggedInUser(windowsUserName);
                Console.WriteLine("Current user: " + (user == null ? "none" : user.strUserName));
                Console.WriteLine("Access token: " + core.getAccessToken(windowsUserName));
                Console.WriteLine("Access URL: " + core.formatAccessUrl(target, windowsUserName));
                core.doUserLogout(windowsUserName);
                Console.WriteLine("Signed out");
                return 0;
            }
            catch (LoginManagerException e)
            {
                Console.WriteLine("LoginManagerException: " + e.statusCode);
                return 1;
            }
        }
    }
}
