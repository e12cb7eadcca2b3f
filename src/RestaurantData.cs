/*
 * Reads the host restaurant from the plugin's Operations on each call and copies its identity
 * fields into a plain object, replacing each null string with an empty string so callers can read
 * them without null checks. It logs whether an organization identifier and a department identifier
 * are present but returns the object either way; null comes back only when the host restaurant is
 * null or reading it throws.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Assortment;
using System.Windows;

namespace StopList
{
    // Данные ресторана для API (org_id = UID лицензии, dept = ID подразделения).
    public class RestaurantData
    {
        /// <summary>
        /// Stays nullable because it is copied as is, and a missing department is only reported in
        /// the log, never replaced.
        /// </summary>
        public Guid? DepartmentId { get; set; }
        public string LegalAddress { get; set; }
        public string Address { get; set; }
        public string LegalName { get; set; }
        public string CompanyName { get; set; }
        public string TaxId { get; set; }
        public string DepartmentCode { get; set; }
        public string IikoUid { get; set; }
        public string RegistrationNumber { get; set; }

        public static RestaurantData GetHostRestaurant()
        {
            try
            {
                IRestaurant restaurant = PluginContext.Operations.GetHostRestaurant();

                if (restaurant == null)
                {
                    PluginContext.Log.Warn("GetHostRestaurant() returned null. Organization ID / License UID could not be determined.");
                    return null;
                }

                var data = new RestaurantData
                {
                    DepartmentId = restaurant.DepartmentId,
                    LegalAddress = restaurant.LegalAddress ?? "",
                    Address = restaurant.Address ?? "",
                    LegalName = restaurant.LegalName ?? "",
                    CompanyName = restaurant.CompanyName ?? "",
                    TaxId = restaurant.TaxId ?? "",
                    DepartmentCode = restaurant.DepartmentCode ?? "",
                    IikoUid = restaurant.IikoUid ?? "",          // = org_id, UID лицензии
                    RegistrationNumber = restaurant.RegistrationNumber ?? ""
                };

                // Whitespace-only values count as missing here even though the field keeps them,
                // so an IikoUid of " " gives hasOrgId false and is still returned unchanged.
                bool hasOrgId = !string.IsNullOrWhiteSpace(data.IikoUid);
                // Guid.Empty is treated as absent, the same as a null DepartmentId.
                bool hasDept = data.DepartmentId.HasValue && data.DepartmentId.Value != Guid.Empty;

                // Логирование результата проверки
                if (hasOrgId)
                    PluginContext.Log.Info("[StopList] Organization ID (IikoUid / UID лицензии) determined.");
                else
                    PluginContext.Log.Warn("[StopList] Organization ID (IikoUid / UID лицензии) could not be determined: IikoUid is empty.");

                if (hasDept)
                    PluginContext.Log.Info("[StopList] DepartmentId (ID подразделения) determined.");
                else
                    PluginContext.Log.Warn("[StopList] DepartmentId could not be determined or is empty.");

                return data;
            }
            catch (Exception ex)
            {
                // Any exception inside the block, including one from the host call, ends here, and
                // the caller gets the same null as when no restaurant exists, so only the log
                // tells the two cases apart.
                PluginContext.Log.Error($"[StopList] Error getting host restaurant (organization ID / license UID not determined): {ex.Message}", ex);
                return null;
            }
        }
    }
}
