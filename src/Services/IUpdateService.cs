/*
 * Checks for an application update, or checks and prompts on the given page, returning an
 * UpdatePromptResult.
 */
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.Models.Updates;

namespace RestaurantPosMAUI.Services;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
    Task<UpdatePromptResult> CheckAndPromptUpdateAsync(Page currentPage, CancellationToken cancellationToken = default);
}
