/*
 * Exercises CloudApplicationBuilder, the application it builds and the CloudCompanyFile it hands
 * out, against an in-memory Connection that holds the user anna. xUnit creates a new instance for
 * each test, so every test starts with its own connection and builder. Within one test, the
 * builder keeps each With call, so later Build calls inherit earlier values such as the login
 * session. LogIn stores a real session on the connection through OpenCompanyFile. Tests then bind
 * later applications to that session's id, or move its LastAccessed backwards to drive the
 * heartbeat against the 20-minute expiry.
 */
using System;
using System.Xml;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Entities;
using VALNEVIK.Huxley.BusinessLayer;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Services.API.Entities;
using Xunit;

namespace VALNEVIK.Huxley.CloudContext.Tests
{
    /// <summary>
    /// The eight jobs and the rules they rest on, through CloudApplicationBuilder on a stand-in connection.
    /// </summary>
    public class CloudApplicationTests
    {
        /// <summary>
        /// This XML is well-formed, so the parse inside WithApplicationLicenseXml succeeds.
        /// Build_RefusesWhatIsMissing shows that malformed XML is refused at that call.
        /// </summary>
        private const string LicenceXml = "<licence />";
        /// <summary>
        /// Twenty minutes: the heartbeat tests set LastAccessed 10 minutes back to stay inside the
        /// interval and 30 minutes back to fall outside it.
        /// </summary>
        private readonly HuxleyConfigurationSettings _settings = new HuxleyConfigurationSettings { LoginSessionExpiryInterval = TimeSpan.FromMinutes(20) };
        /// <summary>
        /// Every company file built here reads this connection's Users and LoginSessions, so a
        /// session stored through one application is found by the next.
        /// </summary>
        private readonly Connection _connection = new Connection();
        private readonly CloudApplicationBuilder _builder = new CloudApplicationBuilder();

        public CloudApplicationTests()
        {
            // Only anna exists, with id 1. Any login as ben fails unless a test adds him.
            _connection.Users.Add(new User { Id = 1, Name = "anna", Password = "secret", MydotIdentity = "anna@mydot" });
            // These are the three values Build demands. Later With calls on _builder within a test
            // add to them.
            _builder.WithConfigurationSetting(_settings).WithApplicationLicenseXml(LicenceXml).WithConnection(_connection);
        }

        private static string UserName(CloudCompanyFile companyFile)
        {
            // Throws NullReferenceException when the file has no session user, because casting
            // null to User succeeds and Name is then read from null.
            return ((User)companyFile.CurrentUser).Name;
        }

        /// <summary>
        /// Builds with no session bound, so no heartbeat runs, then logs anna in. The session stays
        /// in _connection.LoginSessions under the returned id, with LastAccessed set to the login
        /// time.
        /// </summary>
        private Guid LogIn()
        {
            var application = _builder.Build(null, null);
            using (var companyFile = application.GetCompanyFile("anna"))
            {
                ILoginSession loginSession;
                Assert.True(application.OpenCompanyFile(companyFile, "anna", "secret", out loginSession));
                return loginSession.SessionId;
            }
        }

        [Fact]
        public void Build_HandsItsValuesToEveryCompanyFile()
        {
            var sessionId = LogIn();
            var fileProfile = new FileProfile();
            var container = new Container();
            var userAuthenticationId = Guid.NewGuid();
            var clientTime = new DateTime(2026, 1, 2);
            var cloudDataFileGuid = Guid.NewGuid();
            // This is set on _builder before the chained call, to show that a value given to the
            // builder earlier still reaches the build.
            _builder.WithIoCContainer(container);
            // (UIAccessFlag)6 matches no named member; the value must pass through unchanged.
            var application = _builder.WithFileProfile(fileProfile).WithLoginSession(sessionId).WithUIAccessFlags((UIAccessFlag)6)
                .WithUserAuthenticationId(userAuthenticationId).Build(clientTime, cloudDataFileGuid);

            // Both ways of getting a file must carry every builder value. GetCompanyFile passes
            // its heartbeat because LogIn's session was just created.
            foreach (var companyFile in new[] { application.GetCompanyFile("anna"), application.GetCompanyFileWithInMemorySession("anna", 1, clientTime, clientTime) })
            {
                Assert.Same(fileProfile, companyFile.FileProfile);
                Assert.Same(container, companyFile.Container);
                Assert.Equal((UIAccessFlag)6, companyFile.UIAccessFlags);
                Assert.Equal(userAuthenticationId, companyFile.UserAuthenticationId);
                Assert.Equal(clientTime, ((Application)companyFile.Application).ClientTime);
                Assert.Equal(cloudDataFileGuid, companyFile.CloudDataFileGuid);
                Assert.Equal(sessionId, companyFile.LoginSessionId);
                Assert.NotNull(companyFile.ApplicationLicence);
            }
        }

