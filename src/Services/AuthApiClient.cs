/*
 * Client for the authentication and subscription HTTP API. Every request path first checks that
 * AuthApiBaseUrl starts with https; if it does not, it returns a failure tuple without sending
 * anything. POST endpoints go through PostAsync, which builds the request with CreateRequestAsync,
 * serializes the body as JSON, and turns the server's ApiResponse envelope into a (Success, Data,
 * Message) tuple via ReadEnvelope. PostMessageAsync drops the data for endpoints that only report
 * an outcome. Authorized calls attach the stored session token as a Bearer header. Network
 * failures are caught and turned into user-facing messages, so callers inspect the tuple instead
 * of catching exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

public sealed class AuthApiClient : IAuthApiClient
{
    private readonly HttpClient _httpClient;
    private readonly IAppConfigurationService _config;
    private readonly ISessionService _sessionService;

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON property names bind to the PascalCase model
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public AuthApiClient(
        HttpClient httpClient,
        IAppConfigurationService config,
        ISessionService sessionService)
    {
        _httpClient = httpClient;
        _config = config;
        _sessionService = sessionService;
    }

    public Task<(bool Success, LoginResponseData? Data, string Message)> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
        => PostAsync<LoginResponseData>("/api/auth/login", request, authorized: false, cancellationToken);

    public Task<(bool Success, RegisterResponseData? Data, string Message)> RegisterAsync(
        RegisterRequest request,
        CancellationToken cancellationToken = default)
        => PostAsync<RegisterResponseData>("/api/auth/register", request, authorized: false, cancellationToken);

    public Task<(bool Success, LoginResponseData? Data, string Message)> VerifyOtpAsync(
        VerifyOtpRequest request,
        CancellationToken cancellationToken = default)
        => PostAsync<LoginResponseData>("/api/auth/verify-otp", request, authorized: false, cancellationToken);

    /// <summary>
    /// Reuses the RegisterResponseData envelope only to pick out the new challenge token. On
    /// failure the token is whatever data the server returned, which may be null.
    /// </summary>
    public async Task<(bool Success, string? ChallengeToken, string Message)> ResendOtpAsync(
        string challengeToken,
        CancellationToken cancellationToken = default)
    {
        var (success, data, message) = await PostAsync<RegisterResponseData>(
            "/api/auth/send-otp",
            new SendOtpRequest { ChallengeToken = challengeToken },
            authorized: false,
            cancellationToken);

        return (success, data?.ChallengeToken, message);
    }

    /// <summary>
    /// Sent with the stored session token as a Bearer header; without a stored session the header
    /// is simply omitted.
    /// </summary>
    public Task<(bool Success, string Message)> TrustDeviceAsync(
        TrustDeviceRequest request,
        CancellationToken cancellationToken = default)
        => PostMessageAsync("/api/auth/trust-device", request, authorized: true, cancellationToken);

    public Task<(bool Success, RegisterResponseData? Data, string Message)> ForgotPasswordAsync(
        ForgotPasswordRequest request,
        CancellationToken cancellationToken = default)
        => PostAsync<RegisterResponseData>("/api/auth/forgot-password", request, authorized: false, cancellationToken);

    public Task<(bool Success, string Message)> ResetPasswordAsync(
        ResetPasswordRequest request,
        CancellationToken cancellationToken = default)
        => PostMessageAsync("/api/auth/reset-password", request, authorized: false, cancellationToken);

    /// <summary>
    /// Does not use ReadEnvelope. Any non-success payload or missing data yields null Data, and
    /// every exception, including cancellation, maps to one generic message.
    /// </summary>
    public async Task<(bool Success, SubscriptionStatusResponse? Data, string Message)> GetSubscriptionStatusAsync(
        CancellationToken cancellationToken = default)
    {
        var baseUrl = _config.AuthApiBaseUrl;
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return (false, null, "La autenticación requiere HTTPS.");
        }

        try
        {
            using var request = await CreateRequestAsync(HttpMethod.Get, $"{baseUrl}/api/subscription/status", authorized: true, cancellationToken)
                .ConfigureAwait(false);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadFromJsonAsync<ApiResponse<SubscriptionStatusResponse>>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (payload?.Success == true && payload.Data is not null)
            {
                return (true, payload.Data, payload.Message ?? "OK");
            }

            return (false, null, payload?.Message ?? "No se pudo consultar la suscripción.");
        }
        catch (Exception)
        {
            return (false, null, "No se pudo consultar la suscripción.");
        }
    }

    public Task<(bool Success, CheckoutResponseData? Data, string Message)> StartCheckoutAsync(
        CancellationToken cancellationToken = default)
        => PostAsync<CheckoutResponseData>("/api/subscription/checkout", new CheckoutRequest(), authorized: true, cancellationToken);

    public async Task<(bool Success, IReadOnlyList<TrustedDeviceInfo>? Data, string Message)> GetDevicesAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = _config.AuthApiBaseUrl;
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return (false, null, "La autenticación requiere HTTPS.");
        }

        try
        {
            // The device id is escaped so characters such as & or spaces cannot break the query
            // string.
            using var request = await CreateRequestAsync(HttpMethod.Get, $"{baseUrl}/api/devices?currentDeviceId={Uri.EscapeDataString(deviceId)}", authorized: true, cancellationToken);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var payload = await response.Content.ReadFromJsonAsync<ApiResponse<List<TrustedDeviceInfo>>>(JsonOptions, cancellationToken);

            if (payload?.Success == true && payload.Data is not null)
            {
                return (true, payload.Data, payload.Message ?? "OK");
            }

            return (false, null, payload?.Message ?? "No se pudieron cargar los dispositivos.");
        }
        catch (Exception)
        {
            return (false, null, "No se pudieron cargar los dispositivos.");
        }
    }

    public Task<(bool Success, string Message)> RevokeDeviceAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
        => PostMessageAsync("/api/auth/revoke-device", new RevokeDeviceRequest { DeviceId = deviceId }, authorized: true, cancellationToken);

    /// <summary>
    /// A blank id returns at once, and the result of the call is discarded. PostAsync already
    /// converts failures into tuples, so nothing reaches the caller either way.
    /// </summary>
    public async Task EndSessionAsync(
        string sessionId,
        string reason = SessionEndReasons.AppClosed,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        try
        {
            await PostMessageAsync(
                "/api/auth/end-session",
                new EndSessionRequest { SessionId = sessionId, Reason = reason },
                authorized: true,
                cancellationToken);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Without a stored session there is no id to send, and without HTTPS the token is not sent, so
    /// no request is made. Server errors are ignored.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        var session = await _sessionService.GetSessionAsync();
        if (session is null || !_config.AuthApiBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            using var request = await CreateRequestAsync(HttpMethod.Post, $"{_config.AuthApiBaseUrl}/api/auth/logout", authorized: true, cancellationToken);
            // The logout body carries the session id with the Logout reason, and the response is
            // never read.
            request.Content = JsonContent.Create(new EndSessionRequest { SessionId = session.SessionId, Reason = SessionEndReasons.Logout });
            await _httpClient.SendAsync(request, cancellationToken);
        }
        catch
        {
        }
    }

    private async Task<(bool Success, T? Data, string Message)> PostAsync<T>(
        string relativePath,
        object body,
        bool authorized,
        CancellationToken cancellationToken)
        where T : class
    {
        // Read once, so the HTTPS check, the request URL and the host hint all use the same value
        // even if Reload changes the property during the call.
        var baseUrl = _config.AuthApiBaseUrl;
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return (false, null, "La autenticación requiere HTTPS.");
        }

        try
        {
            using var request = await CreateRequestAsync(HttpMethod.Post, baseUrl + relativePath, authorized, cancellationToken)
                .ConfigureAwait(false);

            request.Content = JsonContent.Create(body);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // A non-JSON response body throws here and lands in the generic catch, which reports
            // the server as unavailable.
            var payload = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            // The status code is passed along only so ReadEnvelope can replace the message on HTTP
            // 429.
            return ReadEnvelope(payload, response.StatusCode);
        }
        catch (HttpRequestException exception)
        {
            // Detects a DNS failure by the text "No such host" in the exception or its inner
            // exception, and adds the host name parsed from baseUrl. Other connection failures get
            // no hint.
            var hostHint = (exception.InnerException?.Message?.Contains("No such host", StringComparison.OrdinalIgnoreCase) == true
                || exception.Message.Contains("No such host", StringComparison.OrdinalIgnoreCase))
                ? $"\n\nNo se pudo resolver el servidor ({new Uri(baseUrl).Host}). Verificá Internet o DNS."
                : string.Empty;

            return (false, null, "No se pudo conectar con el servidor de autenticación.\n\nVerifique su conexión a Internet e intente nuevamente." + hostHint);
        }
        catch (TaskCanceledException)
        {
            return (false, null, "No se puede validar el inicio de sesión.\n\nEl servidor de autenticación no está disponible.");
        }
        catch (Exception)
        {
            return (false, null, "No se puede validar el inicio de sesión.\n\nEl servidor de autenticación no está disponible.");
        }
    }

    /// <summary>
    /// Reads the response envelope into the tuple every client returns; PosApiClient reads its
    /// responses the same way.
    /// </summary>
    internal static (bool Success, T? Data, string Message) ReadEnvelope<T>(ApiResponse<T>? payload, System.Net.HttpStatusCode statusCode)
        where T : class
    {
        if (payload?.Success == true)
        {
            return (true, payload.Data, payload.Message ?? "OK");
        }

        // Example: Success false, Message null and Errors ["Invalid code"] give "Invalid code";
        // with no payload at all the generic text is used. A 429 status then replaces any of these
        // with the too-many-attempts text.
        var errorMessage = payload?.Message
            ?? payload?.Errors.FirstOrDefault()
            ?? "No se pudo completar la operación.";

        if (statusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            errorMessage = "Demasiados intentos. Esperá un momento e intentá nuevamente.";
        }

        // Data is still returned on failure, so callers can read fields sent alongside an error.
        return (false, payload?.Data, errorMessage);
    }

    private async Task<(bool Success, string Message)> PostMessageAsync(
        string relativePath,
        object body,
        bool authorized,
        CancellationToken cancellationToken)
    {
        // Using object as T accepts any JSON data, which is then discarded.
        var (success, data, message) = await PostAsync<object>(relativePath, body, authorized, cancellationToken);
        return (success, message);
    }

    /// <summary>
    /// The request is returned undisposed; callers own it and dispose it with using.
    /// </summary>
    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string url, bool authorized, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, url);

        if (authorized)
        {
            // A missing session leaves the request without an Authorization header instead of
            // failing locally.
            var session = await _sessionService.GetSessionAsync();
            if (session is not null)
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
            }
        }

        return request;
    }
}
