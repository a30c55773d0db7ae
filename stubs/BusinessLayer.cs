// Stand-in for the Huxley platform's business layer, so that CloudContext builds and runs; not the platform itself.
// Users, login sessions and expiry are held in memory on the Connection; the accounting business layer is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using VALNEVIK.Huxley.API.ApplicationServices.Container;
using VALNEVIK.Huxley.API.Configuration;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Core.Validation;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.API.Security.Authorisation;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Entities;
using VALNEVIK.Huxley.BusinessLayer.API.EntityFactories;
using VALNEVIK.Huxley.BusinessLayer.API.Repositories;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.BusinessLayer.IntegratedDataAccessLayer;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.Services.API.Core;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.BusinessLayer
{
    /// <summary>
    /// Keeps the licence, settings and client time, and creates services through its service factory manager.
    /// </summary>
    public class Application : IApplication
    {
        private readonly IServiceFactoryManager _serviceFactoryManager;

        public Application(IServiceFactoryManager serviceFactoryManager, IApplicationLicence licence, IHuxleyConfigurationSettings configurationSettings, FileProfileRepository fileProfileRepository)
        {
            _serviceFactoryManager = serviceFactoryManager;
            Licence = licence;
            ConfigurationSettings = configurationSettings;
        }

        public IApplicationLicence Licence { get; private set; }
        public IHuxleyConfigurationSettings ConfigurationSettings { get; private set; }
        public DateTime? ClientTime { get; set; }

        public T CreateService<T>(ICompanyFile companyFile)
        {
            return (T)CreateService(typeof(T), companyFile);
        }

        public object CreateService(Type serviceType)
        {
            return CreateService(serviceType, null);
        }

        public object CreateService(Type serviceType, ICompanyFile companyFile)
        {
            return _serviceFactoryManager.CreateService(serviceType, companyFile);
        }
    }

    /// <summary>
    /// One company file on a connection; logs in through its application's ILoginService.
    /// </summary>
    public class CompanyFile : ISAPICompanyFile
    {
        private Guid? _loginSessionId;
        private ILoginSession _loginSession;
        private AccountingProperties _accountingProperties;

        public CompanyFile(IApplication application, IConnection connection, IServiceContext serviceContext, ICompanyFileLicence licence, ISAPIFileProfile fileProfile,
            IAuthenticationCache authenticationCache, IServiceFactoryManager serviceFactoryManager, UIAccessFlag uiAccessFlags, Guid? userAuthenticationId)
        {
            Application = application;
            Connection = connection;
            Licence = licence;
            FileProfile = fileProfile;
            ServiceFactoryManager = serviceFactoryManager;
            UIAccessFlags = uiAccessFlags;
            UserAuthenticationId = userAuthenticationId;
        }

        public IApplication Application { get; private set; }
        public IConnection Connection { get; private set; }
        public ICompanyFileLicence Licence { get; private set; }
        public ISAPIFileProfile FileProfile { get; private set; }
        public IServiceFactoryManager ServiceFactoryManager { get; private set; }
        public UIAccessFlag UIAccessFlags { get; private set; }
        public Guid? UserAuthenticationId { get; private set; }

        public Guid Id
        {
            get { return ((Connection)Connection).Id; }
        }

        public IUser CurrentUser
        {
            get { return _loginSession == null ? null : _loginSession.User; }
        }

        public Guid? LoginSessionId
        {
            get { return _loginSessionId; }
        }

        public ILoginSession LoginSession
        {
            get { return _loginSession; }
        }

        public IAccountingProperties AccountingProperties
        {
            get { return _accountingProperties; }
        }

        public ICompany Company { get { return null; } }
        public IBRVPolicy BRVPolicy { get { return null; } }
        public IProductProfile ProductProfile { get { return null; } }
        public ICulture Culture { get { return null; } }
        public IDefaultAccountSettingsService DefaultAccountSettingsService { get { return null; } }
        public IBackupManager BackupManager { get { return null; } }
        public IUserEntitlementContainer UserEntitlements { get { return null; } }
        public ISAPIFileKeyData FileKeyData { get { return null; } }
        public ISAPIAccountingPropertiesService AccountingPropertiesService { get { return null; } }
        public IRepositoryFactory RepositoryFactory { get { return null; } }
        public IAuthorizationManager AuthorizationManager { get { return null; } }
        public IAggregateFactoryFactory AggregateFactoryFactory { get { return null; } }

        private LoginService LoginService
        {
            get { return (LoginService)Application.CreateService<ILoginService>(this); }
        }

        public bool Login(string userName, string password)
        {
            return LoginService.Login(userName, password, Guid.NewGuid()) != null;
        }

        public bool Login(string myDotUserName)
        {
            return LoginService.LoginWithMydot(myDotUserName, Guid.NewGuid()) != null;
        }

        public bool LoginAndLinkMydot(string userName, string password, string mydotUsername)
        {
            var session = LoginService.Login(userName, password, Guid.NewGuid());
            if (session == null)
            {
                return false;
            }
            ((User)session.User).MydotIdentity = mydotUsername;
            return true;
        }

        public bool LoginSystemUser(string userName)
        {
            return LoginService.LoginSystemUser(userName, Guid.NewGuid()) != null;
        }

        public bool LoginTpaUser(string userName, string password)
        {
            return Login(userName, password);
        }

        /// <summary>
        /// Ends the session: it is removed from the connection and no longer held here.
        /// </summary>
        public void Logout()
        {
            if (_loginSessionId.HasValue)
            {
                ((Connection)Connection).LoginSessions.Remove(_loginSessionId.Value);
            }
            _loginSessionId = null;
            _loginSession = null;
        }

        /// <summary>
        /// There is no licence server behind the stand-in, so validation always reports a refusal.
        /// </summary>
        public IEnumerable<IValidationResult> ValidateLicence()
        {
            return new IValidationResult[] { new LicenceRefused() };
        }

        public ICompanyFileLicence RefreshLicence()
        {
            return Licence;
        }

        public IDataSession GetNewDataSession()
        {
            return new UnitOfWork(false);
        }

        public IUnitOfWork GetNewUnitOfWork(bool getReadOnly)
        {
            return new UnitOfWork(getReadOnly);
        }

        public IUnitOfWork GetSummaryDataSession(bool getReadOnly)
        {
            return new UnitOfWork(getReadOnly);
        }

        public Guid GetCreationFileId(int serviceLocatorPortNumber)
        {
            throw new NotSupportedException("The stand-in has no service locator.");
        }

        public void UpdateAccountingProperties(DateTime convertDate, int lastFiscalMonth, int currentFiscalYear, DateTime? lastRolloverDate)
        {
            _accountingProperties = new AccountingProperties
            {
                ConvertDate = convertDate,
                LastFiscalMonth = lastFiscalMonth,
                CurrentFiscalYear = currentFiscalYear,
                LastRolloverDate = lastRolloverDate
            };
        }

        public void SetLoginSession(ILoginSession session)
        {
            _loginSessionId = session.SessionId;
            _loginSession = session;
        }

        /// <summary>
        /// Takes the session with that id from the connection; null when the connection has none.
        /// </summary>
        public void SetLoginSession(Guid session, string username)
        {
            InMemoryLoginSession loginSession;
            ((Connection)Connection).LoginSessions.TryGetValue(session, out loginSession);
            _loginSessionId = session;
            _loginSession = loginSession;
        }

        public void Dispose()
        {
        }

        private class LicenceRefused : IValidationResult
        {
        }
    }

    /// <summary>
    /// Finds the matching user on the company file's connection and stores a login session for the attempt.
    /// </summary>
    public class LoginService : ILoginService
    {
        private readonly ICompanyFile _companyFile;

        public LoginService(ICompanyFile companyFile)
        {
            _companyFile = companyFile;
        }

        public ILoginSession Login(string username, string password, Guid loginSession)
        {
            return Start(loginSession, user => user.Name == username && user.Password == password);
        }

        public ILoginSession LoginWithMydot(string mydotIdentity, Guid loginSession)
        {
            return Start(loginSession, user => user.MydotIdentity == mydotIdentity);
        }

        public ILoginSession LoginSystemUser(string username, Guid loginSession)
        {
            return Start(loginSession, user => user.Name == username);
        }

        /// <summary>
        /// Stores a session with the given id (its user null when nobody matches) and sets it on the
        /// company file; returns it, or null when nobody matched.
        /// </summary>
        private ILoginSession Start(Guid loginSession, Func<User, bool> matches)
        {
            var connection = (Connection)_companyFile.Connection;
            var user = connection.Users.FirstOrDefault(matches);
            var now = DateTime.UtcNow;
            var session = new InMemoryLoginSession(loginSession, () => user, now, now);
            connection.LoginSessions[loginSession] = session;
            ((ISAPICompanyFile)_companyFile).SetLoginSession(session);
            return user == null ? null : session;
        }
    }

    public class UserService : IUserService
    {
        private readonly ICompanyFile _companyFile;

        public UserService(ICompanyFile companyFile)
        {
            _companyFile = companyFile;
        }

        public IUser GetItemById(int id)
        {
            return ((Connection)_companyFile.Connection).Users.FirstOrDefault(user => user.Id == id);
        }
    }

    public class UnitOfWork : IUnitOfWork
    {
        public UnitOfWork(bool isReadOnly)
        {
            IsReadOnly = isReadOnly;
        }

        public bool IsReadOnly { get; private set; }
    }

    public class AccountingProperties : IAccountingProperties
    {
        public DateTime ConvertDate { get; set; }
        public int LastFiscalMonth { get; set; }
        public int CurrentFiscalYear { get; set; }
        public DateTime? LastRolloverDate { get; set; }
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.Core
{
    public interface IIntCompanyFile : ICompanyFile
    {
        Guid? LoginSessionId { get; }
        ILoginSession LoginSession { get; }
        IUserEntitlementContainer UserEntitlements { get; }
        ICompanyFileLicence RefreshLicence();
        IDataSession GetNewDataSession();
        Guid GetCreationFileId(int serviceLocatorPortNumber);
    }

    public interface IDataSession
    {
    }

    public interface IUnitOfWork : IDataSession
    {
    }

    public interface IBackupManager
    {
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.Framework.Core
{
    public interface IIocContainer
    {
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.IntegratedDataAccessLayer
{
    /// <summary>
    /// A login session held in memory; the user factory is called only when User is first read.
    /// </summary>
    public class InMemoryLoginSession : ILoginSession
    {
        private readonly Lazy<IUser> _user;

        public InMemoryLoginSession(Guid id, Func<IUser> userFactory, DateTime created, DateTime lastAccessed)
        {
            SessionId = id;
            _user = new Lazy<IUser>(userFactory);
            LastAccessed = lastAccessed;
        }

        public Guid SessionId { get; private set; }
        public DateTime LastAccessed { get; set; }

        public IUser User
        {
            get { return _user.Value; }
        }
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.Repositories
{
    public class FileProfileRepository
    {
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.API.EntityFactories
{
    public interface IAggregateFactoryFactory
    {
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.API.Repositories
{
    public interface IRepositoryFactory
    {
    }
}
