// Stand-in for Unity.Services.Core: initialisation with its options (environment, profile, Vivox credentials).
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Services.Core
{
    /// <summary>
    /// Unity's enum also has Initializing, but here State goes straight from Uninitialized to
    /// Initialized when the task ends, so it reads Uninitialized while initialisation is still
    /// running.
    /// </summary>
    public enum ServicesInitializationState { Uninitialized, Initialized }

    /// <summary>
    /// Unity's exception carries a numeric ErrorCode, but this one has only a message.
    /// </summary>
    public class RequestFailedException : Exception
    {
        internal RequestFailedException(string message) : base(message) { }
    }

    public class ServicesInitializationException : Exception
    {
        internal ServicesInitializationException(string message) : base(message) { }
    }

    /// <summary>
    /// Unity's options also take arbitrary values through SetOption, but this stub keeps just these
    /// fields.
    /// </summary>
    public class InitializationOptions
    {
        internal string Environment = "production", Profile = "default";
        internal string VivoxDomain;
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        internal static InitializationOptions Options { get; private set; } = new InitializationOptions();
        internal static string Environment => Options.Environment;

        /// <summary>Needs the project's cloud id (the player's settings); a second call changes nothing.</summary>
        public static Task InitializeAsync(InitializationOptions options)
        {
            if (State == ServicesInitializationState.Initialized) return Task.CompletedTask;
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(Application.cloudProjectId))
                    throw new ServicesInitializationException("no cloud project id: link the project to a Unity cloud project");
                Options = options ?? new InitializationOptions();
                System.IO.Directory.CreateDirectory(Store.Folder);
                Authentication.AuthenticationService.Auth.Profile = Options.Profile;
                State = ServicesInitializationState.Initialized;
            });
        }

        /// <summary>Each service's Instance is only there once the services are initialised.</summary>
        internal static T Require<T>(T service)
        {
            if (State != ServicesInitializationState.Initialized)
                throw new ServicesInitializationException("Unity Services are not initialized: call UnityServices.InitializeAsync first");
            return service;
        }
    }
}

namespace Unity.Services.Core.Environments
{
    public static class EnvironmentsOptionsExtensions
    {
        public static InitializationOptions SetEnvironmentName(this InitializationOptions options, string environmentName)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(environmentName ?? "", "^[A-Za-z0-9_-]{1,64}$"))
                throw new ArgumentException("an environment name is letters, digits, '-' or '_'");
            options.Environment = environmentName;
            return options;
        }
    }
}
