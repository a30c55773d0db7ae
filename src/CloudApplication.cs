/*
 * Hands out company-file wrappers and services bound to one application, connection, file profile
 * and optional login session, and checks that session's heartbeat along the way. GetCompanyFile,
 * GetCompanyFileWithInMemorySession and CreateService each build a fresh CloudCompanyFile from the
 * stored fields and attach the session id if one is held. If any later step throws, they dispose
 * that wrapper, so a failed call leaves no open file behind. OpenCompanyFile and
 * OpenCompanyFileWithMydotIdentity log in through a company file supplied by the caller and
 * replace the stored session id, which later wrappers then reuse. The heartbeat refreshes the
 * session's last-accessed time on a separate connection and turns an expired session into a
 * session-timeout exception.
 */
using System;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Entities;
using VALNEVIK.Huxley.BusinessLayer;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.IntegratedDataAccessLayer;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.Services.API.Core;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.Utilities.SQL;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.CloudContext
{
    public class CloudApplication : ICloudApplication
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The only mutable field: the two Open methods that take no session id overwrite it, and
        /// every wrapper built afterwards gets the new id. Null or Guid.Empty means no session, and
        /// the heartbeat then does nothing.
        /// </summary>
        private Guid? _loginSession;
        private readonly IApplication _application;
        private readonly IConnection _connection;
        private readonly ISAPIFileProfile _fileProfile;
        private readonly Guid? _cloudDataFileGuid;
        private readonly IIocContainer _container;
        private readonly UIAccessFlag _uiAccessFlags;
        private readonly Guid? _userAuthenticationId;

        public CloudApplication(Guid? loginSession, IConnection connection, IApplication application,
            ISAPIFileProfile fileProfile, Guid? cloudGuid, IIocContainer container, UIAccessFlag uiAccessFlags, Guid? userAuthenticationId)
        {
            _application = application;
            _connection = connection;
            _fileProfile = fileProfile;
            _loginSession = loginSession;
            _cloudDataFileGuid = cloudGuid;
            _container = container;
            _uiAccessFlags = uiAccessFlags;
            _userAuthenticationId = userAuthenticationId;
        }

        /// <summary>
        /// The caller owns and must dispose the returned wrapper. The heartbeat runs even without a
        /// session id, in which case it returns at once; an expired session's timeout exception
        /// propagates after the wrapper is disposed.
        /// </summary>
        public virtual CloudCompanyFile GetCompanyFile(string username)
        {
            var companyFile = new CloudCompanyFile(_application, _connection, _fileProfile, _cloudDataFileGuid, _container, _uiAccessFlags, _userAuthenticationId);
            try
            {
                if (_loginSession.HasValue)
                {
                    companyFile.SetLoginSession(_loginSession.Value, username);
                }

                UpdateLoginSessionHeartBeat(companyFile);

            }
            catch (Exception)
            {
                companyFile.Dispose();
                throw;
            }
            return companyFile;
        }

        /// <summary>
        /// Unlike GetCompanyFile, this attaches a session object built from the given timestamps
        /// and skips the heartbeat. The user is loaded lazily: the factory calls IUserService
        /// through this same wrapper only when the session asks for its user.
        /// </summary>
        public virtual CloudCompanyFile GetCompanyFileWithInMemorySession(string username, int userId, DateTime created, DateTime lastAccessed)
        {
            var companyFile = new CloudCompanyFile(_application, _connection, _fileProfile, _cloudDataFileGuid, _container, _uiAccessFlags, _userAuthenticationId);
            try
            {
                if (_loginSession.HasValue)
                {
                    var id = _loginSession.Value;
                    Func<IUser> userFactory = () => companyFile.Application.CreateService<IUserService>(companyFile).GetItemById(userId);
                    var loginSession = new InMemoryLoginSession(id, userFactory, created, lastAccessed);

                    companyFile.SetLoginSession(id, username);
                    companyFile.SetLoginSession(loginSession);
                }
            }
            catch (Exception)
            {
                companyFile.Dispose();
                throw;
            }
            return companyFile;
        }

        /// <summary>
        /// Whatever Login returns, the session is then read back from the company file and its id
        /// becomes the stored session for later calls.
        /// </summary>
        public bool OpenCompanyFile(ISAPICompanyFile intCompanyFile, string username, string password, out ILoginSession loginSession)
        {
            bool openFile = intCompanyFile.Login(username, password);

            loginSession = intCompanyFile.LoginSession;
            _loginSession = loginSession.SessionId;

            return openFile;
        }

        public bool OpenCompanyFileWithMydotIdentity(ISAPICompanyFile intCompanyFile, string mydotIdentity, out ILoginSession loginSession)
        {
            bool openFile = intCompanyFile.Login(mydotIdentity);

            loginSession = intCompanyFile.LoginSession;
            _loginSession = loginSession.SessionId;
            return openFile;
        }

        /// <summary>
        /// Reattaches an existing session id to the caller's company file and then logs in against
        /// it; true means the login service returned a non-null result. The stored _loginSession is
        /// not changed here.
        /// </summary>
        public bool OpenCompanyFileWithExistingSession(string username, string password, Guid loginSession, ISAPICompanyFile intCompanyFile)
        {
            intCompanyFile.SetLoginSession(loginSession, username);

            return _application.CreateService<ILoginService>(intCompanyFile).Login(username, password, loginSession) != null;
        }

        public bool OpenCompanyFileWithExistingSession(string mydotIdentity, Guid loginSession, ISAPICompanyFile intCompanyFile)
        {
            intCompanyFile.SetLoginSession(loginSession, mydotIdentity);

            return _application.CreateService<ILoginService>(intCompanyFile).LoginWithMydot(mydotIdentity, loginSession) != null;
        }

        /// <summary>
        /// Builds the service from the application alone, with no company file, no session and no
        /// heartbeat.
        /// </summary>
        public object CreateServiceWithoutCompanyFile(Type serviceType)
        {
            return _application.CreateService(serviceType);
        }

        public object CreateService(Type serviceType, string username)
        {
            var companyFile = new CloudCompanyFile(_application, _connection, _fileProfile, _cloudDataFileGuid, _container, _uiAccessFlags, _userAuthenticationId);
            try
            {
                if (_loginSession.HasValue)
                {
                    companyFile.SetLoginSession(_loginSession.Value, username);
                }

                // Login services skip the heartbeat, so a login service can still be created while
                // the stored session is expired.
                if (!typeof (ILoginService).IsAssignableFrom(serviceType))
                {
                    // Using heartbeat as logging off if user session is expired
                    UpdateLoginSessionHeartBeat(companyFile);
                }
                // The type passed in is mapped to its service contract interface before creation.
                // On success, the wrapper goes to the service and is not disposed here.
                var serviceInterfaceType = ServiceContractDescriptionHelper.FindServiceContractType(serviceType);
                return _application.CreateService(serviceInterfaceType, companyFile);
            }
            catch (Exception)
            {
                companyFile.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Errors during the update are only logged and leave sessionExpired false, so only an
        /// expired result throws. The throw sits outside the try, so the catch cannot swallow the
        /// timeout exception.
        /// </summary>
        private void UpdateLoginSessionHeartBeat(ICompanyFile companyFile)
        {
            var sessionExpired = false;
            try
            {
                var loginSession = _loginSession.GetValueOrDefault();
                if (loginSession == Guid.Empty)
                {
                    return;
                }

                // The extra connection comes from the company file's connection and is closed by
                // the using block right after the update.
                using (var connection = ((ISAPIConnection)companyFile.Connection).GetNewConnection())
                {
                    var sessionTimeout = companyFile.Application.ConfigurationSettings.LoginSessionExpiryInterval;

                    var lastAccessedUpdater = new SessionLastAccessedUpdater();
                    // A false result from Update is treated as an expired session.
                    sessionExpired = !lastAccessedUpdater.Update(connection, loginSession, sessionTimeout);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Unable to update last access heartbeat", ex);
            }

            if (sessionExpired)
            {
                throw new HuxleySessionTimeoutException();
            }
        }
    }
}
