/*
 * Publishes one StandardStructCodec per service type from Freeway.Clients.SoapWebReference, each
 * as a static Instance filled by its own static constructor, and every pair uses the same string
 * on both sides. VendControlServiceCodec nests VendProductListCodec, which in turn lists
 * VendProduct through VendProductCodec. The first read of VendControlServiceCodec.Instance
 * therefore runs the static constructors down that chain.
 */
namespace Synolix.Codec.Standard {
    using Freeway.Clients.SoapWebReference;
    
    
    public static class TokenCreateServiceCodec {
        
        /// <summary>
        /// A read-only reference set once in the static constructor. Each codec class here exposes
        /// its table the same way, so callers never create an instance.
        /// </summary>
        public static readonly StandardStructCodec<TokenCreateService> Instance;
        
        static TokenCreateServiceCodec() {
            StandardStructCodec<TokenCreateService> codec;
            codec = new StandardStructCodec<TokenCreateService>();
            // Instance is assigned before the fields are added, so a read of it during this
            // constructor returns the object being filled, not null. Each class below follows the
            // same order.
            Instance = codec;
            codec.AddField("type", "type");
            codec.AddField("disableVerification", "disableVerification");
            codec.AddField("posData", "posData");
            codec.AddField("dynExp", "dynExp");
            codec.AddField("run", "run");
        }
    }
}
namespace Synolix.Codec.Standard {
    using Freeway.Clients.SoapWebReference;
    
    
    public static class TORServiceCodec {
        
        public static readonly StandardStructCodec<TORService> Instance;
        
        static TORServiceCodec() {
            StandardStructCodec<TORService> codec;
            codec = new StandardStructCodec<TORService>();
            Instance = codec;
            codec.AddField("run", "run");
        }
    }
}
namespace Synolix.Codec.Standard {
    using Freeway.Clients.SoapWebReference;
    
    
    public static class VendControlServiceCodec {
        
        public static readonly StandardStructCodec<VendControlService> Instance;
        
        static VendControlServiceCodec() {
            StandardStructCodec<VendControlService> codec;
            codec = new StandardStructCodec<VendControlService>();
            Instance = codec;
            // Reading VendProductListCodec.Instance here runs that class's static constructor
            // first if it has not yet run. The nested codec is therefore fully built when it is
            // registered for products.
            codec.AddField<VendProductList>("products", "products", VendProductListCodec.Instance);
        }
    }
}
namespace Synolix.Codec.Standard {
    using Freeway.Clients.SoapWebReference;
    
    
    public static class VendProductCodec {
        
        public static readonly StandardStructCodec<VendProduct> Instance;
        
        static VendProductCodec() {
            StandardStructCodec<VendProduct> codec;
            codec = new StandardStructCodec<VendProduct>();
            Instance = codec;
            codec.AddField("id", "id");
            codec.AddField("tag", "tag");
            codec.AddField("productCode", "productCode");
            codec.AddField("unitOfMeasure", "unitOfMeasure");
            codec.AddField("unitPrice", "unitPrice");
            codec.AddField("maxQty", "maxQty");
            codec.AddField("options", "options");
            codec.AddField("priceCode", "priceCode");
        }
    }
}
namespace Synolix.Codec.Standard {
    using Freeway.Clients.SoapWebReference;
    
    
    public static class VendProductListCodec {
        
        public static readonly StandardStructCodec<VendProductList> Instance;
        
        static VendProductListCodec() {
            StandardStructCodec<VendProductList> codec;
            codec = new StandardStructCodec<VendProductList>();
            Instance = codec;
            // Unlike every other call in this document, this uses AddArrayField. It is given
            // VendProduct and the codec built for VendProduct, whose static constructor runs on
            // this first read of its Instance.
            codec.AddArrayField<VendProduct>("product", "product", VendProductCodec.Instance);
            codec.AddField("options", "options");
        }
    }
}
namespace Synolix.Codec.Standard {
    using Freeway.Clients.SoapWebReference;
    
    
    public static class VoidServiceCodec {
        
        public static readonly StandardStructCodec<VoidService> Instance;
        
        static VoidServiceCodec() {
            StandardStructCodec<VoidService> codec;
            codec = new StandardStructCodec<VoidService>();
            Instance = codec;
            codec.AddField("reason", "reason");
            codec.AddField("run", "run");
        }
    }
}
