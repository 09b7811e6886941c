using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace LorlaVo.Managers
{
    /// <summary>
    /// The in-app products IAPManager registers with the store: each catalog id with its Apple and
    /// Google store ids, its store product type and the server package it stands for.
    /// </summary>
    [CreateAssetMenu(fileName = "IAPProductCatalog", menuName = "LorlaVo/IAP Product Catalog")]
    public class IAPProductCatalog : ScriptableObject
    {
        [Tooltip("Prefix of the Apple product ids, e.g. com.lorlavo.onlineauto")]
        [SerializeField, JsonProperty("appleBundlePrefix")] private string appleBundlePrefix;

        [SerializeField, JsonProperty("products")] private List<IAPProduct> products = new List<IAPProduct>();

        public string AppleBundlePrefix => appleBundlePrefix;

        public List<IAPProduct> Products => products;

        public IAPProduct GetProductById(string productId)
        {
            return products.Find(p => p != null && p.productId == productId);
        }

        public IAPProduct GetProductByAppleId(string appleProductId)
        {
            return products.Find(p => p != null && p.appleProductId == appleProductId);
        }

        public IAPProduct GetProductByGoogleId(string googleProductId)
        {
            return products.Find(p => p != null && p.googleProductId == googleProductId);
        }

        [Serializable]
        public class IAPProduct
        {
            /// <summary>Catalog id, the same as the server's product_id (e.g. "pack_999").</summary>
            public string productId;
            public string appleProductId;
            public string googleProductId;
            public IAPProductType productType = IAPProductType.Consumable;
            /// <summary>The server package id; 0 for products that are not numbered packages.</summary>
            public int backendPackageId;
        }

        public enum IAPProductType
        {
            Consumable,
            NonConsumable
        }
    }
}
