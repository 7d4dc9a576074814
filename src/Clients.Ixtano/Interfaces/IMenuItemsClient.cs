/*
 * Reads the menu: all items, one product by id, or those products from a list of ids that exist.
 */
using System;
using System.Collections.Generic;
using Clients.Ixtano.Models;

namespace Clients.Ixtano.Interfaces
{
    public interface IMenuItemsClient
    {
        IEnumerable<ProductDto> GetMenuItems();
        ProductDto GetProduct(Guid productId);
        IEnumerable<ProductDto> GetProduct(List<Guid> productIds);
    }
}