        [Fact]
        public void Build_RefusesWhatIsMissing()
        {
            // Each missing required value makes Build throw ArgumentException, with a message that
            // names the missing value.
            Assert.Contains("Configuration", Assert.Throws<ArgumentException>(() =>
                new CloudApplicationBuilder().WithApplicationLicenseXml(LicenceXml).WithConnection(_connection).Build(null, null)).Message);
            Assert.Contains("ApplicationLicense", Assert.Throws<ArgumentException>(() =>
                new CloudApplicationBuilder().WithConfigurationSetting(_settings).WithConnection(_connection).Build(null, null)).Message);
            Assert.Contains("Connection", Assert.Throws<ArgumentException>(() =>
                new CloudApplicationBuilder().WithConfigurationSetting(_settings).WithApplicationLicenseXml(LicenceXml).Build(null, null)).Message);
            // The licence XML is checked in WithApplicationLicenseXml itself, before any Build. An
            // unclosed tag surfaces the XmlException from parsing.
            Assert.Throws<ArgumentException>(() => new CloudApplicationBuilder().WithApplicationLicenseXml(""));
            Assert.Throws<XmlException>(() => new CloudApplicationBuilder().WithApplicationLicenseXml("<licence"));
        }
        [Fact]
        public void OpenCompanyFile_LogsInAndKeepsTheSession()
        {
            // No session is bound on this application. OpenCompanyFile must still keep the new
            // session on it, because the second GetCompanyFile below reports the same session id
            // and user.
            var application = _builder.Build(null, null);
            ILoginSession loginSession;
            using (var companyFile = application.GetCompanyFile("anna"))
            {
                Assert.True(application.OpenCompanyFile(companyFile, "anna", "secret", out loginSession));
            }

            using (var companyFile = application.GetCompanyFile("anna"))
            {
                Assert.Equal(loginSession.SessionId, companyFile.LoginSessionId);
                Assert.Equal("anna", UserName(companyFile));
            }
        }

        [Fact]
        public void OpenCompanyFileWithMydotIdentity_LogsInAndKeepsTheSession()
        {
            var application = _builder.Build(null, null);
            ILoginSession loginSession;
            using (var companyFile = application.GetCompanyFile("anna"))
            {
                // Matches by mydot identity instead of name and password. The session is kept for
                // later files just as with OpenCompanyFile.
                Assert.True(application.OpenCompanyFileWithMydotIdentity(companyFile, "anna@mydot", out loginSession));
            }

            using (var companyFile = application.GetCompanyFile("anna"))
            {
                Assert.Equal(loginSession.SessionId, companyFile.LoginSessionId);
                Assert.Equal("anna", UserName(companyFile));
            }
        }

        [Fact]
        public void OpenCompanyFileWithExistingSession_LogsInOnTheCallersSession()
        {
            var sessionId = LogIn();
            var application = _builder.Build(null, null);
            using (var companyFile = application.GetCompanyFile("anna"))
            {
                // Both overloads log in on the caller's id rather than a fresh one. LoginService
                // stores each new session under that id, replacing the one LogIn left, so the
                // file's session id still equals sessionId.
                Assert.True(application.OpenCompanyFileWithExistingSession("anna", "secret", sessionId, companyFile));
                Assert.True(application.OpenCompanyFileWithExistingSession("anna@mydot", sessionId, companyFile));
                Assert.Equal(sessionId, companyFile.LoginSession.SessionId);
                Assert.Equal("anna", UserName(companyFile));
            }
        }

