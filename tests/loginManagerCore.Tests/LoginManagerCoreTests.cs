/*
 * Runs the login manager library over HTTP against a local SignInServer and checks sign-in, the
 * encrypted session file, token refresh, access URLs, sign-out, the passport path, debug logging
 * and the XML helpers. xUnit builds a new instance for each test, so each test gets its own
 * temporary data folder, named by XDG_DATA_HOME, and its own LoginManagerCore. StartServer records
 * every server it starts so that Dispose can stop them, and Dispose also clears the passport
 * environment variables and deletes the folder. Tests that damage a session read it with
 * StoredSession, change one field and write it back with StoreSession, then check how the core
 * reacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using loginManagerCore;
using SignInStub;
using Xunit;

// The tests share environment variables and the local application data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace loginManagerCore.Tests
{
    public class LoginManagerCoreTests : IDisposable
    {
        private const string WindowsUser = "tester";
        private const string Password = "correct-horse";
        private static readonly string[] PassportSettings = {
            "LOGINMANAGER_PLATFORM_SUPPORTED", "LOGINMANAGER_USE_PASSPORT_ID", "LOGINMANAGER_PASSPORT_URL", "LOGINMANAGER_CAS_COOKIE" };

        /// <summary>
        /// A fresh folder name for each test instance, so the session files of different tests
        /// never meet.
        /// </summary>
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), "lmtests-" + Guid.NewGuid().ToString("N"));
        private readonly List<SignInServer> servers = new List<SignInServer>();
        private readonly LoginManagerCore core = new LoginManagerCore();

        public LoginManagerCoreTests()
        {
            Directory.CreateDirectory(dataDir);
            // Local application data (where the session file lives) follows XDG_DATA_HOME under Mono.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
        }

        /// <summary>
        /// Undoes what the tests set up. The passport variables must be cleared here because
        /// environment variables outlive the instance and would turn the passport path on in later
        /// tests.
        /// </summary>
        public void Dispose()
        {
            servers.ForEach(s => s.Stop());
            foreach (string name in PassportSettings)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            Directory.Delete(dataDir, true);
        }

        /// <summary>
        /// Binding to port 0 makes the system pick an unused port, which is read back and released.
        /// The network-error test also uses such a port, with nothing listening on it, as an
        /// unreachable address.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the stand-in and returns its URL; a lifetime of 0 issues tokens that have expired.</summary>
        private string StartServer(int tokenLifetimeSeconds = 3600)
        {
            var server = new SignInServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json"), tokenLifetimeSeconds);
            int port = FreePort();
            server.Start(port);
            servers.Add(server);
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Read on each use, so it always names the session file of WindowsUser as the core places
        /// it in the current data folder.
        /// </summary>
        private string SessionFile
        {
            get { return core.getUserDetailsFileName(WindowsUser); }
        }

        private userSessionData StoredSession()
        {
            return XmlSerialization.ReadFromXmlFile<userSessionData>(SessionFile);
        }

        private void StoreSession(userSessionData session)
        {
            XmlSerialization.WriteToXmlFile(SessionFile, session);
        }

        /// <summary>
        /// xUnit's Assert.Throws passes only if the exact type LoginManagerException is thrown, and
        /// fails if the call returns normally or throws anything else.
        /// </summary>
        private static loginManagerStatusCode StatusOf(Action call)
        {
            return Assert.Throws<LoginManagerException>(call).statusCode;
        }

        [Fact]
        public void SignInSavesTheSessionEncryptedAndReturnsTheUser()
        {
            string url = StartServer();

            LoggedInUser user = core.doUserLogin("jdoe", Password, WindowsUser, url);

            // The values must match the server's record for jdoe. The first name, row id and alias
            // come from the claims of the access token that the server signs, so the core has to
            // read them from that token.
            Assert.Equal(new[] { "jdoe", "Jane", "Doe", "1001", "jane.doe", url },
                new[] { user.strUserName, user.strUserFirstName, user.strUserLastName, user.strUserRowId, user.strADAliasName, user.strIdpUrl });
            // The plain user name must not appear in the file's text, so the session has to be
            // written encrypted. The password is expected to be left out of the file, while the
            // refresh token is kept.
            Assert.DoesNotContain("jdoe", File.ReadAllText(SessionFile));
            userSessionData stored = StoredSession();
            Assert.Null(stored.password);
            Assert.NotNull(stored.refreshToken);
        }

        [Fact]
        public void SignInWhenSignedInReturnsTheStoredUserWithoutARequest()
        {
            string url = StartServer();
            core.doUserLogin("jdoe", Password, WindowsUser, url);
            // With the server stopped, any request would fail. The call below can succeed only by
            // returning the stored jdoe session, and the other credentials it is given are
            // ignored.
            servers[0].Stop();

            LoggedInUser user = core.doUserLogin("rroe", "battery-staple", WindowsUser, url);

            Assert.Equal("jdoe", user.strUserName);
        }

        [Fact]
        public void SignInWithAWrongPasswordIsRefused()
        {
            string url = StartServer();

            Assert.Equal(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS,
                StatusOf(() => core.doUserLogin("jdoe", "wrong", WindowsUser, url)));
            // A refused sign-in must not leave a session file behind.
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void SignInToAnUnreachableOrIllFormedUrlIsANetworkError()
        {
            Assert.Equal(loginManagerStatusCode.NETWORK_ERROR,
                StatusOf(() => core.doUserLogin("jdoe", Password, WindowsUser, "http://127.0.0.1:" + FreePort())));
            Assert.Equal(loginManagerStatusCode.NETWORK_ERROR,
                StatusOf(() => core.doUserLogin("jdoe", Password, WindowsUser, "not a url")));
        }

        [Fact]
        public void CurrentUserComesFromTheSessionFile()
        {
            core.doUserLogin("jdoe", Password, WindowsUser, StartServer());
            servers[0].Stop();

            // A second LoginManagerCore holds no state from the sign-in, so the user can only come
            // from the file. The server is already stopped, so no request can supply it.
            LoggedInUser user = new LoginManagerCore().getCurrentlyLoggedInUser(WindowsUser);

            Assert.Equal("Jane", user.strUserFirstName);
            Assert.Equal("", user.strDomainName);
        }

        [Fact]
        public void WithNoUserSignedInNothingIsAskedOrReturned()
        {
            Assert.Null(core.getCurrentlyLoggedInUser(WindowsUser));
            Assert.Null(core.getAccessToken(WindowsUser));
            // With no session, the target is expected back unchanged.
            Assert.Equal("https://dest.example/", core.formatAccessUrl("https://dest.example/", WindowsUser));
            core.doUserLogout(WindowsUser);
        }

        [Fact]
        public void ASessionOfAnotherMachineIdIsDeleted()
        {
            core.doUserLogin("jdoe", Password, WindowsUser, StartServer());
            userSessionData stored = StoredSession();
            // Only the machine id changes, so the refusal comes from the mismatch alone. The core
            // is expected to return null and delete the file.
            stored.machineId = "another-machine";
            StoreSession(stored);

            Assert.Null(core.getCurrentlyLoggedInUser(WindowsUser));
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void ASessionWithATokenThatCantBeDecodedIsDeletedAndNeedsSignIn()
        {
            core.doUserLogin("jdoe", Password, WindowsUser, StartServer());
            userSessionData stored = StoredSession();
            // The text has no dots, so it cannot be split into the three parts of a JWT.
            stored.accessToken = "not-a-token";
            StoreSession(stored);

            Assert.Equal(loginManagerStatusCode.RE_AUTHENTICATE_REQUIRED,
                StatusOf(() => core.getCurrentlyLoggedInUser(WindowsUser)));
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void AnUnreadableSessionFileIsDeleted()
        {
            // Plain text that is not encrypted XML is expected to be treated as no session and
            // removed.
            File.WriteAllText(SessionFile, "not an encrypted session");

            Assert.Null(core.getCurrentlyLoggedInUser(WindowsUser));
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public void AccessTokenIsTheStoredOneWhileItIsValid()
        {
            core.doUserLogin("jdoe", Password, WindowsUser, StartServer());
            servers[0].Stop();

            Assert.Equal(StoredSession().accessToken, core.getAccessToken(WindowsUser));
        }

        [Fact]
        public void AnExpiredAccessTokenIsRefreshedAndStored()
        {
            // A lifetime of 0 makes the server set exp equal to iat, so the stored token has
            // already expired and getAccessToken has to use the refresh token.
            core.doUserLogin("jdoe", Password, WindowsUser, StartServer(0));
            string expired = StoredSession().accessToken;

            string token = core.getAccessToken(WindowsUser);

            Assert.NotEqual(expired, token);
            Assert.Equal(token, StoredSession().accessToken);
        }

        [Fact]
        public void ARefusedRefreshNeedsNewCredentials()
        {
            core.doUserLogin("jdoe", Password, WindowsUser, StartServer(0));
            userSessionData stored = StoredSession();
            // The server knows no session under this refresh token, so it answers the refresh with
            // status "error", which the test expects as INVALID_AUTHENTICATION_CREDENTIALS.
            stored.refreshToken = "unknown-refresh-token";
            StoreSession(stored);

            Assert.Equal(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS,
                StatusOf(() => core.getAccessToken(WindowsUser)));
        }

        [Fact]
        public void AccessUrlCarriesAFreshTokenForTheTarget()
        {
            string url = StartServer(0);
            core.doUserLogin("jdoe", Password, WindowsUser, url);
            string expired = StoredSession().accessToken;

            string accessUrl = core.formatAccessUrl("https://dest.example/page?a=1&b=2", WindowsUser);

            userSessionData stored = StoredSession();
            Assert.NotEqual(expired, stored.accessToken);
            Assert.Equal(url + "/nidp/app?id=dtsso&mid=" + stored.machineId + "&token=" + stored.accessToken
                + "&target=https%3A%2F%2Fdest.example%2Fpage%3Fa%3D1%26b%3D2", accessUrl);
        }

        [Fact]
        public void SignOutEndsTheRefreshTokenAndDeletesTheSession()
        {
            core.doUserLogin("jdoe", Password, WindowsUser, StartServer(0));
            userSessionData stored = StoredSession();

            core.doUserLogout(WindowsUser);

            Assert.False(File.Exists(SessionFile));
            // This puts the old session file back. Its token expired at once, so getAccessToken
            // has to refresh, and the server dropped that refresh token at logout, so the refresh
            // must be refused.
            StoreSession(stored);
            Assert.Equal(loginManagerStatusCode.INVALID_AUTHENTICATION_CREDENTIALS,
                StatusOf(() => core.getAccessToken(WindowsUser)));
        }

        private void UsePassport(string flag, string url)
        {
            // Either flag is turned on by the value "true". The CAS cookie is sent as CASTGC, and
            // the server looks up the user whose casCookie field has that value.
            Environment.SetEnvironmentVariable(flag, "true");
            Environment.SetEnvironmentVariable("LOGINMANAGER_PASSPORT_URL", url);
            Environment.SetEnvironmentVariable("LOGINMANAGER_CAS_COOKIE", "TGT-jdoe-7c41");
        }

        [Fact]
        public void PassportUserComesFromTheServiceAndSignOutEndsItsSession()
        {
            UsePassport("LOGINMANAGER_USE_PASSPORT_ID", StartServer());
            core.isCookieSet = true;

            LoggedInUser user = core.getCurrentlyLoggedInUser(WindowsUser);

            // On this path the row id is expected to be the user_uuid that the server's /api/user
            // sends.
            Assert.Equal(new[] { "jdoe", "Jane", "Doe", "6f1c2a40-8d1e-4b7a-9c55-1d2e3f405162" },
                new[] { user.strUserName, user.strUserFirstName, user.strUserLastName, user.strUserRowId });
            Assert.NotEqual("passport.example", user.strDomainName);
            // The avatar lands under dataDir because the local application data folder follows
            // XDG_DATA_HOME.
            Assert.True(File.Exists(Path.Combine(dataDir, "loginManager", "avatar.png")));

            core.doUserLogout(WindowsUser);

            // After logout the server has added the cookie to its ended cookies, so /api/user
            // answers 401, and the core is expected to report no user.
            Assert.False(core.isCookieSet);
            Assert.Null(core.getCurrentlyLoggedInUser(WindowsUser));
        }

        [Fact]
        public void PassportUserComesFromThePageDataWhenTheCookieIsSet()
        {
            UsePassport("LOGINMANAGER_PLATFORM_SUPPORTED", StartServer());
            core.isCookieSet = true;
            core.setLoginPageHTMLData("<html></html>");
            // The user is expected to come from these page values and not from the server. The
            // domain name checked below is the opposite of what the passport-ID test expects.
            core.setLoginPageJSONData("{\"values\":{\"firstName\":\"Pat\",\"lastName\":\"Page\",\"username\":\"ppage\",\"userId\":\"42\"}}");

            LoggedInUser user = core.getCurrentlyLoggedInUser(WindowsUser);

            Assert.Equal(new[] { "ppage", "Pat", "42", "passport.example" },
                new[] { user.strUserName, user.strUserFirstName, user.strUserRowId, user.strDomainName });
        }

        [Fact]
        public void DebugLogWritesEachStepToTheFileAndRaisesIt()
        {
            string logFile = Path.Combine(dataDir, "debug.log");
            var logger = new DebugLogger(logFile);
            var raised = new List<string>();
            logger.dataWrittenHandler += (sender, e) => raised.Add(e.message);

            new LoginManagerCore(true, logger).doUserLogin("jdoe", Password, WindowsUser, StartServer());

            string log = File.ReadAllText(logFile);
            Assert.Contains(raised, m => m.Contains("Login Successful!!"));
            // Every message raised by the event must also appear in the log file. The first one
            // must begin with today's date in the current culture's short date format.
            Assert.All(raised, m => Assert.Contains(m, log));
            Assert.StartsWith(DateTime.Now.ToString("d"), raised[0]);
        }

        [Fact]
        public void EncryptedXmlFilesRoundTripAndAMissingFileGivesTheDefault()
        {
            string file = Path.Combine(dataDir, "session.xml");
            // The password is set here but is expected to read back as null, so it must not be
            // serialized. The non-ASCII "Renée" checks that the text survives encryption
            // unchanged.
            var session = new userSessionData { username = "jdoe", firstname = "Renée", password = "secret", refreshToken = "r1" };

            XmlSerialization.WriteToXmlFile(file, session);
            Assert.DoesNotContain("jdoe", File.ReadAllText(file));
            userSessionData read = XmlSerialization.ReadFromXmlFile<userSessionData>(file);
            Assert.Equal(new[] { "jdoe", "Renée", null, "r1" }, new[] { read.username, read.firstname, read.password, read.refreshToken });

            // FileMode.Create cuts the old file to zero length, so the read below can only see the
            // new content.
            XmlSerialization.WriteToXmlStream(new FileStream(file, FileMode.Create), new userSessionData { username = "rroe" });
            Assert.Equal("rroe", XmlSerialization.ReadFromXmlFile<userSessionData>(file).username);

            // A file that does not exist gives the default of the type, which is null for this
            // class.
            Assert.Null(XmlSerialization.ReadFromXmlFile<userSessionData>(Path.Combine(dataDir, "missing.xml")));
        }

        [Fact]
        public void LicenceKeyMethodReturnsAnEmptyString()
        {
            Assert.Equal("", SwVersion.SwDocumentManagerLicenseKey());
        }
    }
}
