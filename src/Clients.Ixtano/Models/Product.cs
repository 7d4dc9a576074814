/*
 * One menu item as read from the service's products list. ParentId may be null, and ProductDto
 * copies every field, renaming ProductId to Id.
 */
using System;

namespace Clients.Ixtano.Models
{
    public class Product
    {
        public Guid ProductId { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string CategoryName { get; set; }
        public string ClassCode { get; set; }
        public string Code { get; set; }
        public string CookingPlaceType { get; set; }
        public string MainUnit { get; set; }
        public string Number { get; set; }
        public string ProductType { get; set; }
        public string Units { get; set; }
    }
}
