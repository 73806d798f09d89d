/*
 * Loads and saves the business profile settings synchronously, as one whole object.
 */
using Microsoft.Maui.Storage;
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public interface IBusinessProfileStore
{
    BusinessProfileSettings Load();
    void Save(BusinessProfileSettings settings);
}
