/*
 * Holds the user's product sync data as a plain mutable container. Every list, string and settings
 * object is initialised, so a new instance holds empty collections rather than null; Version
 * starts at 1 and LastSyncUtc stays null until set.
 */
using System;
using System.Collections.Generic;

namespace NorviLin.Core.Services.Products;

public sealed class UserProductsState
{
    public int Version { get; set; } = 1;
    public DateTime? LastSyncUtc { get; set; }
    public List<UserProductRow> Catalog { get; set; } = new();
    public List<string> SelectedKeys { get; set; } = new();
    public ProductApiSettings ApiSettings { get; set; } = new();
    public List<ProductApiProfile> ApiProfiles { get; set; } = new();
    public string SelectedApiProfileId { get; set; } = string.Empty;
    public List<UserProductRow> ApiDraftSelection { get; set; } = new();
    public string ProductsFeedUrl { get; set; } = "https://erp.example/api/products_full";
}
