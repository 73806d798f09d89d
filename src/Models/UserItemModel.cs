using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Models;

public class UserItemModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string RoleLabel { get; set; } = string.Empty;
    public int? BranchId { get; set; }
    public string? BranchName { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// "@username · branch", without the branch when it has no name.
    /// </summary>
    public string Summary => string.IsNullOrWhiteSpace(BranchName) ? $"@{Username}" : $"@{Username} · {BranchName}";

    /// <summary>
    /// The role label is CompanyUser.RoleDisplay, the mapping that knows every role.
    /// </summary>
    public static UserItemModel FromCompanyUser(CompanyUser user) => new()
    {
        Id = user.Id,
        Name = user.Name,
        Username = user.Username,
        Role = user.Role,
        RoleLabel = user.RoleDisplay,
        BranchId = user.BranchId,
        BranchName = user.BranchName,
        Active = user.Active
    };
}
