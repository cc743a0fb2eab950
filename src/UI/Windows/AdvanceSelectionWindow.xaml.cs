using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.UI.Models;
using NorviLin.UI.Rendering;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.DocObjects;
using Color = System.Drawing.Color;

namespace NorviLin.UI.Windows;

/// <summary>
/// AdvanceSelectionWindow capturada pel disseny XAML de UI/Windows/AdvanceSelectionWindow.xaml.
/// Esta classe conte exclusivament la logica en C# i no defineix UI manualment.
/// </summary>
public sealed partial class AdvanceSelectionWindow : Window
{
    /// <summary>
    /// Servei de cerca que indexa els objectes actualment obtinguts per la consulta activa.
    /// </summary>
    private readonly IObjectSearchService _searchService;

    /// <summary>
    /// Opcions d'objectes disponibles
    /// per al filtre de tipus.
    /// </summary>
    private readonly List<ObjectTypeOption> _objectTypeOptions =
    new()
    {
        new ObjectTypeOption("Cualquiera", null),
        new ObjectTypeOption("Point", ObjectType.Point),
        new ObjectTypeOption("Curve", ObjectType.Curve),
        new ObjectTypeOption("Surface", ObjectType.Surface),
        new ObjectTypeOption("Mesh", ObjectType.Mesh),
        new ObjectTypeOption("Brep", ObjectType.Brep),
        new ObjectTypeOption("Extrusion", ObjectType.Extrusion),
        new ObjectTypeOption("Instance", ObjectType.InstanceReference)
    };

    /// <summary>
    /// Opcions de capa disponibles per al filtre.
    /// </summary>
    private List<LayerOption> _layerOptions = new();

    /// <summary>
    /// Coleccio de resultats de cerca mostrats al quadre de resultats.
    /// </summary>
    private readonly ObservableCollection<ObjectInfoDto> _results = new();

    /// <summary>
    /// Llista mutable dels objectes seleccionats per a l'avan cos.
    /// Es retorna a MeasuringWindow via <see cref="SelectedItems"/>.
    /// </summary>
    private readonly ObservableCollection<AdvanceItem> _selected = new();

    /// <summary>
    /// Conduit reutilitzat per ressaltar temporalment els resultats de cerca.
    /// </summary>
    private readonly RowHighlightConduit _highlightConduit = new();

    /// <summary>
    /// Elements seleccionats en tancar la finestra amb llista buida per defecte.
    /// </summary>
    public IReadOnlyList<AdvanceItem> SelectedItems => _selected.ToList();

    /// <summary>
    /// Inicialitza l'estat base de la finestra.
    /// </summary>
    /// <param name="searchService">Servei de cerca amb la collection d'objectes actuals.</param>
    /// <param name="existingItems">Coleccio inicial  del contingut de l'avançament.</param>
    public AdvanceSelectionWindow(
        IObjectSearchService searchService,
        IEnumerable<AdvanceItem> existingItems)
    {
        // Named controls such as AdvResultsGrid are null until InitializeComponent has run, so it
        // must come before every use of them below.
        InitializeComponent();

        _searchService = searchService;

        // This runs only from the constructor, so Rhino colour changes made while the window is
        // open are not applied.
        ApplyRhinoTheme();

        // Habilitem el conduit ressaltat
        _highlightConduit.Enabled = true;

        // Inicialitzem el quadre de selecionats amb els items passats per MeasuringWindow.
        foreach (AdvanceItem item in existingItems)
        {
            // Items passed in are added as they are, with their current status. OnAddClick checks
            // against these ids to skip duplicates.
            _selected.Add(item);
        }

        AdvResultsGrid.ItemsSource = _results;
        AdvSelectedGrid.ItemsSource = _selected;

        ConfigureObjectTypeCombo();
        LoadLayerCombo();
    }

