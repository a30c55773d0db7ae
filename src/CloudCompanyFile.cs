/*
 * Wraps one inner company file and forwards almost every member to it, while adding a cloud data
 * file guid and an IoC container and fixing a few values for online use. The main constructor
 * creates the inner CompanyFile with a new LocalServiceContext and the given application,
 * connection, profile, UI flags and authentication id. The second constructor wraps a file that
 * already exists. Dispose passes on to the inner file and clears the reference, so members must
 * not be used after disposal.
 */
using System;
using System.Collections.Generic;
using VALNEVIK.Huxley.API.ApplicationServices.Container;
using VALNEVIK.Huxley.API.Configuration;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.API.Security.Authorisation;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Entities;
using VALNEVIK.Huxley.BusinessLayer;
using VALNEVIK.Huxley.BusinessLayer.API.EntityFactories;
using VALNEVIK.Huxley.BusinessLayer.API.Repositories;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.Services.API.Core;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.CloudContext
{
    public class CloudCompanyFile : ISAPICompanyFile, IIntCompanyFile
    {
        /// <summary>
        /// Not readonly because Dispose sets it to null.
        /// </summary>
        private ISAPICompanyFile _companyFile;

        public CloudCompanyFile(IApplication application, IConnection connection, ISAPIFileProfile fileProfile, Guid? cloudDataFileGuid, IIocContainer container, UIAccessFlag uiAccessFlags, Guid? userAuthenticationId)
        {
            CloudDataFileGuid = cloudDataFileGuid;
            Container = container;
            // The service context is a new LocalServiceContext made here rather than one passed in
            // by the caller.
            _companyFile = new CompanyFile(application, connection, new LocalServiceContext(), null, fileProfile, null, null, uiAccessFlags, userAuthenticationId);
        }

        public CloudCompanyFile(ISAPICompanyFile companyFile)
        {
            _companyFile = companyFile;
        }
        
        public ISAPIFileKeyData FileKeyData
        {
            get { return _companyFile.FileKeyData; }
        }

        public ISAPIFileProfile FileProfile
        {
            get { return _companyFile.FileProfile; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// All work happens on the disposing path, and the null check makes a second Dispose call
        /// do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_companyFile != null)
                {
                    _companyFile.Dispose();
                    _companyFile = null;
                }
            }
        }

        public Guid Id
        {
            get
            {
                return _companyFile.Id;
            }
        }

        /// <summary>
        /// Set only by the main constructor, so both this and Container are null when the wrapper
        /// was built around an existing file.
        /// </summary>
        public Guid? CloudDataFileGuid { get; private set; }
        public IIocContainer Container { get; private set; }

        public ICompany Company
        {
            get
            {
                return _companyFile.Company;
            }
        }

        public IUser CurrentUser
        {
            get
            {
                return _companyFile.CurrentUser;
            }
        }

        public IApplication Application
        {
            get
            {
                return _companyFile.Application;
            }
        }

        public IConnection Connection
        {
            get
            {
                return _companyFile.Connection;
            }
        }

        public IAccountingProperties AccountingProperties
        {
            get
            {
                return _companyFile.AccountingProperties;
            }
        }

        public ISAPIAccountingPropertiesService AccountingPropertiesService
        {
            get { return _companyFile.AccountingPropertiesService; }
        }

        public ICompanyFileLicence Licence
        {
            get
            {
                return _companyFile.Licence;
            }
        }

        public IBRVPolicy BRVPolicy
        {
            get
            {
                return _companyFile.BRVPolicy;
            }
        }

        public IProductProfile ProductProfile
        {
            get
            {
                return _companyFile.ProductProfile;
            }
        }

        public ICulture Culture
        {
            get
            {
                return _companyFile.Culture;
            }
        }

        /// <summary>
        /// Read from the inner file's application instead of from a company-file-level licence.
        /// </summary>
        public IApplicationLicence ApplicationLicence
        {
            get
            {
                return _companyFile.Application.Licence;
            }
        }

        public IDefaultAccountSettingsService DefaultAccountSettingsService
        {
            get
            {
                return _companyFile.DefaultAccountSettingsService;
            }
        }

        /// <summary>
        /// Every login overload forwards unchanged; the resulting session is then read through
        /// LoginSession, which is how CloudApplication.OpenCompanyFile gets it.
        /// </summary>
        public bool Login(string userName, string password)
        {
            return _companyFile.Login(userName, password);
        }

        public bool LoginAndLinkMydot(string userName, string password, string mydotUsername)
        {
            return _companyFile.LoginAndLinkMydot(userName, password, mydotUsername);
        }

        public bool LoginSystemUser(string userName)
        {
            return _companyFile.LoginSystemUser(userName);
        }

        public bool LoginTpaUser(string userName, string password)
        {
            return _companyFile.LoginTpaUser(userName, password);
        }

        public bool Login(string myDotUserName)
        {
            return _companyFile.Login(myDotUserName);
        }

        public void Logout()
        {
            _companyFile.Logout();
        }

        public ICompanyFileLicence RefreshLicence()
        {
            return _companyFile.RefreshLicence();
        }

        public IEnumerable<VALNEVIK.Huxley.API.Core.Validation.IValidationResult> ValidateLicence()
        {
            return _companyFile.ValidateLicence();
        }

        public IBackupManager BackupManager
        {
            get 
            {
                return _companyFile.BackupManager;
            }
        }

        public IServiceFactoryManager ServiceFactoryManager
        {
            get
            {
                return _companyFile.ServiceFactoryManager;
            }
        }

        public IDataSession GetNewDataSession()
        {
            return _companyFile.GetNewDataSession();
        }

        /// <summary>
        /// Always false for this wrapper. Assigning any value, even false, throws
        /// NotSupportedException naming the runtime type.
        /// </summary>
        public bool ProxyServiceRequired
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotSupportedException("Not allowed to change value of ProxyServiceRequired on " + this.GetType().Name);
            }
        }

        /// <summary>
        /// Derived from the connection on every read: a connection not meant for in-process or
        /// network mode counts as online.
        /// </summary>
        public bool IsOnlineFile
        {
            get
            {
                return !Connection.IsForInProcOrNetworkMode;
            }
        }

        public string CompanyFileUsername
        {
            get { return ""; }
        }

        public string CompanyFilePassword
        {
            get { return ""; }
        }

        public Guid? LoginSessionId
        {
            get
            {
                return _companyFile.LoginSessionId;
            }
        }

        public ILoginSession LoginSession
        {
            get
            {
                return _companyFile.LoginSession;
            }
        }

        /// <summary>
        /// Repository Factory.
        /// </summary>
        public IRepositoryFactory RepositoryFactory
        {
            get { return _companyFile.RepositoryFactory; }
        }

        /// <summary>
        /// Authorization Manager
        /// </summary>
        public IAuthorizationManager AuthorizationManager
        {
            get { return _companyFile.AuthorizationManager; }
        }

        /// <summary>
        /// Aggregate Factory Factory
        /// </summary>
        public IAggregateFactoryFactory AggregateFactoryFactory
        {
            get { return _companyFile.AggregateFactoryFactory; }
        }

        /// <summary>
        /// Gets a new unit of Work
        /// </summary>
        /// <param name="getReadOnly">if set to <c>true</c> [get read only].</param>
        /// <returns></returns>
        public IUnitOfWork GetNewUnitOfWork(bool getReadOnly)
        {
            return _companyFile.GetNewUnitOfWork(getReadOnly);
        }

        /// <summary>
        /// Gets the new data session.
        /// </summary>
        /// <returns></returns>
        public IDataSession GetNewDataSession(bool getReadOnly)
        {
            return _companyFile.GetNewUnitOfWork(getReadOnly);
        }

        /// <summary>
        /// Gets the summary data session.
        /// </summary>
        /// <param name="getReadOnly">if set to <c>true</c> [get read only].</param>
        /// <returns></returns>
        public IUnitOfWork GetSummaryDataSession(bool getReadOnly)
        {
            return _companyFile.GetSummaryDataSession(getReadOnly);
        }

        /// <summary>
        /// Updates the accounting properties.
        /// </summary>
        /// <param name="convertDate">The convert date.</param>
        /// <param name="lastFiscalMonth">The last fiscal month.</param>
        /// <param name="currentFiscalYear">The current fiscal year.</param>
        /// <param name="lastRolloverDate">The last rollover date.</param>
        public void UpdateAccountingProperties(DateTime convertDate, int lastFiscalMonth, int currentFiscalYear, DateTime? lastRolloverDate)
        {
            _companyFile.UpdateAccountingProperties(convertDate, lastFiscalMonth, currentFiscalYear, lastRolloverDate);
        }

        /// <summary>
        /// Sets the login session.
        /// </summary>
        /// <param name="session">The session.</param>
        public void SetLoginSession(ILoginSession session)
        {
            // CloudApplication.GetCompanyFileWithInMemorySession calls this right after the
            // id-and-username overload, which attaches the session object.
            _companyFile.SetLoginSession(session);
        }

        /// <summary>
        /// CloudApplication calls this on each new wrapper whenever it holds a session id.
        /// </summary>
        public void SetLoginSession(Guid session, string username)
        {
            _companyFile.SetLoginSession(session, username);
        }

        /// <summary>
        /// Fixed at false no matter what the connection is, unlike IsOnlineFile.
        /// </summary>
        public bool IsConnectionToLocalServer
        {
            get
            {
                return false;
            }
        }

        public IUserEntitlementContainer UserEntitlements
        {
            get
            {
                return _companyFile.UserEntitlements;
            }
        }
        public Guid GetCreationFileId(int serviceLocatorPortNumber)
        {
            return _companyFile.GetCreationFileId(serviceLocatorPortNumber);
        }

        public UIAccessFlag UIAccessFlags
        {
            get { return _companyFile.UIAccessFlags; }
        }

        public Guid? UserAuthenticationId
        {
            get { return _companyFile.UserAuthenticationId; }
        }
        /// <summary>
        /// Each read returns a new LocalServiceContext rather than the inner file's context, so two
        /// reads give two distinct objects.
        /// </summary>
        public IServiceContext ServiceContext
        {
            get { return new LocalServiceContext(); }
        }
    }
}
