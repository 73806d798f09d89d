/*
 * A list-row model for a branch, copied field by field from the cloud's AuthBranch. It adds a
 * one-line Summary.
 */
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Models;

public class BranchItemModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsMain { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// "Address · phone", without the phone when it is blank.
    /// </summary>
    public string Summary => string.IsNullOrWhiteSpace(Phone) ? Address : $"{Address} · {Phone}";

    /// <summary>
    /// Summary is not copied: it is computed from the Address and Phone copied here.
    /// </summary>
    public static BranchItemModel FromAuthBranch(AuthBranch branch) => new()
    {
        Id = branch.Id,
        Name = branch.Name,
        Address = branch.Address,
        Phone = branch.Phone,
        IsMain = branch.IsMain,
        Active = branch.Active
    };
}