    /// <summary>
    /// Configura i emplena el combo del tipus d'objecte amb les opcions del conjunt.
    /// </summary>
    private void ConfigureObjectTypeCombo()
    {
        AdvObjectTypeComboBox.ItemsSource = _objectTypeOptions;
        AdvObjectTypeComboBox.DisplayMemberPath = nameof(ObjectTypeOption.Label);
        // The default type filter is Brep. The list contains a Brep entry, so the index is 5 and
        // never -1.
        AdvObjectTypeComboBox.SelectedIndex = _objectTypeOptions
            .FindIndex(option => option.Type == ObjectType.Brep);
    }

    /// <summary>
    /// Omple el combo de capes amb totes les capes actives del document.
    /// </summary>
    private void LoadLayerCombo()
    {
        RhinoDoc? currentDocument = RhinoDoc.ActiveDoc;

        // The "Cualquiera" entry has a null path, which means no layer filter. It stays at index
        // 0, which is selected below.
        _layerOptions = new List<LayerOption>
        {
            new("Cualquiera", null)
        };

        if (currentDocument is not null)
        {
            foreach (Layer? layer in currentDocument.Layers)
            {
                if (layer is not null && !layer.IsDeleted)
                {
                    // The full path serves as both the label and the value, so nested layers show
                    // their parent path. Deleted layers are skipped.
                    _layerOptions.Add(new LayerOption(layer.FullPath, layer.FullPath));
                }
            }
        }

        AdvLayerComboBox.ItemsSource = _layerOptions;
        AdvLayerComboBox.DisplayMemberPath = nameof(LayerOption.Label);
        AdvLayerComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Executa la cerca i omple el quadre de resultats a la interficie.
    /// </summary>
    private void OnSearchClick(object sender, RoutedEventArgs e)
    {
        // Without an active document no search runs, and the previous results stay in the list.
        if (RhinoDoc.ActiveDoc is null)
        {
            return;
        }

        LayerOption? layerOption = AdvLayerComboBox.SelectedItem as LayerOption;
        ObjectTypeOption? objectTypeOption = AdvObjectTypeComboBox.SelectedItem as ObjectTypeOption;
        // The "Cualquiera" entries for layer and type carry null, so those criteria are sent as
        // null. Blank text filters are sent as empty strings.
        var criteria = new ObjectSearchCriteria
        {
            NameContains = NormalizeFilter(AdvNameFilterTextBox.Text),
            NameExact = AdvNameExactCheckBox.IsChecked == true,
            LayerContains = layerOption?.Path,
            LayerUseContains = AdvLayerContainsCheckBox.IsChecked == true,
            UserTextContains = NormalizeFilter(AdvUserTextFilterTextBox.Text),
            ObjectTypeEquals = objectTypeOption?.Type
        };

        IReadOnlyList<ObjectInfoDto> found = _searchService.Search(criteria);
        // The new results replace the old ones, so the grid selection is lost.
        _results.Clear();
        foreach (ObjectInfoDto item in found)
        {
            _results.Add(item);
        }

        // Highlights are cleared because the previously highlighted ids may not be among the new
        // results.
        UpdateResultHighlights(Array.Empty<Guid>());
    }

    /// <summary>
    /// Lanza la cerca quan s'aprieta Enter al textbox de filtre d'objecte.
    /// </summary>
    /// <param name="sender">Control origen.</param>
    /// <param name="e">Dades de l'esdeveniment de teclat.</param>
    private void OnAdvNameFilterKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        OnSearchClick(this, new RoutedEventArgs());
        // Marking the key as handled stops Enter from reaching any other handlers.
        e.Handled = true;
    }

    /// <summary>
    /// Afegeix files seleccionades des del quadre de resultats cap al quadre de selecció.
    /// </summary>
    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        List<ObjectInfoDto> selectedResults = AdvResultsGrid.SelectedItems
            .Cast<ObjectInfoDto>()
            .ToList();
        if (selectedResults.Count == 0)
        {
            return;
        }

