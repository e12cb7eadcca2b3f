// Stand-in for the host's plug-in API: a product and a product in one of its sizes, the stop list's key.
using System;

namespace Resto.Front.Api.Data.Assortment
{
    public sealed class Product
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class ProductAndSize
    {
        public Product Product { get; set; }
    }
}
