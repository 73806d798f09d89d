/*
 * Fetches the latest-version record from the cloud API, compares it with the running version and,
 * through CheckAndPromptUpdateAsync, asks the user and opens the download link. Failures inside
 * the request come back as a result with Success false and a message. The prompt step maps such a
 * result to Failed before showing anything.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Models.Updates;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Asks the cloud API for the latest released version and offers its download. The versions are
/// compared as dotted numbers; a version that does not parse never counts as newer.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly IAppConfigurationService _config;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public UpdateService(HttpClient httpClient, IAppConfigurationService config)
    {
        _httpClient = httpClient;
        _config = config;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Filled in before the request so that a failed check still reports the running version.
        var result = new UpdateCheckResult { CurrentVersion = AppVersionInfo.Current };

        try
        {
            using var response = await _httpClient
                .GetAsync($"{_config.AuthApiBaseUrl}/api/app/latest-version", cancellationToken)
                .ConfigureAwait(false);
            // The body is read whatever the HTTP status, so an error status with a JSON error
            // payload still yields its message. A body that is not JSON lands in the catch below.
            var payload = await response.Content.ReadFromJsonAsync<ApiResponse<LatestVersionData>>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (payload?.Success != true || payload.Data is null)
            {
                // The server message comes first, then the first listed error, then a fixed
                // fallback.
                result.Message = payload?.Message
                    ?? payload?.Errors.FirstOrDefault()
                    ?? "No se pudo consultar la última versión.";
                return result;
            }

            result.Success = true;
            result.LatestVersion = payload.Data.Version;
            result.DownloadUrl = payload.Data.DownloadUrl;
            result.Mandatory = payload.Data.Mandatory;
            // Version compares part by part as numbers: latest 1.10.0 against current 1.9.3
            // compares 10 with 9 and offers the update. A value such as v1.10 does not parse, so
            // no update is offered.
            result.UpdateAvailable = Version.TryParse(payload.Data.Version, out var latest)
                && Version.TryParse(result.CurrentVersion, out var current)
                && latest > current;
        }
        catch (Exception)
        {
            // Any exception, cancellation included, leaves Success false with this message.
            result.Message = "No se pudo conectar con el servidor de actualizaciones.";
        }

        return result;
    }

    /// <summary>
    /// Declining an optional update is Skipped; declining a mandatory one is Cancelled. A download
    /// that cannot be opened is Failed.
    /// </summary>
    public async Task<UpdatePromptResult> CheckAndPromptUpdateAsync(Page currentPage, CancellationToken cancellationToken = default)
    {
        var check = await CheckAsync(cancellationToken);
        if (!check.Success)
        {
            return UpdatePromptResult.Failed;
        }

        if (!check.UpdateAvailable)
        {
            return UpdatePromptResult.NoUpdate;
        }

        var accepted = check.Mandatory
            ? await currentPage.DisplayAlertAsync(
                "Actualización obligatoria",
                $"Para seguir usando el POS hay que instalar la versión {check.LatestVersion} (tenés la {check.CurrentVersion}).",
                "Actualizar",
                "Salir")
            : await currentPage.DisplayAlertAsync(
                "Actualización disponible",
                $"Hay una nueva versión {check.LatestVersion} (tenés la {check.CurrentVersion}). ¿Querés descargarla ahora?",
                "Actualizar",
                "Más tarde");

        if (!accepted)
        {
            // Mandatory and optional refusals stay distinguishable, so the caller can act on a
            // refused mandatory update.
            return check.Mandatory ? UpdatePromptResult.Cancelled : UpdatePromptResult.Skipped;
        }

        try
        {
            // A false result from the launcher and any exception while opening the link both count
            // as Failed.
            return await Launcher.Default.OpenAsync(check.DownloadUrl)
                ? UpdatePromptResult.UpdateStarted
                : UpdatePromptResult.Failed;
        }
        catch (Exception)
        {
            return UpdatePromptResult.Failed;
        }
    }

    /// <summary>
    /// Bound through JsonOptions, so the API's property casing need not match these names.
    /// </summary>
    private sealed class LatestVersionData
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public bool Mandatory { get; set; }
    }
}