        // Membership is checked by Id only. New items start as AdvanceStatus.None, and items
        // already in the list keep their status.
        var existing = new HashSet<Guid>(_selected.Select(x => x.Id));
        foreach (ObjectInfoDto item in selectedResults)
        {
            if (existing.Contains(item.Id))
            {
                continue;
            }

            _selected.Add(new AdvanceItem
            {
                Id = item.Id,
                Name = item.Name,
                CurrentStatus = AdvanceStatus.None,
            });
        }
    }

    /// <summary>
    /// Elimina els elements seleccionats del quadre de seleccionats.
    /// </summary>
    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing items from _selected changes the grid's
        // SelectedItems during the loop.
        List<AdvanceItem> selected = AdvSelectedGrid.SelectedItems
            .Cast<AdvanceItem>()
            .ToList();
        if (selected.Count == 0)
        {
            return;
        }

        foreach (AdvanceItem item in selected)
        {
            _selected.Remove(item);
        }
    }

    /// <summary>
    /// Tanca acceptant i confirma la selecció al DialogResult.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // DialogResult can only be set on a window opened with ShowDialog; on any other window it
        // throws InvalidOperationException.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Tanca sense acceptar canvis.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Permet arrossegar la finestra des de la seva capçalera.
    /// </summary>
    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException unless the left button is pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Normalitza un filtre eliminant espais i valors buits.
    /// </summary>
    /// <param name="value">Text original del filtre.</param>
    /// <returns>Valor normalitzat o cadena buida si no té contingut.</returns>
    private static string NormalizeFilter(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Actualitza el ressaltat quan canvia la selecció del quadre de resultats.
    /// </summary>
    /// <param name="sender">Font de l'esdeveniment.</param>
    /// <param name="e">Dades de l'esdeveniment de canvi de selecció de cel·les.</param>
    private void OnAdvResultsGridSelectedCellsChanged(
        object sender,
        SelectedCellsChangedEventArgs e)
    {
        List<Guid> selectedIds = GetSelectedResultIds();
        UpdateResultHighlights(selectedIds);
    }

    /// <summary>
    /// Selecciona i destaca als viewports els objectes escollits amb doble clic al quadre de resultats.
    /// </summary>
    /// <param name="sender">Font de l'esdeveniment.</param>
    /// <param name="e">Dades de l'esdeveniment de doble clic del ratoli.</param>
    private void OnAdvResultsGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on headers or on empty grid space are ignored. Only a double-click inside
        // a cell selects objects.
        if (FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject) is null)
        {
            return;
        }

        List<Guid> selectedIds = GetSelectedResultIds();
        if (selectedIds.Count == 0)
        {
            return;
        }

        SelectObjectsByIds(selectedIds);
    }

    /// <summary>
    /// Treu el ressaltat quan es tanca la finestra d'avanç.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Highlights are cleared and the conduit disabled before the redraw, so the viewports
        // repaint without them.
        _highlightConduit.SetHighlights(Array.Empty<Guid>());
        _highlightConduit.Enabled = false;
        RhinoDoc.ActiveDoc?.Views.Redraw();
        base.OnClosed(e);
    }

    /// <summary>
    /// Aplica el ressaltat de resultats segons els identificadors seleccionats.
    /// </summary>
    /// <param name="ids">Identificadors a ressaltar.</param>
    private void UpdateResultHighlights(IReadOnlyCollection<Guid> ids)
    {
        _highlightConduit.SetHighlights(ids);
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>
    /// Selecciona a Rhino els objectes corresponents als identificadors rebuts i els ressalta.
    /// </summary>
    /// <param name="ids">Identificadors dels objectes a seleccionar.</param>
    private static void SelectObjectsByIds(IEnumerable<Guid> ids)
    {
        RhinoDoc? currentDocument = RhinoDoc.ActiveDoc;
        if (currentDocument is null)
        {
            return;
        }

        // This replaces Rhino's current selection instead of adding to it. Ids with no matching
        // object in the document are skipped.
        currentDocument.Objects.UnselectAll();
        foreach (Guid id in ids)
        {
            RhinoObject? rhinoObject = currentDocument.Objects.FindId(id);
            rhinoObject?.Select(true);
        }

        currentDocument.Views.Redraw();
    }

    /// <summary>
    /// Obté els identificadors dels objectes seleccionats al quadre de resultats.
    /// </summary>
    /// <returns>Llista d'identificadors únics seleccionats.</returns>
    private List<Guid> GetSelectedResultIds()
    {
        // Rows are gathered from both SelectedItems and SelectedCells, so selection works whether
        // the grid selects whole rows or single cells. The set keeps a row that appears in both
        // lists only once.
        var ids = new HashSet<Guid>();

        foreach (object item in AdvResultsGrid.SelectedItems)
        {
            if (item is ObjectInfoDto selected)
            {
                ids.Add(selected.Id);
            }
        }

        foreach (DataGridCellInfo cell in AdvResultsGrid.SelectedCells)
        {
            if (cell.Item is ObjectInfoDto selected)
            {
                ids.Add(selected.Id);
            }
        }

        return ids.ToList();
    }

    /// <summary>
    /// Cerca un element pare de tipus donat des d'un element descendent.
    /// </summary>
    /// <typeparam name="T">Tipus de control pare a localitzar.</typeparam>
    /// <param name="child">Element font de la cerca.</param>
    /// <returns>Primer pare del tipus indicat o <c>null</c> si no existeix.</returns>
    private static T? FindParentControl<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T typed)
            {
                return typed;
            }

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Aplica els colors de la paleta Rhino a tots els controls de la finestra.
    /// </summary>
    private void ApplyRhinoTheme()
    {
        Color panelBg = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        const int opaqueAlpha = 255;
        Color panelFg;
        Color controlBg;
        Color controlFg;
        Color controlBorder;
        Color gridLine;
        Color headerBg;
        Color headerFg;
        Color selBg;
        Color selFg;
        Color btnBg;
        Color btnFg;
        Color btnBorder;
        Color comboFg;

        // Only the panel background decides between the two palettes. The dark branch uses fixed
        // values, and the light branch reads its colours from Rhino's appearance settings.
        if (IsDarkColor(panelBg))
        {
            panelFg = Color.FromArgb(opaqueAlpha, 224, 224, 224);
            controlBg = Color.FromArgb(opaqueAlpha, 58, 58, 58);
            controlFg = Color.FromArgb(opaqueAlpha, 232, 232, 232);
            controlBorder = Color.FromArgb(opaqueAlpha, 58, 58, 58);
            gridLine = Color.FromArgb(opaqueAlpha, 43, 43, 43);
            headerBg = Color.FromArgb(opaqueAlpha, 51, 51, 51);
            headerFg = panelFg;
            selBg = Color.FromArgb(opaqueAlpha, 74, 106, 138);
            selFg = Color.FromArgb(opaqueAlpha, 255, 255, 255);
            btnBg = Color.FromArgb(opaqueAlpha, 58, 58, 58);
            btnFg = panelFg;
            btnBorder = controlBorder;
            comboFg = panelFg;
        }
        else
        {
            Color lightPanelFg = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            Color lightControlBg = AppearanceSettings.GetPaintColor((PaintColor)20);
            Color lightControlBorder = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);
            Color lightGridLine = AppearanceSettings.GetPaintColor((PaintColor)21);
            Color lightHeaderBg = AppearanceSettings.GetPaintColor((PaintColor)23);
            Color lightSelBg = AppearanceSettings.GetPaintColor(PaintColor.ActiveCaption);
            Color lightBtnBg = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
            Color lightBtnBorder = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);

            panelFg = lightPanelFg;
            controlBg = lightControlBg;
            controlFg = lightPanelFg;
            controlBorder = lightControlBorder;
            gridLine = lightGridLine;
            headerBg = lightHeaderBg;
            headerFg = lightPanelFg;
            selBg = lightSelBg;
            selFg = GetContrastingColor(lightSelBg);
            btnBg = lightBtnBg;
            btnFg = Color.Black;
            btnBorder = lightBtnBorder;
            // This keeps 20% of each channel of the panel text colour, so (100,100,100) becomes
            // (20,20,20).
            comboFg = DarkenColor(lightPanelFg, 0.2);
        }

        SetBrushResource("PanelBackgroundBrush", panelBg);
        SetBrushResource("PanelForegroundBrush", panelFg);
        SetBrushResource("ControlBackgroundBrush", controlBg);
        SetBrushResource("ControlForegroundBrush", controlFg);
        SetBrushResource("ControlBorderBrush", controlBorder);
        SetBrushResource("GridLineBrush", gridLine);
        SetBrushResource("HeaderBackgroundBrush", headerBg);
        SetBrushResource("HeaderForegroundBrush", headerFg);
        SetBrushResource("SelectionBrush", selBg);
        SetBrushResource("SelectionTextBrush", selFg);
        SetBrushResource("ButtonBackgroundBrush", btnBg);
        SetBrushResource("ButtonForegroundBrush", btnFg);
        SetBrushResource("ButtonBorderBrush", btnBorder);
        SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(opaqueAlpha, 0, 120, 215));
        SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(opaqueAlpha, 255, 255, 255));
        SetBrushResource("ComboBoxItemForegroundBrush", comboFg);
    }

    /// <summary>
    /// Oscurisa un color multiplicant les components RGB per una proporció.
    /// </summary>
    /// <param name="color">Color original.</param>
    /// <param name="factor">Factor d'oscurisació entre 0 i 1.</param>
    /// <returns>Color oscurit amb la mateixa opacitat.</returns>
    private static Color DarkenColor(Color color, double factor)
    {
        // Clamping keeps every channel within 0..255, because Color.FromArgb throws
        // ArgumentException outside that range. The factor is the share of each channel that is
        // kept, so a factor of 0.2 turns (200,200,200) into (40,40,40).
        factor = Math.Max(0, Math.Min(1, factor));
        int r = (int)Math.Round(color.R * factor);
        int g = (int)Math.Round(color.G * factor);
        int b = (int)Math.Round(color.B * factor);
        return Color.FromArgb(color.A, r, g, b);
    }

    /// <summary>
    /// Determina si un color cal considerar fosc segons la seva lluminositat relativa.
    /// </summary>
    /// <param name="color">Color a avaluar.</param>
    /// <returns><c>true</c> si el color és considerat fosc; altrament <c>false</c>.</returns>
    private static bool IsDarkColor(Color color)
    {
        // Uses the Rec. 709 luma weights, which sum to 1, so the result runs from 0 to 1. Mid grey
        // (128,128,128) gives about 0.50 and counts as light; (100,100,100) gives about 0.39 and
        // counts as dark. The cut-off at 0.45 falls near grey 115.
        double luminance = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255.0;
        return luminance < 0.45;
    }

    /// <summary>
    /// Determina un color de contrast apropiat segons la lluminositat de fons.
    /// </summary>
    /// <param name="background">Color de fons.</param>
    /// <returns>Negre si el fons és clar, blanc si és fosc.</returns>
    private static Color GetContrastingColor(Color background)
    {
        double luminance = ((0.2126 * background.R) + (0.7152 * background.G) + (0.0722 * background.B)) / 255.0;
        // This threshold is 0.6, not the 0.45 used for dark panels, so backgrounds between the two
        // get white text. For example, (0,120,215) gives about 0.40, so the text is white.
        return luminance > 0.6
            ? Color.Black
            : Color.White;
    }

    /// <summary>
    /// Defineix una brotxa sòlida als recursos de la finestra.
    /// </summary>
    /// <param name="key">Clau de recurs.</param>
    /// <param name="color">Color a aplicar.</param>
    private void SetBrushResource(string key, Color color)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
            color.A,
            color.R,
            color.G,
            color.B));
        // A frozen brush cannot be changed and can be shared across threads without change
        // tracking.
        brush.Freeze();
        // Assigning by key replaces any earlier brush with the same key.
        Resources[key] = brush;
    }

    /// <summary>
    /// Opcio de tipus de objecte disponible
    /// al dropdown de filtre de cerca.
    /// </summary>
    private sealed record ObjectTypeOption(string Label, ObjectType? Type);

    /// <summary>
    /// Opcio de capa disponible al dropdown de filtre de cerca.
    /// </summary>
    private sealed record LayerOption(string Label, string? Path);
}
