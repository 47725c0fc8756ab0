using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Beutl.Logging;

/// <summary>Where the services get their loggers; the host sets <see cref="LoggerFactory"/>, which logs nothing until then.</summary>
public static class Log
{
    public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

    public static ILogger<T> CreateLogger<T>() => LoggerFactory.CreateLogger<T>();

    public static ILogger CreateLogger(Type type) => LoggerFactory.CreateLogger(type);
}
