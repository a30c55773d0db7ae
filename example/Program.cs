// CloudContext's example: logs USER in with PASSWORD on a company file held by the platform stand-in,
// then opens the file and a service on that login session.
using System;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Entities;
using VALNEVIK.Huxley.CloudContext;
using VALNEVIK.Huxley.Context;

// Needs exactly two arguments: the user name, which is also passed as the company-file name, and
// the password. Any other count prints usage and exits with 1.
if (args.Length != 2)
{
    Console.WriteLine("usage: dotnet run --project example -- USER PASSWORD");
    return 1;
}

var connection = new Connection();
// These are the users a login is matched against. The pairs anna secret and ben letmein succeed;
// any other pair prints False.
connection.Users.Add(new User { Id = 1, Name = "anna", Password = "secret", MydotIdentity = "anna@mydot" });
connection.Users.Add(new User { Id = 2, Name = "ben", Password = "letmein", MydotIdentity = "ben@mydot" });

var builder = new CloudApplicationBuilder();
builder.WithConfigurationSetting(new HuxleyConfigurationSettings { LoginSessionExpiryInterval = TimeSpan.FromMinutes(20) })
    .WithApplicationLicenseXml("<licence product=\"CloudContext example\" />")
    .WithConnection(connection);

var application = builder.Build(DateTime.Now, null);
ILoginSession loginSession;
bool loggedIn;
using (var companyFile = application.GetCompanyFile(args[0]))
{
    // This application has no login session bound, so OpenCompanyFile logs in and hands the new
    // session back through loginSession.
    loggedIn = application.OpenCompanyFile(companyFile, args[0], args[1], out loginSession);
}
Console.WriteLine("OpenCompanyFile: " + loggedIn);
if (!loggedIn)
{
    // A refused login still ends with exit code 0; only a wrong argument count gives 1.
    return 0;
}
Console.WriteLine("Login session: " + loginSession.SessionId);

// This reuses the same builder, now bound to the new session. GetCompanyFile checks that session
// against the 20-minute expiry and throws HuxleySessionTimeoutException when it is expired or
// unknown.
var sessionApplication = builder.WithLoginSession(loginSession.SessionId).Build(DateTime.Now, null);
using (var companyFile = sessionApplication.GetCompanyFile(args[0]))
{
    var user = (User)companyFile.CurrentUser;
    Console.WriteLine("GetCompanyFile: company file " + companyFile.Id + ", logged in as " + user.Name);

    // The factory here knows only ILoginService and IUserService; any other type throws
    // NotSupportedException.
    var userService = (IUserService)sessionApplication.CreateService(typeof(IUserService), args[0]);
    Console.WriteLine("CreateService: " + userService.GetType().Name + " finds user " + user.Id + ": " + ((User)userService.GetItemById(user.Id)).Name);
}
return 0;
