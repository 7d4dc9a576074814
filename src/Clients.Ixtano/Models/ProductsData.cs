/*
 * Envelope of the products answer: a success flag and the product list.
 */
using System.Collections.Generic;

namespace Clients.Ixtano.Models
{
    public class ProductsData
    {
        public bool Success { get; set; }
        public List<Product> Products { get; set; }
    }
}
