/*
 * Keeps the panel's product list: a catalog of known products, a set of selected keys, and the
 * grid rows built from them, all persisted through `_userProductsStore`. Products reach the
 * catalog from a JSON feed import, from the selection dialog, from the custom-product footer
 * inputs, and from the API window. Every path that changes them follows the same order: update
 * `_productsCatalogItems` and `_productsSelectedKeys`, rebuild `_productsItems` as the catalog
 * entries whose key is selected, rebind the grid and its filtered view, then save. Keys are
 * compared case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorviLin.UI.Windows;
using Rhino;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel
{
    /// <summary>
    /// Filter predicate for the grid's collection view. Non-product rows are hidden, and a blank
    /// search term shows everything. Otherwise a row stays visible if any of its six text fields
    /// contains the term, so "12" keeps a row whose Diameter is "12 mm".
    /// </summary>
    private bool ProductFilter(object obj)
    {
        if (obj is not ProductOdooItem item) return false;

        // The search box may not exist yet, so a missing box counts as no filter. Trimming means "
        // tubo " matches the same rows as "tubo".
        var term = ProductsSearchTextBox?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(term)) return true;

        return ContainsIgnoreCase(item.Name, term)
               || ContainsIgnoreCase(item.Unit, term)
               || ContainsIgnoreCase(item.Category, term)
               || ContainsIgnoreCase(item.Diameter, term)
               || ContainsIgnoreCase(item.Length, term)
               || ContainsIgnoreCase(item.Weight, term);
    }

    /// <summary>
    /// A null value makes the lifted comparison null &gt;= 0, which is false, so empty fields never
    /// match.
    /// </summary>
    private static bool ContainsIgnoreCase(string value, string term)
        => value?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Re-runs `ProductFilter` over the bound list. Before any view has been built this does
    /// nothing.
    /// </summary>
    private void ApplyProductsFilter()
    {
        _productsView?.Refresh();
    }

    /// <summary>
    /// Plain import keeps the existing selected keys. `ImportProductsFromOdooAsync` reports its own
    /// errors in the status text, so none escape this async void handler.
    /// </summary>
    private async void OnProductsImportClick(object sender, RoutedEventArgs e)
    {
        await ImportProductsFromOdooAsync();
    }

    private async void OnProductsRefreshClick(object sender, RoutedEventArgs e)
    {
        await ImportProductsFromOdooAsync(updateSelectionFromCatalog: true);
    }

    /// <summary>
    /// Opens the selection dialog with the whole catalog as candidates and the current grid rows as
    /// the preselection. The callback lets the dialog re-sync the catalog while it is open.
    /// </summary>
    private void OnProductsManageClick(object sender, RoutedEventArgs e)
    {
        // The preselection is taken before the dialog opens, so it reflects the grid as it was
        // when the dialog started.
        var previousSelection = _productsItems.Select(ToSelectionItem).ToList();
        var candidates = _productsCatalogItems.Select(ToSelectionItem);

        var window = new ProductSelectionWindow(
            candidates,
            previousSelection,
            () => SyncProductsCatalogForSelectionWindowAsync())
        {
            Owner = Window.GetWindow(this)
        };

        // Cancelling or closing the dialog leaves the catalog and the selection untouched.
        if (window.ShowDialog() != true) return;

        var selected = window.SelectedItems;
        // The dialog's result replaces the selection outright. Products left unchecked lose their
        // key but stay in the catalog.
        _productsSelectedKeys = MergeSelectedProductsIntoCatalog(selected);
        _productsItems = _productsCatalogItems
            .Where(x => _productsSelectedKeys.Contains(x.Key))
            .ToList();
        ProductsGrid.ItemsSource = _productsItems;
        // A new source gets its own default view, so the filter must be attached again. Without
        // this the search box would stop working.
        _productsView = CollectionViewSource.GetDefaultView(ProductsGrid.ItemsSource);
        _productsView.Filter = ProductFilter;
        ApplyProductsFilter();
        SaveProductsToUserStore();
        UpdateProductsStatus();
    }

    private void OnProductsClearSelectionClick(object sender, RoutedEventArgs e)
    {
        // Nothing is selected, so only a hint is shown and no state changes.
        if (ProductsGrid.SelectedItems.Count == 0)
        {
            ProductsStatusTextBlock.Text = "Selecciona uno o más productos para quitarlos.";
            return;
        }

        // `OfType` skips grid rows that are not products, so the key set can still come out empty.
        var selectedKeys = ProductsGrid.SelectedItems
            .OfType<ProductOdooItem>()
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (selectedKeys.Count == 0)
        {
            ProductsStatusTextBlock.Text = "No se pudieron identificar los productos seleccionados.";
            return;
        }

        // Removed entries leave the catalog as well as the selection. A feed product comes back,
        // unselected, on the next import, while a custom product is gone for good.
        _productsItems.RemoveAll(item => selectedKeys.Contains(item.Key));
        _productsCatalogItems.RemoveAll(item => selectedKeys.Contains(item.Key));
        _productsSelectedKeys.ExceptWith(selectedKeys);

        RefreshProductsGridFromCatalog();
        SaveProductsToUserStore();

        ProductsStatusTextBlock.Text = $"Se quitaron {selectedKeys.Count} producto(s) de la selección.";
    }

    /// <summary>
    /// Copies each dialog item into a new catalog entry, replacing any entry with the same key, and
    /// returns the chosen keys. A null or empty list returns an empty set and leaves the catalog as
    /// it is, which clears the caller's selection. When two dialog items share a key, the later one
    /// wins.
    /// </summary>
    private HashSet<string> MergeSelectedProductsIntoCatalog(IReadOnlyList<ProductSelectionItem> selectedItems)
    {
        var selectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (selectedItems == null || selectedItems.Count == 0) return selectedKeys;

        var catalogByKey = new Dictionary<string, ProductOdooItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _productsCatalogItems)
        {
            if (item == null) continue;
            // If the catalog holds two entries with the same key, the later one is kept.
            catalogByKey[item.Key] = item;
        }

        foreach (var item in selectedItems)
        {
            if (item == null) continue;
            var mapped = new ProductOdooItem
            {
                Name = item.Name,
                Unit = item.Unit,
                Category = item.Category,
                Diameter = item.Diameter,
                Length = item.Length,
                Weight = item.Weight,
                KgPerMl = item.KgPerMl,
                PricePerKg = item.PricePerKg,
                Value = item.Value
            };

            // The key is read from the newly built entry, not from the dialog item's `Key`
            // property.
            catalogByKey[mapped.Key] = mapped;
            selectedKeys.Add(mapped.Key);
        }

        // The catalog is re-sorted by name (culture-aware, ignoring case), with the key breaking
        // ties. The grid shows rows in this order.
        _productsCatalogItems = catalogByKey.Values
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return selectedKeys;
    }

    /// <summary>
    /// Upserts the product typed into the footer by key. An existing entry is replaced in place and
    /// keeps its position, while a new one is appended. The product is then selected, the grid
    /// refreshed and the state saved.
    /// </summary>
    private void OnProductsCustomAddClick(object sender, RoutedEventArgs e)
    {
        var custom = BuildCustomProductFromFooterInputs();
        if (custom is null) return;

        var existingIndex = _productsCatalogItems.FindIndex(item =>
            string.Equals(item.Key, custom.Key, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            _productsCatalogItems[existingIndex] = custom;
        }
        else
        {
            _productsCatalogItems.Add(custom);
        }

        // Adding a key that is already in the set changes nothing, so re-adding a product is
        // harmless.
        _productsSelectedKeys.Add(custom.Key);
        RefreshProductsGridFromCatalog();
        SaveProductsToUserStore();

        ProductsStatusTextBlock.Text = existingIndex >= 0
            ? "Producto custom actualizado: " + custom.Name + "."
            : "Producto custom agregado: " + custom.Name + ".";

        // The inputs are cleared only after a successful add. A missing name leaves them filled in
        // for correction.
        ClearCustomProductFooterInputs();
    }

    /// <summary>
    /// Only a name is required. KgPerMl stays as text, while PricePerKg and Value go through
    /// `ParseDoubleSafe`, so "abc" becomes 0 rather than an error.
    /// </summary>
    private ProductOdooItem? BuildCustomProductFromFooterInputs()
    {
        var name = (ProductsCustomNameTextBox?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ProductsStatusTextBlock.Text = "Escribe un nombre para el producto custom.";
            return null;
        }

        return new ProductOdooItem
        {
            Name = name,
            Unit = (ProductsCustomUnitTextBox?.Text ?? string.Empty).Trim(),
            Category = (ProductsCustomCategoryTextBox?.Text ?? string.Empty).Trim(),
            Diameter = (ProductsCustomDiameterTextBox?.Text ?? string.Empty).Trim(),
            Length = (ProductsCustomLengthTextBox?.Text ?? string.Empty).Trim(),
            Weight = (ProductsCustomWeightTextBox?.Text ?? string.Empty).Trim(),
            KgPerMl = (ProductsCustomKgPerMlTextBox?.Text ?? string.Empty).Trim(),
            PricePerKg = ParseDoubleSafe(ProductsCustomPricePerKgTextBox?.Text ?? string.Empty),
            Value = ParseDoubleSafe(ProductsCustomValueTextBox?.Text ?? string.Empty)
        };
    }

    /// <summary>
    /// Rebuilds the grid rows from the catalog and selection, rebinds the grid and reapplies the
    /// filter. Setting ItemsSource to null first makes the grid drop its old binding before the new
    /// list is assigned.
    /// </summary>
    private void RefreshProductsGridFromCatalog()
    {
        _productsItems = _productsCatalogItems
            .Where(x => _productsSelectedKeys.Contains(x.Key))
            .ToList();
        ProductsGrid.ItemsSource = null;
        ProductsGrid.ItemsSource = _productsItems;
        _productsView = CollectionViewSource.GetDefaultView(ProductsGrid.ItemsSource);
        _productsView.Filter = ProductFilter;
        ApplyProductsFilter();
        UpdateProductsStatus();

        // Selects and scrolls to the last row in catalog order. After a new custom product has
        // been appended, that row is the new product.
        var newest = _productsItems.LastOrDefault();
        if (newest is not null)
        {
            ProductsGrid.SelectedItem = newest;
            ProductsGrid.ScrollIntoView(newest);
        }
    }

    private void ClearCustomProductFooterInputs()
    {
        if (ProductsCustomNameTextBox is not null) ProductsCustomNameTextBox.Text = string.Empty;
        if (ProductsCustomUnitTextBox is not null) ProductsCustomUnitTextBox.Text = string.Empty;
        if (ProductsCustomCategoryTextBox is not null) ProductsCustomCategoryTextBox.Text = string.Empty;
        if (ProductsCustomDiameterTextBox is not null) ProductsCustomDiameterTextBox.Text = string.Empty;
        if (ProductsCustomLengthTextBox is not null) ProductsCustomLengthTextBox.Text = string.Empty;
        if (ProductsCustomWeightTextBox is not null) ProductsCustomWeightTextBox.Text = string.Empty;
        if (ProductsCustomKgPerMlTextBox is not null) ProductsCustomKgPerMlTextBox.Text = string.Empty;
        if (ProductsCustomPricePerKgTextBox is not null) ProductsCustomPricePerKgTextBox.Text = string.Empty;
        if (ProductsCustomValueTextBox is not null) ProductsCustomValueTextBox.Text = string.Empty;
    }

    /// <summary>
    /// Shows the API window, seeded with the stored profiles and given a save callback so that
    /// profile edits are stored from inside the dialog. Items are merged only when the dialog
    /// returns true. Any failure is written to the Rhino command line and shown in a message box.
    /// </summary>
    private void OnProductsApiClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var seed = LoadProductApiProfilesState();
            var apiWindow = new ProductApiWindow(seed, SaveProductApiProfilesState)
            {
                Owner = Window.GetWindow(this)
            };

            if (apiWindow.ShowDialog() != true) return;

            MergeImportedApiProducts(apiWindow.ImportedItems);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[Calsavex APU] Error al abrir API productos: {ex}");
            MessageBox.Show(
                "No se pudo abrir API productos.\n\n" + ex.Message,
                "NorviLin",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Callback for the selection dialog. Because the import swallows its own errors, a failed sync
    /// still returns the catalog as it stood.
    /// </summary>
    private async Task<IReadOnlyList<ProductSelectionItem>> SyncProductsCatalogForSelectionWindowAsync()
    {
        await ImportProductsFromOdooAsync(updateSelectionFromCatalog: true);
        return _productsCatalogItems.Select(ToSelectionItem).ToList();
    }

    private void OnProductsSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyProductsFilter();
        UpdateProductsStatus();
    }

    /// <summary>
    /// Downloads the product feed and rebuilds the catalog from it. The manage button is disabled
    /// for the duration and always re-enabled in finally. On success the sync time is stamped and
    /// state is saved, while any failure (HTTP, JSON) only updates the status text and leaves the
    /// lists as they were.
    /// </summary>
    private async Task ImportProductsFromOdooAsync(bool updateSelectionFromCatalog = false)
    {
        if (ProductsManageButton is not null)
            ProductsManageButton.IsEnabled = false;

        ProductsStatusTextBlock.Text = "Importando productos desde Odoo...";

        try
        {
            // A timestamp that changes every second is appended as a query value. Together with
            // the no-cache headers, this keeps intermediate caches from serving an old feed.
            var cacheBuster = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The feed URL is read from the store on every import, so changes to it apply without
            // reloading the panel.
            var url = _userProductsStore.Load().ProductsFeedUrl + "?_t=" + cacheBuster;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Accept", "application/json+v6");
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
            request.Headers.TryAddWithoutValidation("Pragma", "no-cache");

            using var response = await _productsHttpClient.SendAsync(request);
            // A non-success status throws here, so the catalog stays untouched and the catch
            // reports the error.
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            var mapped = ParseProductsResponse(content);

            var feedKeys = mapped.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Selected products that are missing from the feed, such as custom ones, are carried
            // over. For example, feed {A, B}, selected {B, C} and catalog {A, C} give a catalog of
            // A, B, C. Catalog entries that are neither in the feed nor selected are dropped.
            mapped.AddRange(_productsCatalogItems.Where(x => x != null && _productsSelectedKeys.Contains(x.Key) && !feedKeys.Contains(x.Key)));
            _productsCatalogItems = mapped;
            if (updateSelectionFromCatalog)
            {
                // El catálogo es la fuente de verdad para importaciones de sincronización.
                _productsItems = _productsCatalogItems
                    .Where(x => _productsSelectedKeys.Contains(x.Key))
                    .ToList();
            }
            else if (_productsSelectedKeys.Count == 0)
            {
                // With no selected keys the grid becomes empty, just as the key filter would leave
                // it.
                _productsItems = new List<ProductOdooItem>();
            }
            else
            {
                _productsItems = _productsCatalogItems
                    .Where(x => _productsSelectedKeys.Contains(x.Key))
                    .ToList();
            }

            ProductsGrid.ItemsSource = _productsItems;
            _productsView = CollectionViewSource.GetDefaultView(ProductsGrid.ItemsSource);
            _productsView.Filter = ProductFilter;
            ApplyProductsFilter();

            // The sync time is only updated after a successful download and parse.
            _productsLastSyncLocal = DateTime.Now;
            SaveProductsToUserStore();
            UpdateProductsStatus();
        }
        catch (Exception ex)
        {
            ProductsStatusTextBlock.Text = "Error importando productos: " + ex.Message;
        }
        finally
        {
            if (ProductsManageButton is not null)
                ProductsManageButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Expects a root object whose "result" property is an array of row arrays. If "result" is
    /// missing or not an array, the list is empty. Rows that are not arrays, or that have fewer
    /// than seven columns, are skipped. Invalid JSON throws from `Parse`, and the import's catch
    /// handles it.
    /// </summary>
    private static List<ProductOdooItem> ParseProductsResponse(string json)
    {
        var result = new List<ProductOdooItem>();
        using var doc = JsonDocument.Parse(json);

        if (!doc.RootElement.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var row in resultEl.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Array) continue;
            var cols = row.EnumerateArray().ToArray();
            // Columns 0 to 6 are read by position, so index 6 must exist.
            if (cols.Length < 7) continue;

            result.Add(new ProductOdooItem
            {
                Name = cols[0].ToString(),
                Unit = cols[1].ToString(),
                Category = cols[2].ToString(),
                Diameter = cols[3].ToString(),
                Length = cols[4].ToString(),
                Weight = cols[5].ToString(),
                Value = ParseDoubleSafe(cols[6].ToString())
            });
        }

        return result;
    }

    /// <summary>
    /// Tries the invariant culture first, so "12.5" is 12.5 anywhere. Next it tries the current
    /// culture, so "12,5" also parses under a comma-decimal culture. Anything else, including null,
    /// gives 0.
    /// </summary>
    private static double ParseDoubleSafe(string raw)
    {
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
            return v;
        if (double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out v))
            return v;
        return 0d;
    }

    /// <summary>
    /// Normalises each part by trimming and lowercasing, then joins the parts with '|'. For example
    /// (" Tubo ", "KG", null, "12", "", "3") becomes "tubo|kg||12||3". Price, value and KgPerMl are
    /// not part of the key, so rows that differ only in those fields share a key.
    /// </summary>
    private static string BuildProductKey(string name, string unit, string category, string diameter, string length, string weight)
    {
        static string N(string? v) => (v ?? string.Empty).Trim().ToLowerInvariant();
        return $"{N(name)}|{N(unit)}|{N(category)}|{N(diameter)}|{N(length)}|{N(weight)}";
    }

    /// <summary>
    /// The selection item copies the product's `Key`, so the dialog and the panel match rows by the
    /// same key.
    /// </summary>
    private static ProductSelectionItem ToSelectionItem(ProductOdooItem item)
        => new()
        {
            Key = item.Key,
            Name = item.Name,
            Unit = item.Unit,
            Category = item.Category,
            Diameter = item.Diameter,
            Length = item.Length,
            Weight = item.Weight,
            KgPerMl = item.KgPerMl,
            PricePerKg = item.PricePerKg,
            Value = item.Value
        };

    /// <summary>
    /// The persisted row has no key field, so selected keys are saved separately by
    /// `SaveProductsToUserStore`.
    /// </summary>
    private static NorviLin.Core.Services.Products.UserProductRow MapToPersist(ProductOdooItem item)
        => new()
        {
            Name = item.Name,
            Unit = item.Unit,
            Category = item.Category,
            Diameter = item.Diameter,
            Length = item.Length,
            Weight = item.Weight,
            KgPerMl = item.KgPerMl,
            PricePerKg = item.PricePerKg,
            Value = item.Value
        };

    private static ProductOdooItem MapFromPersist(NorviLin.Core.Services.Products.UserProductRow row)
        => new()
        {
            Name = row.Name,
            Unit = row.Unit,
            Category = row.Category,
            Diameter = row.Diameter,
            Length = row.Length,
            Weight = row.Weight,
            KgPerMl = row.KgPerMl,
            PricePerKg = row.PricePerKg,
            Value = row.Value
        };

    /// <summary>
    /// Restores the catalog, the selected keys and the last sync time from the store. Any failure
    /// resets all three lists to empty. Either way, the grid is bound and filtered afterwards.
    /// </summary>
    private void LoadProductsFromUserStore()
    {
        try
        {
            var state = _userProductsStore.Load();
            // The sync time is stored in UTC and kept in local time for display. It is converted
            // back when saved.
            _productsLastSyncLocal = state.LastSyncUtc?.ToLocalTime();

            _productsCatalogItems = state.Catalog.Select(MapFromPersist).ToList();
            _productsSelectedKeys = state.SelectedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);

            _productsItems = _productsCatalogItems
                .Where(x => _productsSelectedKeys.Contains(x.Key))
                .ToList();
        }
        catch
        {
            _productsCatalogItems = new List<ProductOdooItem>();
            _productsItems = new List<ProductOdooItem>();
            _productsSelectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        ProductsGrid.ItemsSource = _productsItems;
        _productsView = CollectionViewSource.GetDefaultView(ProductsGrid.ItemsSource);
        _productsView.Filter = ProductFilter;
        ApplyProductsFilter();
        UpdateProductsStatus();
    }

    /// <summary>
    /// Reloads the stored state first, so that the API settings, profiles, selected profile and
    /// feed URL, which this panel does not edit, are written back unchanged. Save errors are
    /// ignored so that the UI is not interrupted.
    /// </summary>
    private void SaveProductsToUserStore()
    {
        try
        {
            var current = _userProductsStore.Load();
            var state = new NorviLin.Core.Services.Products.UserProductsState
            {
                Version = 1,
                LastSyncUtc = _productsLastSyncLocal?.ToUniversalTime(),
                Catalog = _productsCatalogItems.Select(MapToPersist).ToList(),
                SelectedKeys = _productsSelectedKeys.ToList()
            };
            state.ApiSettings = current.ApiSettings ?? new NorviLin.Core.Services.Products.ProductApiSettings();
            state.ApiProfiles = current.ApiProfiles ?? new List<NorviLin.Core.Services.Products.ProductApiProfile>();
            state.SelectedApiProfileId = current.SelectedApiProfileId ?? string.Empty;
            state.ProductsFeedUrl = current.ProductsFeedUrl;

            _userProductsStore.Save(state);
        }
        catch
        {
            // Sin bloqueo de UI.
        }
    }

    /// <summary>
    /// Builds the API window's seed state from the store. When no profiles exist but the single
    /// legacy settings block has a URL, endpoint, login or key, that block is offered as one
    /// profile. The selected profile defaults to the first one. The filter fields come from
    /// ApiSettings, and the draft rows get keys from `BuildProductKey`. Any failure returns a
    /// default state.
    /// </summary>
    private ProductApiProfilesState LoadProductApiProfilesState()
    {
        try
        {
            var s = _userProductsStore.Load();
            var profiles = s.ApiProfiles ?? new List<NorviLin.Core.Services.Products.ProductApiProfile>();

            if (profiles.Count == 0)
            {
                var legacy = s.ApiSettings ?? new NorviLin.Core.Services.Products.ProductApiSettings();
                if (!string.IsNullOrWhiteSpace(legacy.BaseUrl) ||
                    !string.IsNullOrWhiteSpace(legacy.Endpoint) ||
                    !string.IsNullOrWhiteSpace(legacy.Login) ||
                    !string.IsNullOrWhiteSpace(legacy.ApiKey))
                {
                    // The Id is generated fresh on every load. It only becomes stable once the
                    // window saves the profiles back.
                    profiles.Add(new NorviLin.Core.Services.Products.ProductApiProfile
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = string.IsNullOrWhiteSpace(legacy.Name) ? "API 1" : legacy.Name,
                        BaseUrl = legacy.BaseUrl,
                        Endpoint = legacy.Endpoint,
                        Login = legacy.Login,
                        ApiKey = legacy.ApiKey
                    });
                }
            }

            var selectedId = s.SelectedApiProfileId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(selectedId) && profiles.Count > 0)
                selectedId = profiles[0].Id;

            return new ProductApiProfilesState
            {
                Profiles = profiles,
                SelectedProfileId = selectedId,
                CompanyId = (s.ApiSettings ?? new NorviLin.Core.Services.Products.ProductApiSettings()).CompanyId,
                Diameter = (s.ApiSettings ?? new NorviLin.Core.Services.Products.ProductApiSettings()).Diameter,
                Length = (s.ApiSettings ?? new NorviLin.Core.Services.Products.ProductApiSettings()).Length,
                NameIlike = (s.ApiSettings ?? new NorviLin.Core.Services.Products.ProductApiSettings()).NameIlike,
                Limit = (s.ApiSettings ?? new NorviLin.Core.Services.Products.ProductApiSettings()).Limit,
                DraftSelection = (s.ApiDraftSelection ?? new List<NorviLin.Core.Services.Products.UserProductRow>())
                    .Select(row => new ProductSelectionItem
                    {
                        Key = BuildProductKey(row.Name, row.Unit, row.Category, row.Diameter, row.Length, row.Weight),
                        Name = row.Name,
                        Unit = row.Unit,
                        Category = row.Category,
                        Diameter = row.Diameter,
                        Length = row.Length,
                        Weight = row.Weight,
                        KgPerMl = row.KgPerMl,
                        PricePerKg = row.PricePerKg,
                        Value = row.Value
                    })
                    .ToList()
            };
        }
        catch
        {
            // A load failure gives the window an empty seed instead of an exception.
            return new ProductApiProfilesState();
        }
    }

    /// <summary>
    /// Overwrites the profile list, the selected id, the filter settings and the draft selection,
    /// while keeping the rest of the stored state. When settings is null, CompanyId falls back to 1
    /// and Limit to 50. The rebuilt ApiSettings carries only the filter fields, so connection
    /// details survive only inside the profiles.
    /// </summary>
    private void SaveProductApiProfilesState(ProductApiProfilesState settings)
    {
        var s = _userProductsStore.Load();
        s.ApiProfiles = settings?.Profiles ?? new List<NorviLin.Core.Services.Products.ProductApiProfile>();
        s.SelectedApiProfileId = settings?.SelectedProfileId ?? string.Empty;
        s.ApiSettings = new NorviLin.Core.Services.Products.ProductApiSettings
        {
            CompanyId = settings?.CompanyId ?? 1,
            Diameter = settings?.Diameter ?? string.Empty,
            Length = settings?.Length ?? string.Empty,
            NameIlike = settings?.NameIlike ?? string.Empty,
            Limit = settings?.Limit ?? 50
        };
        // Draft rows are saved without keys. `LoadProductApiProfilesState` rebuilds the keys when
        // it loads them.
        s.ApiDraftSelection = (settings?.DraftSelection ?? new List<ProductSelectionItem>())
            .Select(item => new NorviLin.Core.Services.Products.UserProductRow
            {
                Name = item.Name,
                Unit = item.Unit,
                Category = item.Category,
                Diameter = item.Diameter,
                Length = item.Length,
                Weight = item.Weight,
                KgPerMl = item.KgPerMl,
                PricePerKg = item.PricePerKg,
                Value = item.Value
            })
            .ToList();

        _userProductsStore.Save(s);
    }
}
