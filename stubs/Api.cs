// Stand-in for the Huxley platform's API, so that CloudContext builds and runs; not the platform itself.
// Interfaces carry only the members that CloudContext calls.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml.Linq;
using VALNEVIK.Huxley.API.Configuration;
using VALNEVIK.Huxley.API.Core.Validation;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Entities;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.Service.Factory;

namespace VALNEVIK.Huxley.API
{
    /// <summary>
    /// Raised when a company file is used on a login session that has expired or is unknown.
    /// </summary>
    public class HuxleySessionTimeoutException : Exception
    {
        public HuxleySessionTimeoutException()
            : base("The login session has expired.")
        {
        }
    }
}

namespace VALNEVIK.Huxley.API.Core
{
    public interface IApplication
    {
        IApplicationLicence Licence { get; }
        IHuxleyConfigurationSettings ConfigurationSettings { get; }
        T CreateService<T>(ICompanyFile companyFile);
        object CreateService(Type serviceType);
        object CreateService(Type serviceType, ICompanyFile companyFile);
    }

    public interface IConnection
    {
        bool IsForInProcOrNetworkMode { get; }
    }

    public interface IHuxleyConfigurationSettings
    {
        TimeSpan LoginSessionExpiryInterval { get; }
    }

    public interface ICompanyFile : IDisposable
    {
        Guid Id { get; }
        ICompany Company { get; }
        IUser CurrentUser { get; }
        IApplication Application { get; }
        IConnection Connection { get; }
        IAccountingProperties AccountingProperties { get; }
        ICompanyFileLicence Licence { get; }
        IBRVPolicy BRVPolicy { get; }
        IProductProfile ProductProfile { get; }
        ICulture Culture { get; }
        IDefaultAccountSettingsService DefaultAccountSettingsService { get; }
        IBackupManager BackupManager { get; }
        IServiceFactoryManager ServiceFactoryManager { get; }
        bool Login(string userName, string password);
        bool Login(string myDotUserName);
        bool LoginAndLinkMydot(string userName, string password, string mydotUsername);
        bool LoginSystemUser(string userName);
        bool LoginTpaUser(string userName, string password);
        void Logout();
        IEnumerable<IValidationResult> ValidateLicence();
    }
}

namespace VALNEVIK.Huxley.API.Core.Validation
{
    public interface IValidationResult
    {
    }
}

namespace VALNEVIK.Huxley.API.Entities
{
    public interface IUser
    {
    }

    public interface ICompany
    {
    }
}

namespace VALNEVIK.Huxley.API.Enums
{
    [Flags]
    public enum UIAccessFlag
    {
        None = 0
    }
}

namespace VALNEVIK.Huxley.API.Configuration
{
    public interface IAccountingProperties
    {
    }

    public interface IProductProfile
    {
    }

    public interface ICulture
    {
    }
}

namespace VALNEVIK.Huxley.API.ApplicationServices.Container
{
    public interface IUserEntitlementContainer
    {
    }
}

namespace VALNEVIK.Huxley.API.Security.Authorisation
{
    public interface IAuthorizationManager
    {
    }

    public interface IAuthenticationCache
    {
    }
}

namespace VALNEVIK.Huxley.API.Security.Licensing
{
    public interface IApplicationLicence
    {
    }

    public interface ICompanyFileLicence
    {
    }

    public class ApplicationLicence : IApplicationLicence
    {
        /// <summary>
        /// Parses the licence XML; a parse error reaches the caller.
        /// </summary>
        public static ApplicationLicence FromXml(string xml)
        {
            XDocument.Parse(xml);
            return new ApplicationLicence();
        }
    }
}

namespace VALNEVIK.Huxley.API.Services.Core
{
    [ServiceContract]
    public interface ILoginService
    {
        /// <summary>
        /// Returns the login session, or null when no user matches.
        /// </summary>
        ILoginSession Login(string username, string password, Guid loginSession);

        ILoginSession LoginWithMydot(string mydotIdentity, Guid loginSession);
    }

    [ServiceContract]
    public interface IUserService
    {
        IUser GetItemById(int id);
    }

    public interface IDefaultAccountSettingsService
    {
    }
}

namespace VALNEVIK.Huxley.API.Services.Entities
{
    public interface ILoginSession
    {
        Guid SessionId { get; }
        IUser User { get; }
    }

    public interface IBRVPolicy
    {
    }
}
