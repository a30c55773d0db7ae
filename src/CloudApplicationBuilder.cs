/*
 * Gathers the parts of a CloudApplication through chained With calls, each of which stores one
 * value and returns the same builder, and assembles them in Build. The calls may come in any
 * order, and a later call for the same value replaces the earlier one. WithApplicationLicense and
 * WithApplicationLicenseXml both write the same licence field, so whichever runs last wins.
 */
using System;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.BusinessLayer;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.Services.API.Entities;

namespace VALNEVIK.Huxley.CloudContext
{
    public class CloudApplicationBuilder : ICloudApplicationBuilder
    {
        private IApplicationLicence _applicationLicence;
        private IHuxleyConfigurationSettings _configurationSettings;
        /// <summary>
        /// Stays null unless WithLoginSession is called, in which case the built application starts
        /// with no session id.
        /// </summary>
        private Guid? _loginSessionId;
        private IConnection _connection;
        private ISAPIFileProfile _fileProfile;
        private IIocContainer _iocContainer;
        private UIAccessFlag _uiAccessFlags;
        private Guid? _userAuthenticationId;

        public ICloudApplicationBuilder WithApplicationLicense(IApplicationLicence license)
        {
            _applicationLicence = license;
            return this;
        }

        public ICloudApplicationBuilder WithConnection(IConnection connection)
        {
            _connection = connection;
            return this;
        }

        public ICloudApplicationBuilder WithFileProfile(ISAPIFileProfile fileProfile)
        {
            _fileProfile = fileProfile;
            return this;
        }

        public ICloudApplicationBuilder WithLoginSession(Guid loginSessionId)
        {
            _loginSessionId = loginSessionId;
            return this;
        }

        /// <summary>
        /// Null or empty text is rejected before parsing, so it fails here with an
        /// ArgumentException instead of inside ApplicationLicence.FromXml.
        /// </summary>
        public ICloudApplicationBuilder WithApplicationLicenseXml(string license)
        {
            if (string.IsNullOrEmpty(license))
            {
                throw new ArgumentException("ApplicationLicenseXml is null");
            }
            _applicationLicence = ApplicationLicence.FromXml(license);
            return this;
        }

        public ICloudApplicationBuilder WithConfigurationSetting(IHuxleyConfigurationSettings settings)
        {
            _configurationSettings = settings;
            return this;
        }

        public ICloudApplicationBuilder WithIoCContainer(IIocContainer container)
        {
            _iocContainer = container;
            return this;
        }

        public ICloudApplicationBuilder WithUIAccessFlags(UIAccessFlag uiAccessFlags)
        {
            _uiAccessFlags = uiAccessFlags;
            return this;
        }

        public ICloudApplicationBuilder WithUserAuthenticationId(Guid? userAuthenticationId)
        {
            _userAuthenticationId = userAuthenticationId;
            return this;
        }

        /// <summary>
        /// Only the configuration settings, licence and connection are checked; the file profile,
        /// container, session id, UI flags and authentication id may stay unset. Each call creates
        /// a new Application with the server service factory manager, a new file profile repository
        /// and clientTime set, so two builds never share an Application.
        /// </summary>
        public CloudApplication Build(DateTime? clientTime, Guid? cloudDataFileGuid)
        {
            if (_configurationSettings == null)
            {
                throw new ArgumentException("Configuration setting is null");
            }

            if (_applicationLicence == null)
            {
                throw new ArgumentException("ApplicationLicense is null");
            }

            if (_connection == null)
            {
                throw new ArgumentException("Connection is null");
            }

            var application = new Application(ServerServiceFactoryManager.Instance, _applicationLicence, _configurationSettings, new FileProfileRepository()) { ClientTime = clientTime };

            var cloudApplication = new CloudApplication(_loginSessionId, _connection, application, _fileProfile, cloudDataFileGuid, _iocContainer, _uiAccessFlags, _userAuthenticationId);
            return cloudApplication;
        }
    }
}
