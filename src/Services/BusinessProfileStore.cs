/*
 * Loads and saves the business address and phone as two separate preference values, which default
 * to empty strings when never saved.
 */
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public sealed class BusinessProfileStore : IBusinessProfileStore
{
    private const string AddressKey = "business_address";
    private const string PhoneKey = "business_phone";

    public BusinessProfileSettings Load()
    {
        return new BusinessProfileSettings
        {
            Address = Preferences.Default.Get(AddressKey, string.Empty),
            Phone = Preferences.Default.Get(PhoneKey, string.Empty)
        };
    }

    public void Save(BusinessProfileSettings settings)
    {
        // Null fields are stored as empty strings, so Load never returns null for them.
        Preferences.Default.Set(AddressKey, settings.Address ?? string.Empty);
        Preferences.Default.Set(PhoneKey, settings.Phone ?? string.Empty);
    }
}
