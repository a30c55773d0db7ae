// Stand-in for the Huxley platform's context types, so that CloudContext builds and runs; not the platform itself.
// A Connection holds one company file's users and login sessions in memory.
using System;
using System.Collections.Generic;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.BusinessLayer.IntegratedDataAccessLayer;
using VALNEVIK.Huxley.Services.API.Core;

namespace VALNEVIK.Huxley.Context
{
    /// <summary>
    /// One company file's data: its id, users and login sessions by id.
    /// </summary>
    public class Connection : ISAPIConnection
    {
        public Connection()
            : this(Guid.NewGuid(), new List<User>(), new Dictionary<Guid, InMemoryLoginSession>())
        {
        }

        private Connection(Guid id, List<User> users, Dictionary<Guid, InMemoryLoginSession> loginSessions)
        {
            Id = id;
            Users = users;
            LoginSessions = loginSessions;
        }

        public Guid Id { get; private set; }
        public List<User> Users { get; private set; }
        public Dictionary<Guid, InMemoryLoginSession> LoginSessions { get; private set; }
        public bool IsForInProcOrNetworkMode { get; set; }

        /// <summary>
        /// A new connection on the same data.
        /// </summary>
        public ISAPIConnection GetNewConnection()
        {
            return new Connection(Id, Users, LoginSessions);
        }

        public void Dispose()
        {
        }
    }

    public class User : IUser
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string MydotIdentity { get; set; }
    }

    public class HuxleyConfigurationSettings : IHuxleyConfigurationSettings
    {
        public TimeSpan LoginSessionExpiryInterval { get; set; }
    }
}
