/*
 * Keeps a fixed in-memory catalogue of eight products, built once in the constructor. The list is
 * public and settable, so callers can replace or change it, and nothing is loaded from outside.
 */
namespace BlazorApp1.Services
{
    public class ProductService
    {
        public List<Product> Products { get; set; }

        public ProductService()
        {
            // Each entry gets its own twelve-digit Barkod string, and no code here checks that
            // they stay unique, so new entries must keep them distinct by hand.
            Products = new List<Product>
            {
                new Product{Name="Bütün Tavuk",Gramajlar=new()
                {1200,1400,1600},Barkod="869100000001",SKTGün=5},

                new Product{Name="Kanat",Gramajlar=new()
                {500,750,1000},Barkod="869100000002",SKTGün=3},

                new Product{Name="Ciğer",Gramajlar=new()
                {500,1000},Barkod="869100000003",SKTGün=2},

                new Product{Name="Göğüs",Gramajlar=new()
                {500,750,1000},Barkod="869100000004",SKTGün=3},

                new Product{Name="But",Gramajlar=new()
                {700,900,1100},Barkod="869100000005",SKTGün=4},

                new Product{Name="Pirzola",Gramajlar=new()
                {200,250,300},Barkod="869100000006",SKTGün=2},

                new Product{Name="Baget",Gramajlar=new()
                {300,400,500},Barkod="869100000007",SKTGün=3},

                new Product{Name="Kelebek",Gramajlar=new()
                {400,500,600},Barkod="869100000008",SKTGün=3}
            };
        }

        public class Product
        {
            public string Name { get; set; }
            /// <summary>
            /// Each product carries two or three Gramajlar values, listed in ascending order.
            /// </summary>
            public List<double> Gramajlar { get; set; }
            public string Barkod { get; set; }
            public int SKTGün { get; set; }
        }
    }
}
