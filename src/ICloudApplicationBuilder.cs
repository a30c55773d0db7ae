/*
 * Defines the fluent setup contract that CloudApplicationBuilder implements: each With method
 * returns the builder for chaining, and Build produces the CloudApplication. WithIoCContainer is
 * not part of this contract, so code holding only the interface cannot set the container.
 */
using System;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.Services.API.Entities;

namespace VALNEVIK.Huxley.CloudContext
{
    public interface ICloudApplicationBuilder
    {
        ICloudApplicationBuilder WithApplicationLicense(IApplicationLicence license);
        ICloudApplicationBuilder WithConnection(IConnection connection);
        ICloudApplicationBuilder WithFileProfile(ISAPIFileProfile fileProfile);
        ICloudApplicationBuilder WithLoginSession(Guid loginSessionId);
        ICloudApplicationBuilder WithApplicationLicenseXml(string license);
        ICloudApplicationBuilder WithConfigurationSetting(IHuxleyConfigurationSettings settings);
        ICloudApplicationBuilder WithUIAccessFlags(UIAccessFlag uiAccessFlags);
        ICloudApplicationBuilder WithUserAuthenticationId(Guid? userAuthenticationId);
        CloudApplication Build(DateTime? clientTime, Guid? cloudDataFileGuid);
    }
}
