/*
 * Sends cash-register and branch and user requests to the POS operations server and turns every
 * reply into a tuple. The two cash-register calls first check CloudSyncEnabled. They then add the
 * signed-in user's branch id and username to an anonymous body. The branch and user calls pass
 * their request object straight through. Every call goes through SendAsync. It builds the URL from
 * PosOperationsBaseUrl, adds the session token as a bearer header when a session exists, sends any
 * body as JSON, reads the ApiResponse envelope and hands it to AuthApiClient.ReadEnvelope.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Cash-register sync and the company's branch and user admin, on PosOperationsBaseUrl with the
/// same envelope as AuthApiClient. Never throws: every outcome comes back as a tuple, and on
/// success the third element carries the server's message, which the screens show.
/// </summary>
public sealed class PosApiClient : IPosApiClient
{
    /// <summary>
    /// Injected collaborators. The constructor only stores them.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IAppConfigurationService _config;
    private readonly ISessionService _sessionService;

    /// <summary>
    /// Shared by all calls. Case-insensitive matching lets camelCase JSON names fill the PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public PosApiClient(
        HttpClient httpClient,
        IAppConfigurationService config,
        ISessionService sessionService)
    {
        _httpClient = httpClient;
        _config = config;
        _sessionService = sessionService;
    }

    /// <summary>
    /// With cloud sync off, this returns a failure before any session lookup or network call.
    /// </summary>
    public async Task<(bool Ok, string Message)> OpenCashRegisterAsync(CancellationToken cancellationToken = default)
    {
        if (!_config.CloudSyncEnabled)
        {
            return (false, "Sincronización con la nube desactivada.");
        }

        // With no session, both user and the fields read from it are null, and they go out as JSON
        // nulls.
        var user = (await _sessionService.GetSessionAsync())?.User;
        // Only ok and the message are kept. object is used as the data type because the reply's
        // data is not needed.
        var (ok, _, message) = await SendAsync<object>(
            HttpMethod.Post,
            "/api/cash-register/open",
            new { branchId = user?.BranchId, openedByUser = user?.Username, openedAt = DateTime.UtcNow },
            cancellationToken);
        return (ok, message);
    }

    /// <summary>
    /// Follows the same steps as OpenCashRegisterAsync, adding the counted cash and the totals to
    /// the body.
    /// </summary>
    public async Task<(bool Ok, string Message)> CloseCashRegisterAsync(
        decimal? countedCash,
        CashRegisterTotalsPayload totals,
        CancellationToken cancellationToken = default)
    {
        if (!_config.CloudSyncEnabled)
        {
            return (false, "Sincronización con la nube desactivada.");
        }

        var user = (await _sessionService.GetSessionAsync())?.User;
        var (ok, _, message) = await SendAsync<object>(
            HttpMethod.Post,
            "/api/cash-register/close",
            new { branchId = user?.BranchId, closedByUser = user?.Username, closedAt = DateTime.UtcNow, countedCash, totals },
            cancellationToken);
        return (ok, message);
    }

    /// <summary>
    /// Declared async because a Task of a tuple holding List cannot be returned as a Task of a
    /// tuple holding IReadOnlyList. Awaiting first lets the tuple convert.
    /// </summary>
    public async Task<(bool Ok, IReadOnlyList<AuthBranch> Data, string Message)> GetBranchesAsync(CancellationToken cancellationToken = default)
        => await SendAsync<List<AuthBranch>>(HttpMethod.Get, "/api/branches", null, cancellationToken);

    /// <summary>
    /// The tuple types match exactly, so the Task is returned without awaiting.
    /// </summary>
    public Task<(bool Ok, AuthBranch Data, string Message)> CreateBranchAsync(CreateBranchRequest request, CancellationToken cancellationToken = default)
        => SendAsync<AuthBranch>(HttpMethod.Post, "/api/branches", request, cancellationToken);

    /// <summary>
    /// The branch id goes in the path, and the changes go in the body.
    /// </summary>
    public Task<(bool Ok, AuthBranch Data, string Message)> UpdateBranchAsync(int branchId, UpdateBranchRequest request, CancellationToken cancellationToken = default)
        => SendAsync<AuthBranch>(HttpMethod.Put, $"/api/branches/{branchId}", request, cancellationToken);

    public async Task<(bool Ok, IReadOnlyList<CompanyUser> Data, string Message)> GetUsersAsync(CancellationToken cancellationToken = default)
        => await SendAsync<List<CompanyUser>>(HttpMethod.Get, "/api/users", null, cancellationToken);

    public Task<(bool Ok, CompanyUser Data, string Message)> CreateUserAsync(CreateCompanyUserRequest request, CancellationToken cancellationToken = default)
        => SendAsync<CompanyUser>(HttpMethod.Post, "/api/users", request, cancellationToken);

    public Task<(bool Ok, CompanyUser Data, string Message)> UpdateUserAsync(int userId, UpdateCompanyUserRequest request, CancellationToken cancellationToken = default)
        => SendAsync<CompanyUser>(HttpMethod.Put, $"/api/users/{userId}", request, cancellationToken);

    /// <summary>
    /// The envelope is read as AuthApiClient reads it. On failure Data may be null (callers check
    /// it).
    /// </summary>
    private async Task<(bool Ok, T Data, string Message)> SendAsync<T>(
        HttpMethod method,
        string relativePath,
        object? body,
        CancellationToken cancellationToken)
        where T : class
    {
        var baseUrl = _config.PosOperationsBaseUrl.TrimEnd('/');

        try
        {
            // The request is disposed when the method leaves the try.
            using var request = new HttpRequestMessage(method, baseUrl + relativePath);
            // The session is read on every request, so the current token is used. With no session,
            // no Authorization header is set.
            var session = await _sessionService.GetSessionAsync();
            if (session is not null)
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
            }

            // GET calls pass null and are sent with no content.
            if (body is not null)
            {
                // JsonContent.Create uses the web defaults, so property names go out in camelCase.
                request.Content = JsonContent.Create(body);
            }

            // ConfigureAwait(false) lets the rest of the method run off the UI thread.
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read even for an error status, because the envelope, not the status,
            // decides the outcome.
            var payload = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            // Both the envelope and the HTTP status are handed on, so a reply with no readable
            // envelope still yields a message.
            var (ok, data, message) = AuthApiClient.ReadEnvelope(payload, response.StatusCode);
            // The null-forgiving operator covers failures, where data may be null.
            return (ok, data!, message);
        }
        catch (Exception)
        {
            // Any exception becomes this failure tuple, whether it comes from connection errors,
            // timeouts, unreadable JSON or cancellation. Callers only ever see a false Ok.
            return (false, null!, "No se pudo conectar con el servidor del POS.\n\nVerifique su conexión e intente nuevamente.");
        }
    }
}