        [Fact]
        public void Login_WrongCredentialsReturnFalseAndTheSessionIdIsStillKept()
        {
            var application = _builder.Build(null, null);
            ILoginSession loginSession;
            using (var companyFile = application.GetCompanyFile("anna"))
            {
                // A failed login still hands out a session. LoginService.Start stores one with no
                // user under the id and sets it on the file, which is why loginSession is read
                // below without a null check.
                Assert.False(application.OpenCompanyFile(companyFile, "anna", "wrong", out loginSession));
                Assert.False(application.OpenCompanyFileWithExistingSession("anna", "wrong", loginSession.SessionId, companyFile));
                // No user on this connection has the identity ben@mydot, so this login fails as
                // well.
                Assert.False(application.OpenCompanyFileWithExistingSession("ben@mydot", loginSession.SessionId, companyFile));
            }

            using (var companyFile = application.GetCompanyFile("anna"))
            {
                // Later files on this application still carry the failed session's id, but have no
                // current user.
                Assert.Equal(loginSession.SessionId, companyFile.LoginSessionId);
                Assert.Null(companyFile.CurrentUser);
            }
        }

        [Fact]
        public void GetCompanyFile_BindsTheSessionAndRunsTheHeartbeat()
        {
            var sessionId = LogIn();
            // Ten minutes back is inside the 20-minute interval, so GetCompanyFile must accept the
            // session and move LastAccessed to now.
            _connection.LoginSessions[sessionId].LastAccessed = DateTime.UtcNow.AddMinutes(-10);
            var application = _builder.WithLoginSession(sessionId).Build(null, null);

            using (var companyFile = application.GetCompanyFile("anna"))
            {
                Assert.Equal("anna", UserName(companyFile));
            }
            // A one-minute margin leaves room for the test's own run time while still ruling out
            // the old ten-minute value.
            Assert.True(DateTime.UtcNow - _connection.LoginSessions[sessionId].LastAccessed < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void Heartbeat_ExpiredOrUnknownSessionTimesOutAndNoSessionHasNone()
        {
            var sessionId = LogIn();
            // Thirty minutes exceeds the 20-minute interval, so the heartbeat fails and both
            // GetCompanyFile and CreateService throw HuxleySessionTimeoutException.
            _connection.LoginSessions[sessionId].LastAccessed = DateTime.UtcNow.AddMinutes(-30);
            var expired = _builder.WithLoginSession(sessionId).Build(null, null);
            Assert.Throws<HuxleySessionTimeoutException>(() => expired.GetCompanyFile("anna"));
            Assert.Throws<HuxleySessionTimeoutException>(() => expired.CreateService(typeof(IUserService), "anna"));

            // An id the connection never stored times out the same way as an expired one.
            var unknown = _builder.WithLoginSession(Guid.NewGuid()).Build(null, null);
            Assert.Throws<HuxleySessionTimeoutException>(() => unknown.GetCompanyFile("anna"));

            // A fresh builder is needed because _builder now holds a session id. With no session
            // given, no heartbeat runs and the file has no session id.
            using (var companyFile = new CloudApplicationBuilder().WithConfigurationSetting(_settings).WithApplicationLicenseXml(LicenceXml)
                .WithConnection(_connection).Build(null, null).GetCompanyFile("anna"))
            {
                Assert.Null(companyFile.LoginSessionId);
            }
            using (var companyFile = _builder.WithLoginSession(Guid.Empty).Build(null, null).GetCompanyFile("anna"))
            {
                Assert.Null(companyFile.LoginSession);
            }
        }

        [Fact]
        public void GetCompanyFileWithInMemorySession_NeverTimesOutAndLoadsTheUserWhenRead()
        {
            var sessionId = Guid.NewGuid();
            // sessionId is never stored on the connection, and longAgo is far past the interval.
            // Either would make GetCompanyFile time out, so this path must skip the heartbeat.
            var longAgo = DateTime.UtcNow.AddDays(-1);
            var application = _builder.WithLoginSession(sessionId).Build(null, null);

            using (var companyFile = application.GetCompanyFileWithInMemorySession("ben", 2, longAgo, longAgo))
            {
                // ben is added after the file exists but before CurrentUser is read. The assertion
                // below passes only if the user is looked up by id 2 on that first read, which
                // InMemoryLoginSession's lazy user provides.
                _connection.Users.Add(new User { Id = 2, Name = "ben" });
                Assert.Equal(sessionId, companyFile.LoginSession.SessionId);
                Assert.Equal("ben", UserName(companyFile));
            }
        }

        [Fact]
        public void CreateService_ServesTheContractOfAConcreteTypeAndRunsTheHeartbeat()
        {
            var sessionId = LogIn();
            _connection.LoginSessions[sessionId].LastAccessed = DateTime.UtcNow.AddMinutes(-10);
            var application = _builder.WithLoginSession(sessionId).Build(null, null);

            // Passing the concrete UserService must still yield an IUserService. The factory knows
            // only the two interfaces, so the type has to be turned into its contract first.
            var userService = (IUserService)application.CreateService(typeof(UserService), "anna");
            Assert.Equal("anna", ((User)userService.GetItemById(1)).Name);
            Assert.True(DateTime.UtcNow - _connection.LoginSessions[sessionId].LastAccessed < TimeSpan.FromMinutes(1));
            // Creates a login service without naming a company file.
            Assert.IsAssignableFrom<ILoginService>(application.CreateServiceWithoutCompanyFile(typeof(ILoginService)));

            // The session is now expired, yet ILoginService is still created, so an expired
            // session can log in again. Login with the same id stores a fresh session under it.
            _connection.LoginSessions[sessionId].LastAccessed = DateTime.UtcNow.AddMinutes(-30);
            var loginService = (ILoginService)application.CreateService(typeof(ILoginService), "anna");
            Assert.NotNull(loginService.Login("anna", "secret", sessionId));
        }

        [Fact]
        public void CloudCompanyFile_ForwardsToTheInnerFileWithHostedValues()
        {
            var sessionId = LogIn();
            using (var companyFile = _builder.WithLoginSession(sessionId).Build(null, null).GetCompanyFile("anna"))
            {
                // Id is forwarded to the inner file, which reads it from the connection.
                Assert.Equal(_connection.Id, companyFile.Id);
                Assert.False(companyFile.ProxyServiceRequired);
                // The flag stays false, and setting it throws.
                Assert.Throws<NotSupportedException>(() => companyFile.ProxyServiceRequired = true);
                Assert.True(companyFile.IsOnlineFile);
                _connection.IsForInProcOrNetworkMode = true;
                // IsOnlineFile is read live from the connection, as the opposite of
                // IsForInProcOrNetworkMode.
                Assert.False(companyFile.IsOnlineFile);
                // Both values are expected to be null or empty. C# concatenation turns null into
                // an empty string, so either case passes.
                Assert.Equal("", companyFile.CompanyFileUsername + companyFile.CompanyFilePassword);
                Assert.False(companyFile.IsConnectionToLocalServer);
                // Each read of ServiceContext gives a new object.
                Assert.NotSame(companyFile.ServiceContext, companyFile.ServiceContext);
                // The read-only argument reaches the UnitOfWork that the inner file creates.
                Assert.True(((UnitOfWork)companyFile.GetNewDataSession(true)).IsReadOnly);
            }
        }

        [Fact]
        public void CloudCompanyFile_DisposeTwiceIsHarmlessAndMembersThrowAfterIt()
        {
            var companyFile = _builder.Build(null, null).GetCompanyFile("anna");
            companyFile.Dispose();
            // A second Dispose must not throw.
            companyFile.Dispose();
            // After Dispose, forwarded members such as Id throw NullReferenceException.
            Assert.Throws<NullReferenceException>(() => companyFile.Id);
        }

        /// <summary>
        /// An empty type, used only to check that the very instance given to the builder reaches
        /// the file.
        /// </summary>
        private class FileProfile : ISAPIFileProfile
        {
        }

        /// <summary>
        /// An empty type, used only to check that the very container given to the builder reaches
        /// the file.
        /// </summary>
        private class Container : IIocContainer
        {
        }
    }
}
