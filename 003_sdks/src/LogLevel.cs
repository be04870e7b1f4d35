namespace CyveLia.Datafeed
{
    /// <summary>An <see cref="LogLevel"/> represents the available logging levels for the underlying Datafeed subsystem.</summary>
    public enum LogLevel
    {
        /// <summary>Under this logging setting, the Datafeed subsystem emits all internal logs.</summary>
        LOG_ALL = 0,

        /// <summary>Under this logging setting, the Datafeed subsystem emits debug and log-level messages.</summary>
        LOG_DEBUG = 1,

        /// <summary>Under this logging setting, the Datafeed subsystem emits info-level messages.</summary>
        LOG_INFO = 2,

        /// <summary>Under this logging setting, the Datafeed subsystem emits warning-level messages.</summary>
        LOG_WARN = 3,

        /// <summary>Under this logging setting, the Datafeed subsystem emits error messages.</summary>
        LOG_ERROR = 4,

        /// <summary>Under this logging setting, the Datafeed subsystem emits panic-level messages.</summary>
        LOG_PANIC = 5,

        /// <summary>Under this logging setting, the Datafeed subsystem does not emit logs.</summary>
        LOG_NONE = 6,
    };
}
