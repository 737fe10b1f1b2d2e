/*
 * Groups init-only settings with defaults: a required nonce, a replaceable clock, a 60-second idle
 * limit, a 15-minute lifetime, a request cap and an optional log callback.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Rules;

namespace TalbeLio.Core.Elevation;

public sealed class HelperServerOptions
{
    /// <summary>
    /// Marked required, so any object initializer must set it.
    /// </summary>
    public required string Nonce { get; init; }

    public TimeProvider Time { get; init; } = TimeProvider.System;

    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan MaxLifetime { get; init; } = TimeSpan.FromMinutes(15);

    public int MaxRequests { get; init; } = HelperProtocol.MaxRequestsPerSession;

    public Action<string>? Log { get; init; }
}
