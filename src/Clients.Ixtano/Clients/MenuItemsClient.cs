/*
 * Fetches the product list from the menu service through a cached REST call, turns each product
 * into a ProductDto, and answers single or multi-product lookups by filtering that list. The token
 * and base URL of the menu settings go to the base client, and the shared cache keeps the raw
 * response for one day under a fixed key, so repeated lookups avoid the network. Any failure is
 * logged as a warning and yields an empty sequence instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Clients.Ixtano.Base;
using Clients.Ixtano.Extensions;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;
using RestSharp;
using Serilog;

namespace Clients.Ixtano.Clients
{
    /// <summary>
    /// Клиент для взаимодействия со службой меню
    /// </summary>
    public class MenuItemsClient: BaseClient, IMenuItemsClient
    {
        /// <summary>
        /// The menu token and URL are taken from the config; appCache defaults to null and is
        /// handed to the base client unchanged.
        /// </summary>
        public MenuItemsClient(IIxtanoConfig ixtanoConfig, ILogger logger, IAppCache appCache = null) : 
            base(ixtanoConfig.MenuToken, ixtanoConfig.MenuUrl, logger, appCache)
        {
        }

        public IEnumerable<ProductDto> GetMenuItems()
        {
            try
            {
                // The timeout is given in milliseconds: 30 seconds becomes 30000.
                var request = new RestRequest("/api/v1/products", Method.Get)
                {
                    Timeout = (int) TimeSpan.FromSeconds(30).TotalMilliseconds
                };

                // The response is cached under "IxtanoMenu" for one day; CachedExecute evicts it
                // when unsuccessful, so the next call asks the service again.
                var response = RestClient.CachedExecute<ProductsData>(request, Logger, AppCache, "IxtanoMenu", TimeSpan.FromDays(1));

                var menuItems = response?.Data ?? throw new HttpRequestException(response.Content);
                // A payload whose Success flag is false yields an empty list without any log
                // entry.
                if (!menuItems.Success)
                {
                    return Enumerable.Empty<ProductDto>();
                }

                // The HashSet collapses entries that ProductDto equality treats as equal,
                // including the appended fixed product.
                if (response.IsSuccessful)
                {
                    //Костыль для корректного определения площадки приготовления.
                    return new HashSet<ProductDto>(menuItems.Products
                        .Select(item => new ProductDto(item))
                        .Append(new ProductDto(new Product
                        {
                            ProductId = Guid.Parse("7E72AFE3-60EE-4E35-017A-9933D38A45AA"),
                            Name = "Жареный рис с овощами",
                            Barcode = "123123123",
                            CategoryName = "Category",
                            ClassCode = "558844993",
                            Code = "11443322",
                            CookingPlaceType = "Кухня",
                            MainUnit = "порц",
                            Number = "32121",
                            ParentId = null,
                            ProductType = "Еда",
                            Units = "qwe",
                        })));
                }
                else
                {
                    // This is caught below, so it ends as a warning and an empty list.
                    throw new HttpRequestException(response.Content);
                }
            }
            catch (Exception exception)
            {
                Logger.Warning("При попытке получить меню из службы Меридиан, произошел сбой: {ErrorMessage}",
                    exception.Message);
                
                // Callers cannot tell a failed fetch from an empty menu.
                return Enumerable.Empty<ProductDto>();
            }
        }

        public ProductDto GetProduct(Guid productId)
        {
            // Each lookup calls GetMenuItems and relies on the cache to skip the request; returns
            // null when no id matches or the fetch failed.
            return GetMenuItems().FirstOrDefault(item => item.Id == productId);
        }

        public IEnumerable<ProductDto> GetProduct(List<Guid> productIds)
        {
            // The menu is fetched now, but the Where is deferred, so productIds is read only when
            // the result is enumerated, with one list scan per product.
            return GetMenuItems().Where(item => productIds.Contains(item.Id));
        }
    }
}
