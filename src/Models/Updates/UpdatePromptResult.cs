/*
 * Enumerates the outcomes that IUpdateService.CheckAndPromptUpdateAsync returns, from no update to
 * cancelled.
 */
namespace RestaurantPosMAUI.Models.Updates;

public enum UpdatePromptResult
{
    NoUpdate,
    Skipped,
    UpdateStarted,
    Failed,
    Cancelled
}
