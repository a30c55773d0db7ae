// Stand-in for the Huxley platform's service, utility and logging types, so that CloudContext builds and runs;
// not the platform itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.API.Security.Authorisation;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Entities;
using VALNEVIK.Huxley.BusinessLayer;
using VALNEVIK.Huxley.BusinessLayer.API.EntityFactories;
using VALNEVIK.Huxley.BusinessLayer.API.Repositories;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Services.API.Core;
using VALNEVIK.Huxley.Services.API.Entities;

namespace VALNEVIK.Huxley.Service.Factory
{
    public interface IServiceFactoryManager
    {
        object CreateService(Type serviceType, ICompanyFile companyFile);
    }

    /// <summary>
    /// Creates the services that the stand-in has: ILoginService and IUserService.
    /// </summary>
    public class ServerServiceFactoryManager : IServiceFactoryManager
    {
        private static readonly ServerServiceFactoryManager _instance = new ServerServiceFactoryManager();

        public static ServerServiceFactoryManager Instance
        {
            get { return _instance; }
        }

        public object CreateService(Type serviceType, ICompanyFile companyFile)
        {
            if (serviceType == typeof(ILoginService))
            {
                return new LoginService(companyFile);
            }
            if (serviceType == typeof(IUserService))
            {
                return new UserService(companyFile);
            }
            throw new NotSupportedException("No service is known for " + serviceType);
        }
    }
}

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public static class ServiceContractDescriptionHelper
    {
        /// <summary>
        /// The type itself if it carries [ServiceContract], else the interface of it that does.
        /// </summary>
        public static Type FindServiceContractType(Type serviceType)
        {
            if (serviceType.IsDefined(typeof(ServiceContractAttribute), false))
            {
                return serviceType;
            }
            return serviceType.GetInterfaces().FirstOrDefault(type => type.IsDefined(typeof(ServiceContractAttribute), false));
        }
    }
}

namespace VALNEVIK.Huxley.Services.API.Core
{
    public interface ISAPIConnection : IConnection, IDisposable
    {
        ISAPIConnection GetNewConnection();
    }

    public interface ISAPICompanyFile : IIntCompanyFile
    {
        ISAPIFileKeyData FileKeyData { get; }
        ISAPIFileProfile FileProfile { get; }
        ISAPIAccountingPropertiesService AccountingPropertiesService { get; }
        IRepositoryFactory RepositoryFactory { get; }
        IAuthorizationManager AuthorizationManager { get; }
        IAggregateFactoryFactory AggregateFactoryFactory { get; }
        UIAccessFlag UIAccessFlags { get; }
        Guid? UserAuthenticationId { get; }
        IUnitOfWork GetNewUnitOfWork(bool getReadOnly);
        IUnitOfWork GetSummaryDataSession(bool getReadOnly);
        void UpdateAccountingProperties(DateTime convertDate, int lastFiscalMonth, int currentFiscalYear, DateTime? lastRolloverDate);
        void SetLoginSession(ILoginSession session);
        void SetLoginSession(Guid session, string username);
    }

    public interface ISAPIAccountingPropertiesService
    {
    }
}

namespace VALNEVIK.Huxley.Services.API.Entities
{
    public interface ISAPIFileProfile
    {
    }

    public interface ISAPIFileKeyData
    {
    }
}

namespace VALNEVIK.Huxley.Utilities
{
    public interface IServiceContext
    {
    }
}

namespace VALNEVIK.Huxley.Utilities.ServiceContext
{
    public class LocalServiceContext : IServiceContext
    {
    }
}

namespace VALNEVIK.Huxley.Utilities.SQL
{
    /// <summary>
    /// The login session heartbeat, on the sessions that the connection holds.
    /// </summary>
    public class SessionLastAccessedUpdater
    {
        /// <summary>
        /// False when the session is unknown or was last accessed longer ago than the timeout;
        /// else moves its last access to now and returns true.
        /// </summary>
        public bool Update(ISAPIConnection connection, Guid sessionId, TimeSpan timeout)
        {
            var now = DateTime.UtcNow;
            var session = ((Connection)connection).LoginSessions.GetValueOrDefault(sessionId);
            if (session == null || now - session.LastAccessed > timeout)
            {
                return false;
            }
            session.LastAccessed = now;
            return true;
        }
    }
}

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    public interface ILogger
    {
        void ErrorException(string message, Exception exception);
    }

    /// <summary>
    /// Hands logging on to NLog.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// A logger named after the calling class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            var callingClass = new StackFrame(1, false).GetMethod().DeclaringType;
            return new NLogLogger(NLog.LogManager.GetLogger(callingClass.FullName));
        }

        private class NLogLogger : ILogger
        {
            private readonly NLog.Logger _logger;

            public NLogLogger(NLog.Logger logger)
            {
                _logger = logger;
            }

            public void ErrorException(string message, Exception exception)
            {
                _logger.Error(exception, message);
            }
        }
    }
}
