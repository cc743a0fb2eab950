/*
 * Exposes ApuPanel's public operations: bindable collections, switching the budget table mode,
 * gating of the cloud workspace, weight and piece totals, inserting a transport line into the APU
 * budget, tab navigation, and seeding a default transport rate table. Cloud access hinges on
 * _cloudWorkspaceAuthorized, which SetCloudWorkspaceAvailability writes before it triggers
 * RefreshOrganizationContextAsync, so the refresh's own guard sees the new value.
 * UpsertTransportBudgetLine changes _budget and then runs a fixed chain: normalize identity,
 * refresh the grid, select the row and tab, save, recalculate. SelectMainTab turns a header string
 * into a SurfaceMode and hands it to SelectSurfaceMode, which picks the matching TabItem.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Win32;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Products;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MessageBox = System.Windows.MessageBox;
using Stream = System.IO.Stream;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using IOPath = System.IO.Path;
namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    /// <summary>
    /// Returns the panel's own collection instance, not a copy, so callers that add or remove rows
    /// change the itemized budget directly.
    /// </summary>
    public ObservableCollection<PieceBudgetRowVm> PieceBudgetRows => _pieceBudget;

    /// <summary>
    /// Also the live instance, which SeedTransportRates clears and refills;
    /// GetTransportRatesSnapshot is the detached alternative.
    /// </summary>
    public ObservableCollection<TransportRateVm> TransportRates => _transportRates;

    /// <summary>
    /// Changing the mode rebuilds the table view first and then reconfigures the grid for the new
    /// mode.
    /// </summary>
    public BudgetTableViewMode BudgetTableMode
    {
        get => _budgetTableViewMode;
        set
        {
            // Setting the current value again does nothing, so neither the view nor the grid is
            // rebuilt.
            if (Equals(_budgetTableViewMode, value))
                return;

            _budgetTableViewMode = value;
            RefreshBudgetTableView();
            ConfigureBudgetGridMode();
        }
    }

    /// <summary>
    /// Stores the authorization flag first, because RefreshOrganizationContextAsync checks it. When
    /// disabled, the presence timer stops and the organization context is marked unavailable with
    /// the given reason, or with the default license message when the reason is null or whitespace.
    /// When enabled, the timer starts only if it is not already running, and the context refresh
    /// and one heartbeat are both started at once.
    /// </summary>
    public void SetCloudWorkspaceAvailability(bool enabled, string? reason = null)
    {
        _cloudWorkspaceAuthorized = enabled;
        if (!enabled)
        {
            _cloudPresenceHeartbeatTimer.Stop();
            SetOrganizationContextUnavailable(string.IsNullOrWhiteSpace(reason) ? "Licencia NorviLin no validada." : reason);
            return;
        }

        if (!_cloudPresenceHeartbeatTimer.IsEnabled)
            _cloudPresenceHeartbeatTimer.Start();

        // The returned task is discarded, not awaited, so this method returns before the
        // organization context has loaded.
        _ = RefreshOrganizationContextAsync();
        // Sends a heartbeat right away, in addition to starting the periodic timer above.
        PublishCloudPresenceHeartbeatAsync();
    }

    /// <summary>
    /// Two guards run before any loading. Without authorization, or when the stored session cannot
    /// be used online, the context is marked unavailable and an already completed task is returned.
    /// Only when both pass does the core loader run and its task get returned for the caller to
    /// await.
    /// </summary>
    public Task RefreshOrganizationContextAsync()
    {
        if (!_cloudWorkspaceAuthorized)
        {
            SetOrganizationContextUnavailable("Licencia NorviLin no validada.");
            return Task.CompletedTask;
        }

        // The session is read fresh on each call, so a login or logout since the last refresh is
        // taken into account.
        var session = CalsavexCloudSettingsService.GetSession();
        if (!CanUseSessionForOnlineCloud(session))
        {
            // The message depends on the session, so the user sees why online cloud access is not
            // possible.
            SetOrganizationContextUnavailable(GetOnlineCloudSessionUnavailableMessage(session));
            return Task.CompletedTask;
        }

        return LoadOrganizationContextCoreAsync();
    }

    /// <summary>
    /// Passing null removes the provider, and RefreshSelectedUserProducts then falls back to its
    /// own loader.
    /// </summary>
    public void SetUserProductSourceProvider(Func<IReadOnlyList<UserProductRow>>? provider)
    {
        _userProductSourceProvider = provider;
    }

    /// <summary>
    /// Rebuilds _selectedUserProducts from scratch. An installed provider wins even when it returns
    /// no rows, and a null result counts as an empty list. The local LoadSelectedUserProducts runs
    /// only when no provider is set.
    /// </summary>
    private void RefreshSelectedUserProducts()
    {
        // Clearing first means nothing from the previous selection survives, whichever branch then
        // fills the list.
        _selectedUserProducts.Clear();

        if (_userProductSourceProvider != null)
        {
            var rows = _userProductSourceProvider() ?? new List<UserProductRow>();
            foreach (var row in rows)
                _selectedUserProducts.Add(row);
            return;
        }

        LoadSelectedUserProducts();
    }

    /// <summary>
    /// Builds new snapshot objects with null TipoEquipo or Destino replaced by empty strings. The
    /// returned list is separate from _transportRates, so later edits to the rate grid do not
    /// change it.
    /// </summary>
    public List<TransportRateSnapshot> GetTransportRatesSnapshot()
    {
        return _transportRates
            .Select(r => new TransportRateSnapshot
            {
                TipoEquipo = r.TipoEquipo ?? string.Empty,
                Destino = r.Destino ?? string.Empty,
                PrecioVenta = r.PrecioVenta,
                Km = r.Km,
                ValorPorKm = r.ValorPorKm,
            })
            .ToList();
    }

    /// <summary>
    /// Adds up only FeTotal, the steel weight, of the current takeoff contract rows. Negative
    /// values count as zero, so an empty takeoff gives 0.
    /// </summary>
    public double GetTakeoffTotalWeightKg()
    {
        return GetCurrentTakeoffContractRows()
            .Sum(t => Math.Max(0, t.FeTotal));
    }

    /// <summary>
    /// Transport load of the selected takeoff rows is concrete volume times density plus steel,
    /// each clamped at zero. For example, 2 m3 and 150 kg of steel at the default 2500 kg/m3 gives
    /// 2×2500 + 150 = 5150 kg. No selection returns 0 before any density handling.
    /// </summary>
    public double GetSelectedTakeoffTransportLoadKg(double concreteDensityKgM3 = 2500.0)
    {
        var selectedRows = GetSelectedTakeoffRows();
        if (selectedRows.Count == 0)
            return 0.0;

        // A negative density is treated as zero, which leaves only the steel weight.
        var density = Math.Max(0.0, concreteDensityKgM3);
        var concreteKg = selectedRows.Sum(t => Math.Max(0, t.VolumenTotal) * density);
        var steelKg = selectedRows.Sum(t => Math.Max(0, t.FeTotal));
        return concreteKg + steelKg;
    }

    /// <summary>
    /// Weighs every itemized row, not just selected ones, with the same concrete-plus-steel
    /// formula, using the density typed in the piece density box.
    /// </summary>
    public double GetItemizadoTotalWeightKg()
    {
        var concreteDensityKgM3 = ParseFlexibleNumber(PieceConcreteDensityTextBox?.Text);
        // Any parsed density of zero or less falls back to 2500 kg/m3, so a blank or invalid entry
        // still yields a concrete weight.
        if (concreteDensityKgM3 <= 0)
            concreteDensityKgM3 = 2500.0;

        // Per-row weight, for example 0.8 m3 × 2500 + 40 kg = 2040 kg. Volume and steel are
        // clamped separately, so one negative field does not cancel the other.
        double weightOfRow(PieceBudgetRowVm r)
        {
            var concreteKg = Math.Max(0, r.VolumenTotal) * concreteDensityKgM3;
            var steelKg = Math.Max(0, r.FeTotal);
            return concreteKg + steelKg;
        }

        return _pieceBudget.Sum(r => weightOfRow(r));
    }

    /// <summary>
    /// Piece counts may be fractional. Each is clamped at zero, the sum is rounded half away from
    /// zero and then cast: rows of 2.5 and 1 give 3.5, which becomes 4.
    /// </summary>
    public int GetItemizadoTotalPieceCount()
    {
        return (int)Math.Round(_pieceBudget.Sum(r => Math.Max(0, r.CantidadPiezas)), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Adds or updates the single transport line of the APU budget. A null payload is ignored.
    /// AddAsNewLine always creates another row. Otherwise the first row whose trimmed PieceKey
    /// equals TransportBudgetPieceKey, ignoring case, is reused, so repeated applications overwrite
    /// one line instead of stacking duplicates.
    /// </summary>
    public void UpsertTransportBudgetLine(TrasladoPanel.TransportBudgetPayload payload)
    {
        if (payload == null)
            return;

        var description = BuildTransportBudgetDescription(payload);
        var existing = payload.AddAsNewLine
            ? null
            : _budget.FirstOrDefault(r => string.Equals((r.PieceKey ?? string.Empty).Trim(), TransportBudgetPieceKey, StringComparison.OrdinalIgnoreCase));

        if (existing == null)
        {
            // The unit price spreads the cost over the trips: a total of 900000 for 3 trips gives
            // 300000 each and quantity 3. With zero or negative trips the whole cost becomes the
            // unit price and quantity is forced to 1. A negative cost is clamped to 0.
            var unitPrice = payload.Trips > 0
                ? Math.Max(0, payload.TotalCost) / payload.Trips
                : Math.Max(0, payload.TotalCost);

            // New rows start from an ApuBudgetLine with quantity and base quantity both set to the
            // trip count, unit "und" and the transport key.
            existing = new BudgetRowVm(new ApuBudgetLine
            {
                Descripcion = description,
                Unidad = "und",
                Cantidad = Math.Max(1, payload.Trips),
                CantidadBase = Math.Max(1, payload.Trips),
                PrecioUnitario = unitPrice,
                Origen = "Traslado",
                PieceKey = TransportBudgetPieceKey,
            });
            // The view-model properties are also assigned after construction, so the row carries
            // the "Traslado" markers and key whatever the constructor copies over.
            existing.SourceType = "Traslado";
            existing.Origen = "Traslado";
            existing.PieceKey = TransportBudgetPieceKey;
            _budget.Add(existing);
        }
        else
        {
            // Same price rule as for a new row. Updating an existing row leaves its CantidadBase
            // as it was and changes only the fields below.
            var unitPrice = payload.Trips > 0
                ? Math.Max(0, payload.TotalCost) / payload.Trips
                : Math.Max(0, payload.TotalCost);

            existing.Descripcion = description;
            existing.Unidad = "und";
            existing.Cantidad = Math.Max(1, payload.Trips);
            existing.PrecioUnitario = unitPrice;
            existing.SourceType = "Traslado";
            existing.Origen = "Traslado";
            existing.PieceKey = TransportBudgetPieceKey;
        }

        // After either branch: budget identity is normalized, the grid re-reads its items because
        // the edits were made to an existing object, the line is selected, the Presupuesto tab is
        // shown, the document is saved and totals are recalculated, in that order.
        NormalizeBudgetIdentity();
        BudgetGrid.Items.Refresh();
        BudgetGrid.SelectedItem = existing;
        SelectBudgetTab();
        SaveToDocument(null);
        Recalculate();
        ApuStatusTextBlock.Text = "Traslado aplicado al presupuesto APU.";
    }

    /// <summary>
    /// Finds the budget tab by header text translated to Spanish, so the match against
    /// "Presupuesto" works whatever language the headers are shown in. It selects the first match
    /// and does nothing if there is none or the tab control is missing.
    /// </summary>
    private void SelectBudgetTab()
    {
        if (ApuMainTabControl == null)
            return;

        foreach (var item in ApuMainTabControl.Items.OfType<TabItem>())
        {
            // A null header gets an empty-string fallback after translation, so the comparison
            // below never works on null.
            var header = NorviLin.Core.Services.Ui.UiLocalizationService.Translate(item.Header?.ToString(), NorviLin.Core.Services.Ui.UiLanguage.Spanish) ?? string.Empty;
            if (!string.Equals(header, "Presupuesto", StringComparison.OrdinalIgnoreCase))
                continue;

            ApuMainTabControl.SelectedItem = item;
            return;
        }
    }

    /// <summary>
    /// Returns false when the tab control is missing or the mode has no tab. Cubicacion is folded
    /// into Itemizado, so both open the same tab.
    /// </summary>
    public bool SelectSurfaceMode(SurfaceMode mode)
    {
        if (ApuMainTabControl == null)
            return false;
        if (mode == SurfaceMode.Cubicacion)
            mode = SurfaceMode.Itemizado;

        TabItem? target = mode switch
        {
            SurfaceMode.Apu => ApuBuildTabItem,
            SurfaceMode.Itemizado => ApuItemizadoTabItem,
            SurfaceMode.Presupuesto => ApuPresupuestoTabItem,
            SurfaceMode.PresupuestoN => ApuPresupuestoNTabItem,
            SurfaceMode.Resumen => ApuResumenTabItem,
            _ => null,
        };
        // Unmapped modes hit this guard, and so does a mapped tab field that is null.
        if (target == null)
            return false;

        ApuMainTabControl.SelectedItem = target;
        return true;
    }

    /// <summary>
    /// Maps a header name to a surface mode. Matching is exact and case-sensitive after trimming.
    /// Any unrecognized non-blank text falls back to the APU tab instead of returning false, so
    /// false comes only from a blank header or from SelectSurfaceMode.
    /// </summary>
    public bool SelectMainTab(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return false;

        var normalized = header.Trim();
        var mode = normalized switch
        {
            "APU" => SurfaceMode.Apu,
            "APUs" => SurfaceMode.Apu,
            "Cubicación" => SurfaceMode.Itemizado, // Alias retrocompatible de "Itemizado".
            "Itemizado" => SurfaceMode.Itemizado,
            "Presupuesto" => SurfaceMode.Presupuesto,
            "PresupuestoN" => SurfaceMode.PresupuestoN,
            "Resumen" => SurfaceMode.Resumen,
            _ => SurfaceMode.Apu,
        };

        return SelectSurfaceMode(mode);
    }

    /// <summary>
    /// Hosts external product content inside the panel. Null clears the host, and the call is
    /// ignored if the host element does not exist.
    /// </summary>
    public void SetProductsContent(UIElement? content)
    {
        if (ApuProductsHost == null)
            return;

        ApuProductsHost.Content = content;
    }

    /// <summary>
    /// Shows or hides the strip of tab headers while keeping the tabs themselves working.
    /// </summary>
    public void SetSubTabHeadersVisible(bool visible)
    {
        if (ApuMainTabControl == null)
            return;

        // Forces the template to be applied so the named part can be found even before the control
        // has been laid out.
        ApuMainTabControl.ApplyTemplate();
        // Only acts when the template contains a part named "HeaderPanel" that is a TabPanel.
        // Otherwise visibility is left unchanged and no error is raised.
        if (ApuMainTabControl.Template.FindName("HeaderPanel", ApuMainTabControl) is TabPanel headerPanel)
            headerPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the line text as "&lt;equipment&gt; &lt;distance&gt; km", using "equipo" when no type
    /// is given. Whole distances have no decimals ("Rampla 470 km"); others keep one decimal in the
    /// EsCl format, so 12.5 stays one decimal. A distance of zero or less is written as "0".
    /// </summary>
    private static string BuildTransportBudgetDescription(TrasladoPanel.TransportBudgetPayload payload)
    {
        var equipment = string.IsNullOrWhiteSpace(payload.EquipmentType)
            ? "equipo"
            : payload.EquipmentType.Trim();
        var distanceText = payload.DistanceKm > 0
            ? payload.DistanceKm.ToString(payload.DistanceKm % 1 == 0 ? "N0" : "N1", EsCl)
            : "0";

        return $"{equipment} {distanceText} km";
    }

    /// <summary>
    /// Replaces the transport rate table with a built-in list, discarding any rows already in the
    /// collection. Each entry stores sale price, distance and value per km as separate literals;
    /// nothing here derives ValorPorKm from the other two. The first 44 entries are for "Rampla".
    /// </summary>
    private void SeedTransportRates()
    {
        _transportRates.Clear();
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Antofagasta", PrecioVenta = 2660000, Km = 1336, ValorPorKm = 1991 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Calama", PrecioVenta = 3540000, Km = 1560, ValorPorKm = 2269 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Iquique", PrecioVenta = 4420000, Km = 1800, ValorPorKm = 2456 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Copiapó", PrecioVenta = 1560000, Km = 805, ValorPorKm = 1938 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Coquimbo", PrecioVenta = 966000, Km = 470, ValorPorKm = 2055 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Illapel", PrecioVenta = 878000, Km = 282, ValorPorKm = 3113 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "La Serena", PrecioVenta = 966000, Km = 470, ValorPorKm = 2055 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Los Vilos", PrecioVenta = 790000, Km = 224, ValorPorKm = 3527 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Ovalle", PrecioVenta = 966000, Km = 420, ValorPorKm = 2300 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Vallenar", PrecioVenta = 1065000, Km = 661, ValorPorKm = 1611 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Algarrobo", PrecioVenta = 405000, Km = 125, ValorPorKm = 3240 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Casablanca", PrecioVenta = 372000, Km = 100, ValorPorKm = 3720 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Chicureo-Colina", PrecioVenta = 372000, Km = 50, ValorPorKm = 7440 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Concon", PrecioVenta = 449000, Km = 125, ValorPorKm = 3592 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Crucé Las Arañas", PrecioVenta = 405000, Km = 145, ValorPorKm = 2793 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Curicó", PrecioVenta = 460000, Km = 190, ValorPorKm = 2421 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Estación Central", PrecioVenta = 250000, Km = 20, ValorPorKm = 12500 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Huechuraba", PrecioVenta = 372000, Km = 30, ValorPorKm = 3844 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "La Dehesa / Lo Barnechea", PrecioVenta = 372000, Km = 50, ValorPorKm = 7440 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Linares", PrecioVenta = 768000, Km = 300, ValorPorKm = 2560 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Melipilla", PrecioVenta = 372000, Km = 65, ValorPorKm = 5723 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Parral", PrecioVenta = 812000, Km = 345, ValorPorKm = 2354 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Puchuncaví", PrecioVenta = 570000, Km = 142, ValorPorKm = 4014 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Puente Alto", PrecioVenta = 328000, Km = 25, ValorPorKm = 13120 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Quillota", PrecioVenta = 438000, Km = 125, ValorPorKm = 3504 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Rancagua", PrecioVenta = 372000, Km = 87, ValorPorKm = 4276 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "San Antonio", PrecioVenta = 405000, Km = 115, ValorPorKm = 3522 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "San Bernardo", PrecioVenta = 280000, Km = 20, ValorPorKm = 14000 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Santa Cruz", PrecioVenta = 460000, Km = 160, ValorPorKm = 2875 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Talca", PrecioVenta = 515000, Km = 255, ValorPorKm = 2020 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Viña del Mar", PrecioVenta = 449000, Km = 120, ValorPorKm = 3742 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Angol", PrecioVenta = 1098000, Km = 620, ValorPorKm = 1771 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Cabrero", PrecioVenta = 966000, Km = 480, ValorPorKm = 2013 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Cauquenes", PrecioVenta = 845000, Km = 280, ValorPorKm = 3018 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Chillán", PrecioVenta = 900000, Km = 405, ValorPorKm = 2222 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Concepción", PrecioVenta = 1010000, Km = 500, ValorPorKm = 2020 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Constitución", PrecioVenta = 922000, Km = 330, ValorPorKm = 2794 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Coronel", PrecioVenta = 1054000, Km = 515, ValorPorKm = 2047 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Los Ángeles", PrecioVenta = 1010000, Km = 515, ValorPorKm = 1961 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Monte Águila", PrecioVenta = 955000, Km = 505, ValorPorKm = 1891 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Osorno", PrecioVenta = 1340000, Km = 950, ValorPorKm = 1411 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Puerto Montt", PrecioVenta = 1868000, Km = 1020, ValorPorKm = 1831 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Temuco", PrecioVenta = 1054000, Km = 670, ValorPorKm = 1573 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Rampla", Destino = "Valdivia", PrecioVenta = 1230000, Km = 850, ValorPorKm = 1447 });
        // The next 44 entries, for "Cama Baja", repeat the Rampla destinations in the same order
        // with their own prices. A few Km values differ, such as Chicureo-Colina at 45 instead of
        // 50.
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Antofagasta", PrecioVenta = 4290000, Km = 1336, ValorPorKm = 3211 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Calama", PrecioVenta = 5434000, Km = 1560, ValorPorKm = 3483 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Iquique", PrecioVenta = 7150000, Km = 1800, ValorPorKm = 3972 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Copiapó", PrecioVenta = 2970000, Km = 805, ValorPorKm = 3689 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Coquimbo", PrecioVenta = 2005000, Km = 470, ValorPorKm = 4315 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Illapel", PrecioVenta = 1562000, Km = 282, ValorPorKm = 5539 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "La Serena", PrecioVenta = 2005000, Km = 470, ValorPorKm = 4266 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Los Vilos", PrecioVenta = 1402000, Km = 224, ValorPorKm = 6259 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Ovalle", PrecioVenta = 1931000, Km = 420, ValorPorKm = 4598 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Vallenar", PrecioVenta = 2431000, Km = 661, ValorPorKm = 2877 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Algarrobo", PrecioVenta = 851000, Km = 125, ValorPorKm = 6808 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Casablanca", PrecioVenta = 655000, Km = 100, ValorPorKm = 6550 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Chicureo-Colina", PrecioVenta = 479000, Km = 45, ValorPorKm = 12356 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Concon", PrecioVenta = 877000, Km = 125, ValorPorKm = 7017 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Crucé Las Arañas", PrecioVenta = 987000, Km = 145, ValorPorKm = 6807 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Curicó", PrecioVenta = 1233000, Km = 190, ValorPorKm = 6489 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Estación Central", PrecioVenta = 416000, Km = 20, ValorPorKm = 20050 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Huechuraba", PrecioVenta = 470000, Km = 30, ValorPorKm = 3844 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "La Dehesa / Lo Barnechea", PrecioVenta = 495000, Km = 40, ValorPorKm = 13900 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Linares", PrecioVenta = 1634000, Km = 300, ValorPorKm = 5447 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Melipilla", PrecioVenta = 577000, Km = 65, ValorPorKm = 8554 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Parral", PrecioVenta = 1634000, Km = 345, ValorPorKm = 4736 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Puchuncaví", PrecioVenta = 930000, Km = 142, ValorPorKm = 4817 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Puente Alto", PrecioVenta = 451000, Km = 25, ValorPorKm = 18040 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Quillota", PrecioVenta = 966000, Km = 125, ValorPorKm = 7728 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Rancagua", PrecioVenta = 801000, Km = 87, ValorPorKm = 9207 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "San Antonio", PrecioVenta = 884000, Km = 115, ValorPorKm = 7687 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "San Bernardo", PrecioVenta = 429000, Km = 20, ValorPorKm = 21450 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Santa Cruz", PrecioVenta = 987000, Km = 160, ValorPorKm = 6169 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Talca", PrecioVenta = 1352000, Km = 255, ValorPorKm = 5302 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Viña del Mar", PrecioVenta = 851000, Km = 120, ValorPorKm = 7092 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Angol", PrecioVenta = 3416000, Km = 620, ValorPorKm = 5510 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Cabrero", PrecioVenta = 2005000, Km = 480, ValorPorKm = 4177 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Cauquenes", PrecioVenta = 1693000, Km = 280, ValorPorKm = 6046 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Chillán", PrecioVenta = 1788000, Km = 405, ValorPorKm = 4415 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Concepción", PrecioVenta = 2124000, Km = 500, ValorPorKm = 4248 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Constitución", PrecioVenta = 1705000, Km = 330, ValorPorKm = 5167 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Coronel", PrecioVenta = 2228000, Km = 515, ValorPorKm = 4326 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Los Ángeles", PrecioVenta = 2124000, Km = 515, ValorPorKm = 4124 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Monte Águila", PrecioVenta = 2154000, Km = 505, ValorPorKm = 4265 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Osorno", PrecioVenta = 4901000, Km = 950, ValorPorKm = 5159 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Puerto Montt", PrecioVenta = 5049000, Km = 1020, ValorPorKm = 4659 });
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Temuco", PrecioVenta = 3564000, Km = 670, ValorPorKm = 5319 });
        // Rows are added in this order, so the first Rampla entry ends up first in the collection
        // and in anything bound to it.
        _transportRates.Add(new TransportRateVm { TipoEquipo = "Cama Baja", Destino = "Valdivia", PrecioVenta = 3267000, Km = 850, ValorPorKm = 3844 });
    }
}
