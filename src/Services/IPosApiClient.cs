/*
 * Wraps cash register opening and closing plus branch and user management; each call returns a
 * tuple headed by an Ok flag and a Message text, and the branch and user calls also return Data.
 */
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

public interface IPosApiClient
{
    Task<(bool Ok, string Message)> OpenCashRegisterAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// countedCash is nullable, so a close can be sent without a counted amount, next to the totals
    /// payload.
    /// </summary>
    Task<(bool Ok, string Message)> CloseCashRegisterAsync(decimal? countedCash, CashRegisterTotalsPayload totals, CancellationToken cancellationToken = default);
    Task<(bool Ok, IReadOnlyList<AuthBranch> Data, string Message)> GetBranchesAsync(CancellationToken cancellationToken = default);
    Task<(bool Ok, AuthBranch Data, string Message)> CreateBranchAsync(CreateBranchRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The branch id travels apart from the request body, as the user id does for user updates
    /// below.
    /// </summary>
    Task<(bool Ok, AuthBranch Data, string Message)> UpdateBranchAsync(int branchId, UpdateBranchRequest request, CancellationToken cancellationToken = default);
    Task<(bool Ok, IReadOnlyList<CompanyUser> Data, string Message)> GetUsersAsync(CancellationToken cancellationToken = default);
    Task<(bool Ok, CompanyUser Data, string Message)> CreateUserAsync(CreateCompanyUserRequest request, CancellationToken cancellationToken = default);
    Task<(bool Ok, CompanyUser Data, string Message)> UpdateUserAsync(int userId, UpdateCompanyUserRequest request, CancellationToken cancellationToken = default);
}
