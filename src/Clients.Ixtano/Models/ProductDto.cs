/*
 * Read-only copy of a Product, handed out by the menu client. The constructor copies all twelve
 * values, so setting a Product property afterwards does not change the copy.
 */
using System;

namespace Clients.Ixtano.Models
{
    public class ProductDto
    {
        /// <summary>
        /// A null product throws NullReferenceException on the first read.
        /// </summary>
        public ProductDto(Product product)
        {
            Id = product.ProductId;
            ParentId = product.ParentId;
            Name = product.Name;
            Barcode = product.Barcode;
            CategoryName = product.CategoryName;
            ClassCode = product.ClassCode;
            Code = product.Code;
            CookingPlaceType = product.CookingPlaceType;
            MainUnit = product.MainUnit;
            Number = product.Number;
            ProductType = product.ProductType;
            Units = product.Units;
        }

        /// <summary>
        /// Holds Product.ProductId. The tests compare it with the ids passed to GetProduct.
        /// </summary>
        public Guid Id { get; }
        public Guid? ParentId { get; }
        public string Name { get; }
        public string Barcode { get; }
        public string CategoryName { get; }
        public string ClassCode { get; }
        public string Code { get; }
        public string CookingPlaceType { get; }
        public string MainUnit { get; }
        public string Number { get; }
        public string ProductType { get; }
        public string Units { get; }
    }
}
