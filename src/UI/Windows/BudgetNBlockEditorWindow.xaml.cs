/*
 * Modal WPF window, hosted in Rhino, that edits one budget PDF block. The constructor first themes
 * the window from Rhino's panel colors. It then copies the block's appearance into the controls,
 * shows only the panels that fit the block's Kind, fills them from the block, and starts a
 * background fetch of cloud form templates. Most panels live only in their controls until
 * OnApplyClick writes them back, appearance first, and closes with DialogResult true. The
 * Formulario panel differs: grid-size changes, widget drag and drop, inline widget text and
 * template loads change EditedBlock.FormLayout at once. After each such change BuildFormPreview
 * redraws the grid of tagged cells and widget views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Rhino;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.UI.Adorners;
using NorviLin.UI.Panels;
using Cloud = NorviLin.Core.Services.Cloud;

namespace NorviLin.UI.Windows;

public partial class BudgetNBlockEditorWindow : Window
{
    /// <summary>
    /// Custom drag-and-drop data format name. GetExternalFormWidgetType reads a widget type string
    /// under this name from drags that did not start in this window's palette or preview.
    /// </summary>
    private const string FormWidgetFormat = "NorviLin.PresupuestoN.FormWidget";

    public BudgetNBlockEditorWindow(ApuPanel.BudgetNBlockVm block)
    {
        // InitializeComponent must run first: ApplyRhinoTheme writes into Resources, and every
        // later step reads or fills named controls that the XAML creates.
        InitializeComponent();
        ApplyRhinoTheme();
        // A null block is replaced by a new Formulario block, so EditedBlock is never null for the
        // rest of the window's life.
        EditedBlock = block ?? new ApuPanel.BudgetNBlockVm(CosteoPdfSectionKind.Formulario);
        // Binding against the window itself lets XAML bind directly to EditedBlock.
        DataContext = this;
        // Fills the font picker with the source names of the installed system font families,
        // sorted alphabetically without regard to case under the current culture.
        AppearanceFontFamilyComboBox.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies
            .Select(font => font.Source)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Appearance is loaded before RefreshVisibility, and LoadAppearanceIntoEditor assigns a
        // default Appearance when the block has none. The per-kind loaders and OnApplyClick can
        // then rely on it.
        LoadAppearanceIntoEditor();
        RefreshVisibility();
        // Fire-and-forget: the result is discarded and LoadCloudFormTemplatesAsync catches its own
        // exceptions. The window opens without waiting for the network, and the template list
        // refreshes again when the fetch completes.
        _ = LoadCloudFormTemplatesAsync();
    }

    /// <summary>
    /// The block being edited. Appearance, table and overrides are written back only in
    /// OnApplyClick, but FormLayout and its widgets are mutated directly while the user works in
    /// the form panel.
    /// </summary>
    public ApuPanel.BudgetNBlockVm EditedBlock { get; }
    /// <summary>
    /// Screen-relative mouse position at the press that may start a drag. It is shared by palette
    /// drags and widget moves and compared against the system minimum drag distance.
    /// </summary>
    private Point _formDragStartPoint;
    /// <summary>
    /// Widget type armed by a mouse press on a palette button. It is cleared as soon as a drag
    /// starts, so one press starts at most one drag.
    /// </summary>
    private string? _formPaletteType;
    /// <summary>
    /// Widget whose preview panel was pressed. Its PreviewMouseMove handler only starts a move when
    /// this still refers to that same widget object.
    /// </summary>
    private BudgetNFormWidgetState? _formDraggedWidget;
    /// <summary>
    /// Cell Border currently highlighted under the drag. OnFormPreviewDrop prefers it over
    /// recomputing the cell from the drop point.
    /// </summary>
    private Border? _formDropCell;
    /// <summary>
    /// Adorner layer and ghost adorner used during a drag. Both are set in BeginFormWidgetDrag and
    /// reset to null in EndFormWidgetDrag.
    /// </summary>
    private AdornerLayer? _formWidgetAdornerLayer;
    private FormWidgetDragAdorner? _formWidgetAdorner;
    /// <summary>
    /// Cache of templates fetched from the cloud. It is merged with local templates in
    /// RefreshFormTemplateList, where local entries win on a name clash.
    /// </summary>
    private readonly List<BudgetNFormTemplate> _cloudFormTemplates = new();
    /// <summary>
    /// Id of a logo chosen from the cloud asset library. It is emptied when a local file is
    /// browsed, so LogoPath and LogoAssetId are not saved pointing at different images.
    /// </summary>
    private string _selectedLogoAssetId = string.Empty;
    /// <summary>
    /// True while LoadFormLayoutIntoEditor writes the structure text boxes. It makes
    /// OnFormStructureChanged ignore those TextChanged events.
    /// </summary>
    private bool _loadingFormLayout;

    private void ApplyRhinoTheme()
    {
        // The brightness of Rhino's panel background picks the palette. The light branch takes
        // most brushes from Rhino paint colors, while the dark branch uses fixed greys. Both use
        // the same blue active-button brush with white text.
        var panelBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground);
        var isDarkTheme = IsDarkColor(panelBackground);
        // Example: a panel background of (240, 240, 240) gives a brightness of 240, which is not
        // below 128, so it takes this light branch. A background of (40, 40, 40) gives 40 and
        // takes the dark branch.
        if (!isDarkTheme)
        {
            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled));
            SetBrushResource("PanelMutedForegroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled));
            SetBrushResource("SurfaceBackgroundBrush", panelBackground);
            SetBrushResource("SurfaceBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalBorder));
            SetBrushResource("HeaderBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor((Rhino.ApplicationSettings.PaintColor)23));
            SetBrushResource("InputBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground));
            SetBrushResource("InputBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalBorder));
            SetBrushResource("ButtonBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalStart));
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
            SetBrushResource("ButtonBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalBorder));
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }
        else
        {
            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
            SetBrushResource("PanelMutedForegroundBrush", System.Drawing.Color.FromArgb(255, 170, 170, 170));
            SetBrushResource("SurfaceBackgroundBrush", panelBackground);
            SetBrushResource("SurfaceBorderBrush", System.Drawing.Color.FromArgb(255, 72, 72, 72));
            SetBrushResource("HeaderBackgroundBrush", System.Drawing.Color.FromArgb(255, 40, 40, 40));
            SetBrushResource("InputBackgroundBrush", System.Drawing.Color.FromArgb(255, 42, 42, 42));
            SetBrushResource("InputBorderBrush", System.Drawing.Color.FromArgb(255, 78, 78, 78));
            SetBrushResource("ButtonBackgroundBrush", System.Drawing.Color.FromArgb(255, 58, 58, 58));
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
            SetBrushResource("ButtonBorderBrush", System.Drawing.Color.FromArgb(255, 72, 72, 72));
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }
    }

    /// <summary>
    /// Exactly one of the four main option panels is shown. The three Kinds with a dedicated panel
    /// are excluded from isSimpleSection, so every other Kind falls through to SimpleOptionsPanel.
    /// </summary>
    private void RefreshVisibility()
    {
        // Color de acento: sólo en el encabezado
        AppearanceAccentSettingPanel.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Encabezado ? Visibility.Visible : Visibility.Collapsed;

        // === FORMULARIO: panel dedicado con tabla dinámica ===
        FormularioOptionsPanel.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Formulario ? Visibility.Visible : Visibility.Collapsed;

        // === TABLA: panel dedicado con todas las opciones ===
        TablaOptionsPanel.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Tabla ? Visibility.Visible : Visibility.Collapsed;

        // === TEXTO/RECUADRO: panel dedicado ===
        TextoOptionsPanel.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Texto ? Visibility.Visible : Visibility.Collapsed;

        // === SIMPLE (secciones, encabezado, pie, totales): panel simple ===
        bool isSimpleSection = EditedBlock.Kind != CosteoPdfSectionKind.Formulario
            && EditedBlock.Kind != CosteoPdfSectionKind.Tabla
            && EditedBlock.Kind != CosteoPdfSectionKind.Texto;
        // Inside the simple panel, each Kind shows its own field group. Entregas and FormaPago
        // share the commercial text group.
        SimpleOptionsPanel.Visibility = isSimpleSection ? Visibility.Visible : Visibility.Collapsed;

        // Campos especificos del panel simple
        HeaderEditorFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Encabezado ? Visibility.Visible : Visibility.Collapsed;
        FooterEditorFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.PiePagina ? Visibility.Visible : Visibility.Collapsed;
        SectionEditorFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Seccion ? Visibility.Visible : Visibility.Collapsed;
        TotalsEditorFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Totales ? Visibility.Visible : Visibility.Collapsed;
        CommercialTextEditorFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Entregas
            || EditedBlock.Kind == CosteoPdfSectionKind.FormaPago
            ? Visibility.Visible : Visibility.Collapsed;
        BankEditorFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.DatosBancarios ? Visibility.Visible : Visibility.Collapsed;
        SignatureEditorFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Firma ? Visibility.Visible : Visibility.Collapsed;
        // The shared show-title and compact-spacing options appear for these five Kinds only.
        // OnApplyClick writes ShowTitle and CompactSpacing for the same five.
        SimplePresentationFields.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.Totales
            || EditedBlock.Kind == CosteoPdfSectionKind.Entregas
            || EditedBlock.Kind == CosteoPdfSectionKind.FormaPago
            || EditedBlock.Kind == CosteoPdfSectionKind.DatosBancarios
            || EditedBlock.Kind == CosteoPdfSectionKind.Firma
            ? Visibility.Visible : Visibility.Collapsed;

        // === Cargar datos de cada panel ===
        if (EditedBlock.Kind == CosteoPdfSectionKind.Formulario)
        {
            // Each loader below fills only the controls of the panel just made visible.
            LoadFormLayoutIntoEditor();
        }

        if (EditedBlock.Kind == CosteoPdfSectionKind.Tabla)
        {
            LoadTableLayoutIntoEditor();
        }

        // Header and footer share one loader because both read from DocumentOverrides. Each Kind
        // only sees its own field group.
        if (EditedBlock.Kind == CosteoPdfSectionKind.Encabezado || EditedBlock.Kind == CosteoPdfSectionKind.PiePagina)
        {
            LoadHeaderFooterIntoEditor();
        }

        if (EditedBlock.Kind == CosteoPdfSectionKind.Seccion)
        {
            LoadSectionIntoEditor();
        }

        if (EditedBlock.Kind == CosteoPdfSectionKind.Texto)
        {
            TextDefaultContentTextBox.Text = ReadSetting(EditedBlock.DocumentOverrides, "DefaultContent", string.Empty);
        }

        // Runs for every Kind and fills hidden commercial, bank and signature controls too. It
        // also sets the visibility of the validity checkbox, which only FormaPago shows.
        LoadCommercialIntoEditor();
    }

    // --- Apariencia ---

    private void LoadAppearanceIntoEditor()
    {
        // A missing Appearance is created and stored back on the block, so
        // SaveAppearanceFromEditor and the Seccion branch of OnApplyClick always find one.
        var appearance = EditedBlock.Appearance ?? new BudgetNModuleAppearanceState(); EditedBlock.Appearance = appearance;
        AppearanceFontFamilyComboBox.Text = appearance.FontFamily ?? string.Empty;
        // A font size of 0 is shown as an empty box. SaveAppearanceFromEditor turns an empty box
        // back into 0, so unset sizes round-trip as "unset". Numbers are formatted with the
        // current culture, the same culture that ParseDouble reads them back with.
        AppearanceFontSizeTextBox.Text = appearance.FontSize > 0 ? appearance.FontSize.ToString("0.##") : string.Empty;
        AppearanceTitleFontSizeTextBox.Text = appearance.TitleFontSize > 0 ? appearance.TitleFontSize.ToString("0.##") : string.Empty;
        AppearanceBoldCheckBox.IsChecked = appearance.Bold;
        AppearanceItalicCheckBox.IsChecked = appearance.Italic;
        // An empty or whitespace alignment is shown as "Left", the same default that
        // SaveAppearanceFromEditor writes when nothing is selected.
        AppearanceAlignmentComboBox.SelectedValue = string.IsNullOrWhiteSpace(appearance.Alignment) ? "Left" : appearance.Alignment;
        AppearanceForegroundTextBox.Text = appearance.Foreground;
        AppearanceTitleForegroundTextBox.Text = appearance.TitleForeground;
        AppearanceAccentTextBox.Text = appearance.AccentColor;
        AppearanceBackgroundTextBox.Text = appearance.Background;
        AppearanceBorderColorTextBox.Text = appearance.BorderColor;
        AppearanceBorderWidthTextBox.Text = appearance.BorderWidth.ToString("0.##");
        AppearanceCornerRadiusTextBox.Text = appearance.CornerRadius.ToString("0.##");
        AppearancePaddingTextBox.Text = appearance.Padding.ToString("0.##");
        AppearanceMarginTopTextBox.Text = appearance.MarginTop.ToString("0.##");
        AppearanceMarginBottomTextBox.Text = appearance.MarginBottom.ToString("0.##");
        AppearanceLineHeightTextBox.Text = appearance.LineHeight.ToString("0.##");
        // Keep-together and page-break-before belong to SectionLayout, not Appearance, but they
        // are edited in the common controls for every Kind.
        CommonKeepTogetherCheckBox.IsChecked = EditedBlock.SectionLayout.KeepTogether;
        CommonPageBreakBeforeCheckBox.IsChecked = EditedBlock.SectionLayout.PageBreakBefore;
    }

    private void SaveAppearanceFromEditor()
    {
        var appearance = EditedBlock.Appearance ?? new BudgetNModuleAppearanceState(); EditedBlock.Appearance = appearance;
        appearance.FontFamily = (AppearanceFontFamilyComboBox.Text ?? string.Empty).Trim();
        // Each number is parsed with a fallback and then clamped. For example, a font size of "90"
        // becomes 72, and empty or unparsable text becomes 0.
        appearance.FontSize = Math.Clamp(ParseDouble(AppearanceFontSizeTextBox.Text, 0), 0, 72);
        // Unlike FontSize, unparsable title-size text keeps the current TitleFontSize rather than
        // dropping to 0.
        appearance.TitleFontSize = Math.Clamp(ParseDouble(AppearanceTitleFontSizeTextBox.Text, appearance.TitleFontSize), 0, 72);
        appearance.Bold = AppearanceBoldCheckBox.IsChecked == true;
        appearance.Italic = AppearanceItalicCheckBox.IsChecked == true;
        // Stores the selected value as a string. A missing selection, or a value that is not a
        // string, is saved as "Left".
        appearance.Alignment = AppearanceAlignmentComboBox.SelectedValue as string ?? "Left";
        // Colors must be text that the WPF ColorConverter accepts. Anything else is replaced by
        // the default given here. For example, "notacolor" becomes "#555555".
        appearance.Foreground = NormalizeColor(AppearanceForegroundTextBox.Text, "#555555");
        appearance.TitleForeground = NormalizeColor(AppearanceTitleForegroundTextBox.Text, "#666666");
        // The accent color is optional: blank or invalid text is stored as an empty string rather
        // than replaced with a default color.
        appearance.AccentColor = NormalizeOptionalColor(AppearanceAccentTextBox.Text);
        appearance.Background = NormalizeColor(AppearanceBackgroundTextBox.Text, "#FFFFFF");
        appearance.BorderColor = NormalizeColor(AppearanceBorderColorTextBox.Text, "#D0D0D0");
        appearance.BorderWidth = Math.Clamp(ParseDouble(AppearanceBorderWidthTextBox.Text, 0), 0, 8);
        appearance.CornerRadius = Math.Clamp(ParseDouble(AppearanceCornerRadiusTextBox.Text, 0), 0, 48);
        appearance.Padding = Math.Clamp(ParseDouble(AppearancePaddingTextBox.Text, 0), 0, 72);
        appearance.MarginTop = Math.Clamp(ParseDouble(AppearanceMarginTopTextBox.Text, 0), 0, 144);
        appearance.MarginBottom = Math.Clamp(ParseDouble(AppearanceMarginBottomTextBox.Text, 0), 0, 144);
        // Line height falls back to 1.2 and stays within 0.8 to 3.0. For example, "5" becomes 3.0
        // and "0.5" becomes 0.8.
        appearance.LineHeight = Math.Clamp(ParseDouble(AppearanceLineHeightTextBox.Text, 1.2), 0.8, 3.0);
        EditedBlock.SectionLayout.KeepTogether = CommonKeepTogetherCheckBox.IsChecked == true;
        EditedBlock.SectionLayout.PageBreakBefore = CommonPageBreakBeforeCheckBox.IsChecked == true;
    }

    // --- Seccion ---

    private void LoadSectionIntoEditor()
    {
        // Fills the section-only controls. When applying, OnApplyClick takes Padding, Background
        // and BorderColor from the appearance controls and keep-together/page-break from the
        // common checkboxes, not from the matching section boxes filled here.
        var layout = EditedBlock.SectionLayout;
        SectionColumnsTextBox.Text = layout.Columns.ToString();
        SectionGapTextBox.Text = layout.Gap.ToString("0.##");
        SectionPaddingTextBox.Text = layout.Padding.ToString("0.##");
        SectionBackgroundTextBox.Text = layout.Background;
        SectionBorderColorTextBox.Text = layout.BorderColor;
        SectionShowTitleCheckBox.IsChecked = layout.ShowTitle;
        SectionKeepTogetherCheckBox.IsChecked = layout.KeepTogether;
        SectionPageBreakBeforeCheckBox.IsChecked = layout.PageBreakBefore;
    }

    // --- Encabezado / Pie ---

    private void LoadHeaderFooterIntoEditor()
    {
        // All header and footer values live as strings in DocumentOverrides. Missing flags default
        // to true and missing texts to empty strings.
        Dictionary<string, string> overrides = EditedBlock.DocumentOverrides;

        HeaderShowCompanyCheckBox.IsChecked = ReadSetting(overrides, "ShowCompanyInfo", true);
        HeaderShowQuoteCheckBox.IsChecked = ReadSetting(overrides, "ShowQuoteBox", true);
        HeaderShowDateCheckBox.IsChecked = ReadSetting(overrides, "ShowEmissionDate", true);
        HeaderCompanyNameTextBox.Text = ReadSetting(overrides, "DefaultCompanyName", string.Empty);
        HeaderCompanyRutTextBox.Text = ReadSetting(overrides, "DefaultCompanyRut", string.Empty);
        HeaderCompanyAddressTextBox.Text = ReadSetting(overrides, "DefaultCompanyAddress", string.Empty);
        HeaderCompanyContactTextBox.Text = ReadSetting(overrides, "DefaultCompanyContact", string.Empty);
        HeaderCompanyWebsiteTextBox.Text = ReadSetting(overrides, "DefaultCompanyWebsite", string.Empty);
        HeaderQuoteTitleTextBox.Text = ReadSetting(overrides, "DefaultQuoteTitle", string.Empty);
        HeaderQuoteNumberTextBox.Text = ReadSetting(overrides, "DefaultQuoteNumber", string.Empty);
        HeaderEmissionDateTextBox.Text = ReadSetting(overrides, "DefaultEmissionDate", string.Empty);
        HeaderLogoPathTextBox.Text = ReadSetting(overrides, "LogoPath", string.Empty);
        // The asset id is not shown in any control. It is kept in a field so OnApplyClick can
        // write it back unchanged unless a new logo is chosen.
        _selectedLogoAssetId = ReadSetting(overrides, "LogoAssetId", string.Empty);
        HeaderQrTextBox.Text = ReadSetting(overrides, "QrValue", string.Empty);
        FooterShowWebsiteCheckBox.IsChecked = ReadSetting(overrides, "ShowWebsite", true);
        FooterShowPageNumbersCheckBox.IsChecked = ReadSetting(overrides, "ShowPageNumbers", true);
        FooterTextBox.Text = ReadSetting(overrides, "DefaultFooterText", string.Empty);
    }

    // --- Tabla ---

    private void LoadTableLayoutIntoEditor()
    {
        // Copies the table layout into the controls field by field. OnApplyClick reverses this
        // mapping for the Tabla Kind.
        var layout = EditedBlock.TableLayout;
        TableDataSourceComboBox.SelectedValue = layout.DataSource;
        TableLiveSourceCheckBox.IsChecked = layout.LiveSource;
        TableShowItemCheckBox.IsChecked = layout.ShowItem;
        TableShowOriginCheckBox.IsChecked = layout.ShowOrigin;
        TableShowPieceCheckBox.IsChecked = layout.ShowPiece;
        TableShowUnitWeightCheckBox.IsChecked = layout.ShowUnitWeight;
        TableShowQuantityCheckBox.IsChecked = layout.ShowQuantity;
        TableShowUnitPriceCheckBox.IsChecked = layout.ShowUnitPrice;
        TableShowWeightCheckBox.IsChecked = layout.ShowWeight;
        TableShowVolumeCheckBox.IsChecked = layout.ShowVolume;
        TableShowDiscountCheckBox.IsChecked = layout.ShowDiscount;
        TableShowTotalCheckBox.IsChecked = layout.ShowTotal;
        TableShowSummaryCheckBox.IsChecked = layout.ShowSummary;
        TableDiscountPercentageCheckBox.IsChecked = layout.DiscountAsPercentage;
        TableRepeatHeaderCheckBox.IsChecked = layout.RepeatHeaderOnEachPage;
        TableDescriptionHeaderTextBox.Text = layout.DescriptionHeader;
        TableUnitWeightHeaderTextBox.Text = layout.UnitWeightHeader;
        TableWeightHeaderTextBox.Text = layout.WeightHeader;
        TableQuantityHeaderTextBox.Text = layout.QuantityHeader;
        TableUnitPriceHeaderTextBox.Text = layout.UnitPriceHeader;
        TableDiscountHeaderTextBox.Text = layout.DiscountHeader;
        TableTotalHeaderTextBox.Text = layout.TotalHeader;
        TableHeaderBackgroundTextBox.Text = layout.HeaderBackground;
        TableHeaderForegroundTextBox.Text = layout.HeaderForeground;
    }

    private void LoadCommercialIntoEditor()
    {
        Dictionary<string, string> overrides = EditedBlock.DocumentOverrides;
        TotalsShowUfCheckBox.IsChecked = ReadSetting(overrides, "ShowUf", true);
        TotalsShowSubtotalCheckBox.IsChecked = ReadSetting(overrides, "ShowSubtotal", true);
        TotalsShowIvaCheckBox.IsChecked = ReadSetting(overrides, "ShowIva", true);
        TotalsShowTotalCheckBox.IsChecked = ReadSetting(overrides, "ShowTotal", true);
        // The validity checkbox sits in the shared commercial group but is visible only for
        // FormaPago. OnApplyClick writes IncludeValidity only for that Kind.
        CommercialValidityCheckBox.Visibility = EditedBlock.Kind == CosteoPdfSectionKind.FormaPago ? Visibility.Visible : Visibility.Collapsed;
        CommercialValidityCheckBox.IsChecked = ReadSetting(overrides, "IncludeValidity", true);
        // The same content box edits a different override key for each Kind. Both the label text
        // and the key change, and OnApplyClick uses the same key per Kind.
        if (EditedBlock.Kind == CosteoPdfSectionKind.Entregas)
        {
            CommercialContentLabel.Text = "Condiciones de entrega predeterminadas";
            CommercialContentTextBox.Text = ReadSetting(overrides, "DefaultDeliveriesText", string.Empty);
        }
        else if (EditedBlock.Kind == CosteoPdfSectionKind.FormaPago)
        {
            CommercialContentLabel.Text = "Forma de pago predeterminada";
            CommercialContentTextBox.Text = ReadSetting(overrides, "DefaultPaymentTermsText", string.Empty);
        }
        BankCompanyTextBox.Text = ReadSetting(overrides, "DefaultBankCompany", string.Empty);
        BankRutTextBox.Text = ReadSetting(overrides, "DefaultBankRut", string.Empty);
        BankAccountTypeTextBox.Text = ReadSetting(overrides, "DefaultBankAccountType", string.Empty);
        BankNameTextBox.Text = ReadSetting(overrides, "DefaultBankName", string.Empty);
        BankAccountNumberTextBox.Text = ReadSetting(overrides, "DefaultBankAccountNumber", string.Empty);
        SignatureNameTextBox.Text = ReadSetting(overrides, "DefaultSignatureName", string.Empty);
        SignatureTitleTextBox.Text = ReadSetting(overrides, "DefaultSignatureTitle", string.Empty);
        SignatureCompanyTextBox.Text = ReadSetting(overrides, "DefaultSignatureCompany", string.Empty);
        // When no ShowTitle override exists, titles default to shown for every Kind except Totales
        // and Firma.
        SimpleShowTitleCheckBox.IsChecked = ReadSetting(overrides, "ShowTitle", EditedBlock.Kind != CosteoPdfSectionKind.Totales && EditedBlock.Kind != CosteoPdfSectionKind.Firma);
        SimpleCompactSpacingCheckBox.IsChecked = ReadSetting(overrides, "CompactSpacing", false);
    }

    // --- Formulario ---

    private void LoadFormLayoutIntoEditor()
    {
        // A null FormLayout gets a default layout for display only. It is not stored on the block,
        // and BuildFormPreview then draws nothing.
        var layout = EditedBlock.FormLayout ?? new BudgetNFormLayoutState();
        // Setting the text boxes fires TextChanged. The flag keeps OnFormStructureChanged from
        // writing half-loaded values back, such as new Rows with the old Columns text.
        _loadingFormLayout = true;
        FormRowsTextBox.Text = layout.Rows.ToString();
        FormColumnsTextBox.Text = layout.Columns.ToString();
        FormCellHeightTextBox.Text = layout.CellHeight.ToString("0.##");
        FormCellGapTextBox.Text = layout.CellGap.ToString("0.##");
        FormPaddingTextBox.Text = layout.Padding.ToString("0.##");
        _loadingFormLayout = false;
        // The template list and preview are rebuilt after the flag is cleared. BuildFormPreview
        // reads EditedBlock.FormLayout directly, not the text boxes.
        RefreshFormTemplateList();
        BuildFormPreview();
    }

    private void RefreshFormTemplateList(string? selectName = null)
    {
        // Returns without work if the combo box field has not been created yet.
        if (FormTemplateComboBox is null)
        {
            return;
        }

        // Local templates come before the cloud cache, and GroupBy keeps the first of each name,
        // ignoring case. So a local "Base" hides a cloud "base". The merged list is sorted by
        // name.
        FormTemplateComboBox.ItemsSource = BudgetNFormTemplateStore.List()
            .Concat(_cloudFormTemplates)
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderBy(x => x.Name)
            .ToList();
        // After a save, the just-saved name is reselected in the rebuilt list, again matched
        // without regard to case.
        if (!string.IsNullOrWhiteSpace(selectName))
        {
            FormTemplateComboBox.SelectedItem = FormTemplateComboBox.Items.Cast<BudgetNFormTemplate>().FirstOrDefault(x => string.Equals(x.Name, selectName, StringComparison.OrdinalIgnoreCase));
        }
    }

    private async Task LoadCloudFormTemplatesAsync()
    {
        try
        {
            var session = Cloud.CalsavexCloudSettingsService.GetSession();
            // A session whose token expires within the next minute is treated like no session, so
            // no request is made with a token about to lapse.
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                return;
            }
            var templates = await new Cloud.CalsavexCloudApiClient().GetFormTemplatesAsync(Cloud.CalsavexCloudSettingsService.GetConfig(), session.AccessToken, CancellationToken.None);
            // The cache is cleared only after the request returns. A failed request leaves the
            // previous cache in place.
            _cloudFormTemplates.Clear();
            foreach (var template in templates)
            {
                // Each server record carries the template as JSON in PayloadJson. Records that
                // deserialize to null are skipped.
                var formTemplate = System.Text.Json.JsonSerializer.Deserialize<BudgetNFormTemplate>(template.PayloadJson);
                if (formTemplate is not null)
                {
                    // The server record's name and timestamp overwrite whatever the payload itself
                    // contains.
                    formTemplate.Name = template.Name;
                    formTemplate.UpdatedAt = template.UpdatedAtUtc;
                    _cloudFormTemplates.Add(formTemplate);
                }
            }
            // No ConfigureAwait(false) is used, so after the await this runs on the UI thread and
            // may touch the combo box.
            RefreshFormTemplateList();
        }
        catch
        {
            // El perfil sigue funcionando localmente aunque no haya conexión con CalsavexCloud.
        }
    }

    private async void OnSaveFormTemplateClick(object sender, RoutedEventArgs e)
    {
        // The name is trimmed before use, so "  Base  " is saved as "Base". A blank name stops
        // before anything on the block changes.
        string name = (FormTemplateNameTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            FormTemplateStatusTextBlock.Text = "Escribe un nombre para guardar el tipo de formulario.";
            return;
        }
        try
        {
            // The block and its layout take the template name as style id.
            EditedBlock.FormLayout.StyleId = name;
            // The version is bumped on each save and never drops below 1. For example, 0 becomes
            // 1, 3 becomes 4, and a negative value becomes 1.
            EditedBlock.FormLayout.StyleVersion = Math.Max(1, EditedBlock.FormLayout.StyleVersion + 1);
            EditedBlock.StyleId = name;
            EditedBlock.StyleVersion = EditedBlock.FormLayout.StyleVersion;
            // The template holds a clone of the layout, so trimming it below and later edits in
            // the window do not affect each other.
            var template = new BudgetNFormTemplate
            {
                Name = name,
                Layout = CloneFormLayout(EditedBlock.FormLayout),
                ShowLogo = EditedBlock.ShowLogo,
                ShowCompanyInfo = EditedBlock.ShowCompanyInfo,
                ShowCustomerInfo = EditedBlock.ShowCustomerInfo,
                ShowExecutiveInfo = EditedBlock.ShowExecutiveInfo,
                ShowQuoteBox = EditedBlock.ShowQuoteBox
            };
            // Only the template copy loses widgets anchored outside the grid.
            // EditedBlock.FormLayout is trimmed the same way in OnApplyClick.
            RemoveWidgetsOutsideFormGrid(template.Layout);
            string templateJson = System.Text.Json.JsonSerializer.Serialize(template);
            // The exact JSON saved locally and uploaded is also kept on the block as its style
            // snapshot.
            EditedBlock.StyleSnapshotJson = templateJson;
            // The local save happens before any network call. If the upload below fails, the local
            // template and the block changes above remain, and the catch shows the error text.
            BudgetNFormTemplateStore.Save(template);
            RefreshFormTemplateList(name);

            // Same token rule as LoadCloudFormTemplatesAsync. Without a usable session the method
            // stops after the local save and reports it.
            var session = Cloud.CalsavexCloudSettingsService.GetSession();
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                FormTemplateStatusTextBlock.Text = $"Tipo '{name}' guardado localmente. Inicia sesión en CalsavexCloudLogin para sincronizarlo con tu perfil.";
                return;
            }
            // Uploads under the same name with the JSON computed above, so local and cloud copies
            // match.
            await new Cloud.CalsavexCloudApiClient().SaveFormTemplateAsync(Cloud.CalsavexCloudSettingsService.GetConfig(), session.AccessToken, name, templateJson, CancellationToken.None);
            FormTemplateStatusTextBlock.Text = $"Tipo '{name}' guardado en tu perfil de CalsavexCloud.";
        }
        catch (Exception ex)
        {
            FormTemplateStatusTextBlock.Text = "No se pudo guardar: " + ex.Message;
        }
    }

    private void OnLoadFormTemplateClick(object sender, RoutedEventArgs e)
    {
        if (FormTemplateComboBox.SelectedItem is not BudgetNFormTemplate template)
        {
            FormTemplateStatusTextBlock.Text = "Selecciona un tipo de formulario para cargarlo.";
            return;
        }
        // The layout is cloned so later editing in the window does not change the template object
        // held by the combo box.
        EditedBlock.FormLayout = CloneFormLayout(template.Layout);
        EditedBlock.FormLayout.StyleId = template.Name;
        // Document overrides carried inside the template's layout are dropped on load.
        EditedBlock.FormLayout.DocumentOverrides.Clear();
        EditedBlock.StyleId = template.Name;
        // The version comes from the template's layout and is raised to at least 1. A template
        // saved with version 0 loads as 1.
        EditedBlock.StyleVersion = Math.Max(1, EditedBlock.FormLayout.StyleVersion);
        EditedBlock.StyleSnapshotJson = System.Text.Json.JsonSerializer.Serialize(template);
        EditedBlock.ShowLogo = template.ShowLogo;
        EditedBlock.ShowCompanyInfo = template.ShowCompanyInfo;
        EditedBlock.ShowCustomerInfo = template.ShowCustomerInfo;
        EditedBlock.ShowExecutiveInfo = template.ShowExecutiveInfo;
        EditedBlock.ShowQuoteBox = template.ShowQuoteBox;
        // Reloading the editor rewrites the structure text boxes under the loading flag and
        // redraws the preview from the new layout.
        LoadFormLayoutIntoEditor();
        FormTemplateNameTextBox.Text = template.Name;
        FormTemplateStatusTextBlock.Text = $"Tipo '{template.Name}' cargado.";
    }

    private void OnDeleteFormTemplateClick(object sender, RoutedEventArgs e)
    {
        if (FormTemplateComboBox.SelectedItem is not BudgetNFormTemplate template)
        {
            FormTemplateStatusTextBlock.Text = "Selecciona un tipo de formulario para eliminarlo.";
            return;
        }
        // The local delete is synchronous. The cloud delete runs without being awaited, and its
        // failures are swallowed inside DeleteCloudFormTemplateAsync.
        BudgetNFormTemplateStore.Delete(template.Name);
        // The list refresh that follows runs right away. A cloud entry with this name is dropped
        // from the cache only after the delete call returns.
        _ = DeleteCloudFormTemplateAsync(template.Name);
        RefreshFormTemplateList();
        FormTemplateStatusTextBlock.Text = $"Tipo '{template.Name}' eliminado.";
    }

    private async Task DeleteCloudFormTemplateAsync(string name)
    {
        try
        {
            var session = Cloud.CalsavexCloudSettingsService.GetSession();
            // Only a missing or blank token skips the call. The one-minute expiry rule used
            // elsewhere is not applied here.
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken)) return;
            await new Cloud.CalsavexCloudApiClient().DeleteFormTemplateAsync(Cloud.CalsavexCloudSettingsService.GetConfig(), session.AccessToken, name, CancellationToken.None);
            // Names are matched without regard to case, the same rule RefreshFormTemplateList uses
            // to merge names.
            _cloudFormTemplates.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // El borrado local es suficiente.
        }
    }

    /// <summary>
    /// Copies the layout into new objects with new case-insensitive dictionaries and new widget
    /// instances, so editing the copy never alters the source. Widget properties not listed here
    /// keep their defaults in the copy.
    /// </summary>
    private static BudgetNFormLayoutState CloneFormLayout(BudgetNFormLayoutState source) => new()
    {
        StyleId = source.StyleId,
        StyleVersion = source.StyleVersion,
        DocumentOverrides = new Dictionary<string, string>(source.DocumentOverrides, StringComparer.OrdinalIgnoreCase),
        Rows = source.Rows,
        Columns = source.Columns,
        CellHeight = source.CellHeight,
        CellGap = source.CellGap,
        Padding = source.Padding,
        Widgets = source.Widgets.Select(widget => new BudgetNFormWidgetState
        {
            Id = widget.Id,
            Type = widget.Type,
            Title = widget.Title,
            Row = widget.Row,
            Column = widget.Column,
            RowSpan = widget.RowSpan,
            ColumnSpan = widget.ColumnSpan,
            Settings = new Dictionary<string, string>(widget.Settings, StringComparer.OrdinalIgnoreCase)
        }).ToList()
    };

    private void OnFormStructureChanged(object sender, TextChangedEventArgs e)
    {
        // Ignored while loading, before the grid exists, or when the block is not a form.
        if (_loadingFormLayout || FormPreviewGrid is null || EditedBlock.Kind != CosteoPdfSectionKind.Formulario)
        {
            return;
        }

        BudgetNFormLayoutState layout = EditedBlock.FormLayout;
        // Unparsable text keeps the current value, and the result is clamped. For example, "abc"
        // rows keeps the old count and "25" becomes 20. Columns run 1 to 12, cell height 18 to
        // 120, gap 0 to 24 and padding 0 to 40.
        layout.Rows = Math.Clamp(ParseInt(FormRowsTextBox.Text, layout.Rows), 1, 20);
        layout.Columns = Math.Clamp(ParseInt(FormColumnsTextBox.Text, layout.Columns), 1, 12);
        layout.CellHeight = Math.Clamp(ParseDouble(FormCellHeightTextBox.Text, layout.CellHeight), 18, 120);
        layout.CellGap = Math.Clamp(ParseDouble(FormCellGapTextBox.Text, layout.CellGap), 0, 24);
        layout.Padding = Math.Clamp(ParseDouble(FormPaddingTextBox.Text, layout.Padding), 0, 40);
        // Shrinking the grid does not delete widgets. Those anchored outside are only hidden by
        // BuildFormPreview, come back if the grid grows, and are removed on apply or template
        // save.
        BuildFormPreview();
    }

    private void OnFormGridVisibilityChanged(object sender, RoutedEventArgs e)
    {
        BuildFormPreview();
    }

    private void BuildFormPreview()
    {
        if (FormPreviewGrid is null || EditedBlock.FormLayout is null)
        {
            return;
        }

        BudgetNFormLayoutState layout = EditedBlock.FormLayout;
        // The whole grid is rebuilt from FormLayout each time, so every cell and widget view, with
        // its handlers, is recreated after each change.
        FormPreviewGrid.Children.Clear();
        FormPreviewGrid.RowDefinitions.Clear();
        FormPreviewGrid.ColumnDefinitions.Clear();
        // Padding becomes the grid margin. Mouse positions taken relative to FormPreviewGrid in
        // FindFormDropCell are therefore already inside the padding.
        FormPreviewGrid.Margin = new Thickness(layout.Padding);

        for (int row = 0; row < layout.Rows; row++)
        {
            FormPreviewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(layout.CellHeight) });
        }

        for (int column = 0; column < layout.Columns; column++)
        {
            // Columns share the width equally, while rows use the fixed CellHeight.
            // FindFormDropCell relies on both when it turns a point into a cell.
            FormPreviewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (int row = 0; row < layout.Rows; row++)
        {
            for (int column = 0; column < layout.Columns; column++)
            {
                // Each cell is a drop target tagged "cell:row:column". OnFormPreviewDrop and
                // FindFormDropCell parse and match this format.
                Border cell = new()
                {
                    Tag = $"cell:{row}:{column}",
                    Margin = new Thickness(layout.CellGap / 2),
                    BorderBrush = FormShowGridCheckBox.IsChecked == true
                        ? new SolidColorBrush(Color.FromArgb(90, 255, 122, 48))
                        : Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    Background = Brushes.Transparent,
                    IsHitTestVisible = true,
                    AllowDrop = true
                };
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                FormPreviewGrid.Children.Add(cell);
            }
        }

        // Widgets are added after the cells, so they draw above them and receive mouse input
        // first. ToList gives a snapshot to iterate.
        foreach (BudgetNFormWidgetState widget in layout.Widgets.ToList())
        {
            // Widgets anchored outside the current grid are skipped but stay in the layout.
            if (widget.Row >= layout.Rows || widget.Column >= layout.Columns)
            {
                continue;
            }
            Border widgetView = CreateFormWidgetView(widget);
            Grid.SetRow(widgetView, widget.Row);
            Grid.SetColumn(widgetView, widget.Column);
            // Spans are cut at the grid edge and kept at least 1. For example, with 5 rows, a
            // widget at row 3 with RowSpan 4 gets min(4, 5 - 3) = 2. A RowSpan of 0 gets 1.
            Grid.SetRowSpan(widgetView, Math.Max(1, Math.Min(widget.RowSpan, layout.Rows - widget.Row)));
            Grid.SetColumnSpan(widgetView, Math.Max(1, Math.Min(widget.ColumnSpan, layout.Columns - widget.Column)));
            FormPreviewGrid.Children.Add(widgetView);
        }
    }

    private Border CreateFormWidgetView(BudgetNFormWidgetState widget)
    {
        // Each widget type has its own tint, used faintly for the background and strongly for the
        // border.
        Color color = GetFormWidgetColor(widget.Type);
        UIElement content;
        // Four view shapes: an inline-editable single line for Text, a label over an editable
        // multi-line box for RichText, label and value side by side for the types
        // IsBoundFormWidget accepts, and a read-only sample text for every other type.
        if (string.Equals(widget.Type, "Text", StringComparison.OrdinalIgnoreCase))
        {
            TextBox textBox = new()
            {
                Text = GetWidgetSetting(widget, "PreviewValue", "Escribe el texto de este widget..."),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 55, 55))
            };
            // The whole text is selected on focus, so typing replaces the placeholder in one step.
            textBox.GotFocus += (_, _) => textBox.SelectAll();
            // Typing writes straight into the widget's settings in EditedBlock.FormLayout. It does
            // not wait for Apply, and Cancel does not undo it.
            textBox.TextChanged += (_, _) => widget.Settings["PreviewValue"] = textBox.Text;
            content = textBox;
        }
        else if (string.Equals(widget.Type, "RichText", StringComparison.OrdinalIgnoreCase))
        {
            // The shown content prefers Value, then PreviewValue, then a placeholder. Edits below
            // always write to Value.
            var contentBox = new TextBox
            {
                Text = GetWidgetSetting(widget, "Value", GetWidgetSetting(widget, "PreviewValue", "Escribe el contenido del bloque...")),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 58,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                FontSize = GetFontSize(widget),
                Foreground = GetBrushSetting(widget, "ValueColor", "#333333")
            };
            contentBox.TextChanged += (_, _) => widget.Settings["Value"] = contentBox.Text;
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = GetWidgetLabel(widget),
                Foreground = GetBrushSetting(widget, "LabelColor", "#666666"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });
            stack.Children.Add(contentBox);
            content = stack;
        }
        else if (IsBoundFormWidget(widget.Type))
        {
            var label = new TextBlock
            {
                Text = GetWidgetLabel(widget),
                Foreground = GetBrushSetting(widget, "LabelColor", "#666666"),
                FontSize = GetFontSize(widget),
                FontWeight = GetBoolSetting(widget, "LabelBold", true) ? FontWeights.SemiBold : FontWeights.Normal
            };
            var value = new TextBlock
            {
                Text = GetWidgetValue(widget),
                Foreground = GetBrushSetting(widget, "ValueColor", "#333333"),
                FontSize = GetFontSize(widget),
                TextWrapping = TextWrapping.Wrap
            };
            // Label and value sit side by side. The label's weight follows LabelBold, which
            // defaults to semi-bold when unset or unparsable.
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(label);
            stack.Children.Add(value);
            content = stack;
        }
        else
        {
            // Types with no special view show fixed sample text from GetWidgetPreviewText, falling
            // back to the widget title.
            content = new TextBlock
            {
                Text = GetWidgetPreviewText(widget),
                Foreground = new SolidColorBrush(Color.FromRgb(55, 55, 55)),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // The "widget:" tag never matches the "cell:" tags that FindFormDropCell searches for, so
        // widget views are never taken as drop cells.
        var panel = new Border
        {
            Tag = "widget:" + widget.Id,
            Margin = new Thickness(3),
            Padding = new Thickness(7, 4, 7, 4),
            Background = new SolidColorBrush(Color.FromArgb(36, color.R, color.G, color.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(210, color.R, color.G, color.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content
        };
        // Presses inside an inline TextBox are left alone so the text stays editable. Any other
        // press arms a move of this widget and marks the event handled.
        panel.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox)
            {
                return;
            }
            _formDragStartPoint = e.GetPosition(null);
            _formDraggedWidget = widget;
            e.Handled = true;
        };
        panel.PreviewMouseMove += (_, e) =>
        {
            // Moves only start while the left button is held and the armed widget is this panel's
            // widget.
            if (e.LeftButton != MouseButtonState.Pressed || !ReferenceEquals(_formDraggedWidget, widget))
            {
                return;
            }
            Point currentPoint = e.GetPosition(null);
            Vector delta = _formDragStartPoint - currentPoint;
            // Below the system minimum drag distance on both axes, the press is still treated as a
            // click.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            BeginFormWidgetDrag(widget);
            // DoDragDrop runs its own modal loop and returns only after the drop or cancel. The
            // drop handler rebuilds the grid, replacing this panel, before EndFormWidgetDrag
            // removes the ghost.
            DragDrop.DoDragDrop(panel, new FormWidgetDragPayload(null, widget), DragDropEffects.Move);
            EndFormWidgetDrag();
            _formDraggedWidget = null;
        };
        // On a second click outside the inline text boxes, this opens the widget editor owned by
        // this window. The preview is redrawn only when the editor returns true.
        panel.MouseDown += (_, e) =>
        {
            if (e.ClickCount != 2)
            {
                return;
            }
            if (e.OriginalSource is TextBox)
            {
                return;
            }
            BudgetNFormWidgetEditorWindow editor = new(widget) { Owner = this };
            if (editor.ShowDialog() == true)
            {
                BuildFormPreview();
            }
        };
        return panel;
    }

    /// <summary>
    /// Missing keys and blank values count alike, so a setting saved as "" or " " yields the
    /// fallback.
    /// </summary>
    private static string GetWidgetSetting(BudgetNFormWidgetState widget, string key, string fallback)
    {
        return widget.Settings.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Returns fixed sample text per widget type for the preview. Types not listed fall back to the
    /// widget's Title.
    /// </summary>
    private static string GetWidgetPreviewText(BudgetNFormWidgetState widget)
    {
        return widget.Type switch
        {
            "Logo" => "Logo de empresa",
            "QuoteNumber" => "Nº 2026-001",
            "Date" => "10-07-2026",
            "Company" => "Empresa / datos de empresa",
            "Customer" => "Cliente / datos del cliente",
            "Project" => "Nombre del proyecto",
            "Qr" => "Código QR de seguimiento",
            "Separator" => "────────────────────────",
            "QuoteBox" => "Rut Nº 11.111.111-1\nCOTIZACIÓN\nNº WEB 20245975",
            _ => widget.Title
        };
    }

    // Campos vinculados a datos del presupuesto.
    private static bool IsBoundFormWidget(string type) => type is "Company" or "Project" or "Customer" or "QuoteNumber" or "Date" or "Field" or "TextField";

    /// <summary>
    /// The Label setting wins when non-blank. Otherwise each type has its own default label, and
    /// "Field" uses the general "Campo: " default.
    /// </summary>
    private static string GetWidgetLabel(BudgetNFormWidgetState widget) => widget.Type switch
    {
        "Company" => GetWidgetSetting(widget, "Label", "Empresa: "),
        "Customer" => GetWidgetSetting(widget, "Label", "Cliente: "),
        "Project" => GetWidgetSetting(widget, "Label", "Proyecto: "),
        "QuoteNumber" => GetWidgetSetting(widget, "Label", "Nº cotización: "),
        "Date" => GetWidgetSetting(widget, "Label", "Fecha: "),
        "TextField" => GetWidgetSetting(widget, "Label", "Campo: "),
        "RichText" => GetWidgetSetting(widget, "Label", "Texto"),
        _ => GetWidgetSetting(widget, "Label", "Campo: ")
    };

    /// <summary>
    /// Bound widgets show their PreviewValue when set, otherwise the same sample text that
    /// non-bound widgets show.
    /// </summary>
    private static string GetWidgetValue(BudgetNFormWidgetState widget) => GetWidgetSetting(widget, "PreviewValue", GetWidgetPreviewText(widget));

    /// <summary>
    /// Only text that bool.TryParse accepts, such as "True" or "false", overrides the fallback.
    /// </summary>
    private static bool GetBoolSetting(BudgetNFormWidgetState widget, string key, bool fallback) => widget.Settings.TryGetValue(key, out string? value) && bool.TryParse(value, out bool parsed)
        ? parsed
        : fallback;

    /// <summary>
    /// The FontSize setting is parsed with the current culture and kept between 6 and 48. For
    /// example, "100" gives 48. Missing or unparsable values give 11.
    /// </summary>
    private static double GetFontSize(BudgetNFormWidgetState widget)
    {
        return widget.Settings.TryGetValue("FontSize", out string? value) && double.TryParse(value, out double parsed)
            ? Math.Clamp(parsed, 6, 48)
            : 11;
    }

    /// <summary>
    /// An invalid color string in the setting makes ConvertFromString throw. The catch then builds
    /// the brush from the fallback, which must itself be a valid color.
    /// </summary>
    private static SolidColorBrush GetBrushSetting(BudgetNFormWidgetState widget, string key, string fallback)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetWidgetSetting(widget, key, fallback)));
        }
        catch
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
        }
    }

    /// <summary>
    /// Palette buttons carry their widget type in Tag. A press only records where it happened and
    /// which type to create.
    /// </summary>
    private void OnFormPaletteMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button button && button.Tag is string type)
        {
            _formDragStartPoint = e.GetPosition(null);
            _formPaletteType = type;
        }
    }

    /// <summary>
    /// A drag starts only while the left button is down and a type is armed, and only once the
    /// pointer passes the system drag threshold.
    /// </summary>
    private void OnFormPaletteMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || string.IsNullOrWhiteSpace(_formPaletteType) || sender is not Button button)
        {
            return;
        }

        Point currentPoint = e.GetPosition(null);
        Vector delta = _formDragStartPoint - currentPoint;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The type is read and disarmed before the blocking DoDragDrop, so a later move without a
        // new press cannot start a second drag.
        string type = _formPaletteType;
        _formPaletteType = null;
        // New widgets have no title yet, so the ghost shows the display title for the type.
        BeginFormWidgetDrag(null, FormWidgetTitle(type));
        DragDrop.DoDragDrop(button, new FormWidgetDragPayload(type, null), DragDropEffects.Copy);
        EndFormWidgetDrag();
    }

    private void OnFormPreviewDragOver(object sender, DragEventArgs e)
    {
        // Both internal payloads and external type strings are accepted. Anything else shows the
        // no-drop cursor.
        string? externalType = GetExternalFormWidgetType(e.Data);
        var payload = e.Data.GetData(typeof(FormWidgetDragPayload)) as FormWidgetDragPayload;
        if (payload is null && string.IsNullOrWhiteSpace(externalType))
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        Point point = e.GetPosition(FormPreviewGrid);
        // Recomputed on every move. The highlighted cell is remembered so the drop can reuse it
        // and ClearFormDropCell can reset it.
        _formDropCell = FindFormDropCell(point);
        if (_formDropCell is not null)
        {
            _formDropCell.Background = new SolidColorBrush(Color.FromArgb(90, 255, 122, 48));
        }
        _formWidgetAdorner?.Update(point);
        // Moving an existing widget shows the Move effect, and creating one from a type shows
        // Copy.
        e.Effects = payload?.Widget is not null ? DragDropEffects.Move : DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the preview removes the highlight and forgets the target cell.
    /// </summary>
    private void OnFormPreviewDragLeave(object sender, DragEventArgs e)
    {
        ClearFormDropCell();
    }

    private void OnFormPreviewDrop(object sender, DragEventArgs e)
    {
        var payload = e.Data.GetData(typeof(FormWidgetDragPayload)) as FormWidgetDragPayload;
        string? externalType = GetExternalFormWidgetType(e.Data);
        if (payload is null && string.IsNullOrWhiteSpace(externalType))
        {
            return;
        }
        // Prefers the cell highlighted during DragOver and falls back to computing one from the
        // drop point.
        Border? targetCell = _formDropCell ?? FindFormDropCell(e.GetPosition(FormPreviewGrid));
        if (targetCell is null)
        {
            return;
        }

        // For example, the tag "cell:2:3" splits into three parts and gives row 2 and column 3.
        // Any other shape ignores the drop.
        string[] pieces = (targetCell.Tag as string ?? string.Empty).Split(':');
        if (pieces.Length != 3 || !int.TryParse(pieces[1], out int row) || !int.TryParse(pieces[2], out int column))
        {
            return;
        }

        // A moved widget keeps its id, settings and spans and only changes its anchor.
        // BuildFormPreview then cuts its spans at the grid edge.
        if (payload?.Widget is not null)
        {
            payload.Widget.Row = row;
            payload.Widget.Column = column;
        }
        else
        {
            // The internal payload's type takes precedence over an external type string.
            string? type = payload?.Type ?? externalType;
            if (!string.IsNullOrWhiteSpace(type))
                EditedBlock.FormLayout.Widgets.Add(CreateFormWidget(type, row, column));
        }
        // The highlight is cleared before the rebuild, which replaces every cell anyway.
        ClearFormDropCell();
        BuildFormPreview();
        e.Handled = true;
    }

    private static string? GetExternalFormWidgetType(IDataObject data)
    {
        // A non-blank widget type in the shared BudgetNDragSession takes precedence over any data
        // in the drag object.
        if (!string.IsNullOrWhiteSpace(BudgetNDragSession.ActiveFormWidget))
        {
            return BudgetNDragSession.ActiveFormWidget;
        }

        // Otherwise the type is read from the custom format, and null is returned when that format
        // is absent or is not a string.
        return data.GetDataPresent(FormWidgetFormat)
            ? data.GetData(FormWidgetFormat) as string
            : null;
    }

    private Border? FindFormDropCell(Point point)
    {
        // Column width is the grid width divided equally among the columns. Math.Max(1, …) keeps
        // the divisor at least 1, for example before layout when ActualWidth is 0. Example: 600
        // wide with 4 columns gives 150, and X = 320 gives column 2.
        int column = Math.Clamp((int)(point.X / Math.Max(1, FormPreviewGrid.ActualWidth / EditedBlock.FormLayout.Columns)), 0, EditedBlock.FormLayout.Columns - 1);
        // Rows use the fixed CellHeight, ignoring gaps. Example: height 40 and Y = 95 give row 2.
        // Points past any edge are clamped to the nearest border cell.
        int row = Math.Clamp((int)(point.Y / Math.Max(1, EditedBlock.FormLayout.CellHeight)), 0, EditedBlock.FormLayout.Rows - 1);
        // The matching cell is found by its exact tag among the grid's Border children.
        return FormPreviewGrid.Children.OfType<Border>().FirstOrDefault(x => string.Equals(x.Tag as string, $"cell:{row}:{column}", StringComparison.Ordinal));
    }

    /// <summary>
    /// Resets the highlighted cell's background, if any, and forgets it.
    /// </summary>
    private void ClearFormDropCell()
    {
        if (_formDropCell is not null)
        {
            _formDropCell.Background = Brushes.Transparent;
        }
        _formDropCell = null;
    }

    /// <summary>
    /// The ghost is shown only when FormPreviewGrid has an adorner layer above it. Without one the
    /// drag still runs with no ghost.
    /// </summary>
    private void BeginFormWidgetDrag(BudgetNFormWidgetState? widget, string? title = null)
    {
        _formWidgetAdornerLayer = AdornerLayer.GetAdornerLayer(FormPreviewGrid);
        if (_formWidgetAdornerLayer is null)
        {
            return;
        }
        // The ghost label prefers the explicit title, then the widget's title, then "Widget".
        _formWidgetAdorner = new FormWidgetDragAdorner(FormPreviewGrid, title ?? widget?.Title ?? "Widget");
        _formWidgetAdornerLayer.Add(_formWidgetAdorner);
    }

    /// <summary>
    /// Removes the ghost if one was added, forgets both adorner fields and clears the drop
    /// highlight. It runs after every DoDragDrop, whether the drop succeeded or not.
    /// </summary>
    private void EndFormWidgetDrag()
    {
        if (_formWidgetAdorner is not null && _formWidgetAdornerLayer is not null)
        {
            _formWidgetAdornerLayer.Remove(_formWidgetAdorner);
        }
        _formWidgetAdorner = null;
        _formWidgetAdornerLayer = null;
        ClearFormDropCell();
    }

    /// <summary>
    /// Display titles per widget type. An unknown type uses its own type name as the title.
    /// </summary>
    private static string FormWidgetTitle(string type) => type switch
    {
        "Logo" => "Logo",
        "QuoteNumber" => "Nº cotización",
        "Date" => "Fecha",
        "Company" => "Empresa",
        "Customer" => "Cliente",
        "Project" => "Proyecto",
        "Text" => "Texto",
        "TextField" => "Campo de texto",
        "RichText" => "Texto enriquecido",
        "Qr" => "Código QR",
        "Separator" => "Separador",
        "Field" => "Campo dato",
        "QuoteBox" => "Caja cotización",
        _ => type
    };

    /// <summary>
    /// New widgets are anchored at the drop cell. Only TextField and RichText receive starting
    /// settings, and flags are stored as bool.TrueString/FalseString so GetBoolSetting can parse
    /// them.
    /// </summary>
    private static BudgetNFormWidgetState CreateFormWidget(string type, int row, int column)
    {
        var widget = new BudgetNFormWidgetState
        {
            Type = type,
            Title = FormWidgetTitle(type),
            Row = row,
            Column = column
        };
        if (string.Equals(type, "TextField", StringComparison.OrdinalIgnoreCase))
        {
            widget.Settings["Label"] = "Campo:";
            widget.Settings["InputType"] = "Texto";
            widget.Settings["EditableInPreview"] = bool.TrueString;
            widget.Settings["Required"] = bool.FalseString;
            widget.Settings["Multiline"] = bool.FalseString;
        }
        else if (string.Equals(type, "RichText", StringComparison.OrdinalIgnoreCase))
        {
            widget.Settings["Label"] = "Texto";
            widget.Settings["Value"] = "Escribe el contenido de este bloque...";
            widget.Settings["EditableInPreview"] = bool.TrueString;
            widget.Settings["Multiline"] = bool.TrueString;
            // Rich text starts covering 2 by 2 cells. BuildFormPreview cuts this to 1 when the
            // drop lands in the last row or column.
            widget.ColumnSpan = 2;
            widget.RowSpan = 2;
        }
        return widget;
    }

    /// <summary>
    /// An unknown type gets the same orange used for the cell grid lines and the drop highlight.
    /// </summary>
    private static Color GetFormWidgetColor(string type) => type switch
    {
        "Logo" => Color.FromRgb(76, 141, 255),
        "QuoteNumber" => Color.FromRgb(227, 69, 69),
        "Date" => Color.FromRgb(227, 163, 59),
        "Company" => Color.FromRgb(46, 184, 114),
        "Customer" => Color.FromRgb(44, 156, 219),
        "Project" => Color.FromRgb(155, 107, 255),
        "TextField" => Color.FromRgb(55, 129, 208),
        "RichText" => Color.FromRgb(170, 96, 194),
        "Qr" => Color.FromRgb(216, 107, 155),
        "Separator" => Color.FromRgb(139, 149, 167),
        "QuoteBox" => Color.FromRgb(227, 69, 69),
        _ => Color.FromRgb(255, 122, 48)
    };

    /// <summary>
    /// Both parse helpers use the current culture, matching the culture-formatted text that the
    /// loaders write. Unparsable text returns the caller's fallback.
    /// </summary>
    private static int ParseInt(string value, int fallback) => int.TryParse(value, out int parsed) ? parsed : fallback;

    private static double ParseDouble(string value, double fallback) => double.TryParse(value, out double parsed) ? parsed : fallback;

    /// <summary>
    /// Only the anchor cell is checked. For example, with 4 rows a widget at row 4 is removed,
    /// while one at row 3 with RowSpan 3 stays.
    /// </summary>
    private static void RemoveWidgetsOutsideFormGrid(BudgetNFormLayoutState layout)
    {
        layout.Widgets.RemoveAll(x => x.Row >= layout.Rows || x.Column >= layout.Columns);
    }

    /// <summary>
    /// Converts a System.Drawing color, alpha included, to a WPF brush. It replaces an existing
    /// window resource with the same key or adds a new one.
    /// </summary>
    private void SetBrushResource(string key, System.Drawing.Color color)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        if (Resources.Contains(key))
        {
            Resources[key] = brush;
            return;
        }
        Resources.Add(key, brush);
    }

    /// <summary>
    /// Colors whose weighted brightness falls below 128, on the 0 to 255 scale, count as dark.
    /// </summary>
    private static bool IsDarkColor(System.Drawing.Color color)
    {
        // Brillo percibido con los pesos ITU-R BT.601.
        return color.R * 0.299 + color.G * 0.587 + color.B * 0.114 < 128;
    }

    // --- Event handlers ---

    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a pressed left button starts a window drag.
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        // Clicks that start inside any button-derived control in the header are left to that
        // control instead of moving the window.
        if (FindParent<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        try
        {
            // DragMove throws if the mouse button is no longer down, so the call is wrapped and
            // failures are dropped.
            DragMove();
        }
        catch
        {
            // Ignore transient window drag failures inside Rhino.
        }
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // Appearance is saved first for every Kind. The Seccion branch below copies its padding
        // and colors from these freshly saved values.
        SaveAppearanceFromEditor();

        if (EditedBlock.Kind == CosteoPdfSectionKind.Formulario)
        {
            // Widgets anchored outside the current grid, which are only hidden in the preview, are
            // dropped for good here.
            RemoveWidgetsOutsideFormGrid(EditedBlock.FormLayout);
        }

        // Tabla
        if (EditedBlock.Kind == CosteoPdfSectionKind.Tabla)
        {
            // A missing or non-string data-source selection is saved as "Presupuesto". Header
            // colors go through NormalizeColor with their own defaults.
            EditedBlock.TableLayout.DataSource = TableDataSourceComboBox.SelectedValue as string ?? "Presupuesto";
            EditedBlock.TableLayout.LiveSource = TableLiveSourceCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowItem = TableShowItemCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowOrigin = TableShowOriginCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowPiece = TableShowPieceCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowUnitWeight = TableShowUnitWeightCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowQuantity = TableShowQuantityCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowUnitPrice = TableShowUnitPriceCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowWeight = TableShowWeightCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowVolume = TableShowVolumeCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowDiscount = TableShowDiscountCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowTotal = TableShowTotalCheckBox.IsChecked == true;
            EditedBlock.TableLayout.ShowSummary = TableShowSummaryCheckBox.IsChecked == true;
            EditedBlock.TableLayout.DiscountAsPercentage = TableDiscountPercentageCheckBox.IsChecked == true;
            EditedBlock.TableLayout.RepeatHeaderOnEachPage = TableRepeatHeaderCheckBox.IsChecked == true;
            EditedBlock.TableLayout.DescriptionHeader = TableDescriptionHeaderTextBox.Text ?? "Pieza";
            EditedBlock.TableLayout.UnitWeightHeader = TableUnitWeightHeaderTextBox.Text ?? "Peso uni. kg";
            EditedBlock.TableLayout.WeightHeader = TableWeightHeaderTextBox.Text ?? "Peso kg";
            EditedBlock.TableLayout.QuantityHeader = TableQuantityHeaderTextBox.Text ?? "Cant.";
            EditedBlock.TableLayout.UnitPriceHeader = TableUnitPriceHeaderTextBox.Text ?? "P.U.";
            EditedBlock.TableLayout.DiscountHeader = TableDiscountHeaderTextBox.Text ?? "Desc.";
            EditedBlock.TableLayout.TotalHeader = TableTotalHeaderTextBox.Text ?? "Total";
            EditedBlock.TableLayout.HeaderBackground = NormalizeColor(TableHeaderBackgroundTextBox.Text, "#F2F2F2");
            EditedBlock.TableLayout.HeaderForeground = NormalizeColor(TableHeaderForegroundTextBox.Text, "#333333");
            // The block-level column flags mirror the matching TableLayout flags just written, so
            // code reading either sees the same choice.
            EditedBlock.ShowItemColumn = EditedBlock.TableLayout.ShowItem;
            EditedBlock.ShowOriginColumn = EditedBlock.TableLayout.ShowOrigin;
            EditedBlock.ShowPieceColumn = EditedBlock.TableLayout.ShowPiece;
            EditedBlock.ShowQuantityColumn = EditedBlock.TableLayout.ShowQuantity;
            EditedBlock.ShowUnitPriceColumn = EditedBlock.TableLayout.ShowUnitPrice;
            EditedBlock.ShowTotalColumn = EditedBlock.TableLayout.ShowTotal;
        }

        // Texto
        if (EditedBlock.Kind == CosteoPdfSectionKind.Texto)
        {
            EditedBlock.DocumentOverrides["DefaultContent"] = TextDefaultContentTextBox.Text ?? string.Empty;
        }

        // Encabezado
        if (EditedBlock.Kind == CosteoPdfSectionKind.Encabezado)
        {
            // Flags are stored as bool.ToString text, "True" or "False", which the bool
            // ReadSetting overload parses back on the next load.
            EditedBlock.DocumentOverrides["ShowCompanyInfo"] = (HeaderShowCompanyCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["ShowQuoteBox"] = (HeaderShowQuoteCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["ShowEmissionDate"] = (HeaderShowDateCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["DefaultCompanyName"] = HeaderCompanyNameTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultCompanyRut"] = HeaderCompanyRutTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultCompanyAddress"] = HeaderCompanyAddressTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultCompanyContact"] = HeaderCompanyContactTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultCompanyWebsite"] = HeaderCompanyWebsiteTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultQuoteTitle"] = HeaderQuoteTitleTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultQuoteNumber"] = HeaderQuoteNumberTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultEmissionDate"] = HeaderEmissionDateTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["LogoPath"] = HeaderLogoPathTextBox.Text ?? string.Empty;
            // Writes the asset id held in the field, which is empty when the current logo came
            // from a browsed file.
            EditedBlock.DocumentOverrides["LogoAssetId"] = _selectedLogoAssetId;
            EditedBlock.DocumentOverrides["QrValue"] = HeaderQrTextBox.Text ?? string.Empty;
        }

        // Pie de página
        if (EditedBlock.Kind == CosteoPdfSectionKind.PiePagina)
        {
            EditedBlock.DocumentOverrides["ShowWebsite"] = (FooterShowWebsiteCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["ShowPageNumbers"] = (FooterShowPageNumbersCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["DefaultFooterText"] = FooterTextBox.Text ?? string.Empty;
        }

        // Totales
        if (EditedBlock.Kind == CosteoPdfSectionKind.Totales)
        {
            EditedBlock.DocumentOverrides["ShowUf"] = (TotalsShowUfCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["ShowSubtotal"] = (TotalsShowSubtotalCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["ShowIva"] = (TotalsShowIvaCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["ShowTotal"] = (TotalsShowTotalCheckBox.IsChecked == true).ToString();
        }

        if (EditedBlock.Kind == CosteoPdfSectionKind.Entregas)
        {
            EditedBlock.DocumentOverrides["DefaultDeliveriesText"] = CommercialContentTextBox.Text ?? string.Empty;
        }

        if (EditedBlock.Kind == CosteoPdfSectionKind.FormaPago)
        {
            EditedBlock.DocumentOverrides["DefaultPaymentTermsText"] = CommercialContentTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["IncludeValidity"] = (CommercialValidityCheckBox.IsChecked == true).ToString();
        }

        if (EditedBlock.Kind == CosteoPdfSectionKind.DatosBancarios)
        {
            EditedBlock.DocumentOverrides["DefaultBankCompany"] = BankCompanyTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultBankRut"] = BankRutTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultBankAccountType"] = BankAccountTypeTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultBankName"] = BankNameTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultBankAccountNumber"] = BankAccountNumberTextBox.Text ?? string.Empty;
        }

        if (EditedBlock.Kind == CosteoPdfSectionKind.Firma)
        {
            EditedBlock.DocumentOverrides["DefaultSignatureName"] = SignatureNameTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultSignatureTitle"] = SignatureTitleTextBox.Text ?? string.Empty;
            EditedBlock.DocumentOverrides["DefaultSignatureCompany"] = SignatureCompanyTextBox.Text ?? string.Empty;
        }

        // Same five Kinds whose shared presentation fields RefreshVisibility shows.
        if (EditedBlock.Kind is CosteoPdfSectionKind.Entregas or CosteoPdfSectionKind.FormaPago or CosteoPdfSectionKind.DatosBancarios
            or CosteoPdfSectionKind.Firma or CosteoPdfSectionKind.Totales)
        {
            EditedBlock.DocumentOverrides["ShowTitle"] = (SimpleShowTitleCheckBox.IsChecked == true).ToString();
            EditedBlock.DocumentOverrides["CompactSpacing"] = (SimpleCompactSpacingCheckBox.IsChecked == true).ToString();
        }

        // Seccion
        if (EditedBlock.Kind == CosteoPdfSectionKind.Seccion)
        {
            BudgetNSectionLayoutState layout = EditedBlock.SectionLayout;
            layout.Columns = Math.Clamp(ParseInt(SectionColumnsTextBox.Text, layout.Columns), 1, 6);
            layout.Gap = Math.Clamp(ParseDouble(SectionGapTextBox.Text, layout.Gap), 0, 48);
            // Section padding, background and border color are taken from the appearance values
            // saved above, not from the section text boxes.
            layout.Padding = EditedBlock.Appearance.Padding;
            layout.Background = EditedBlock.Appearance.Background;
            layout.BorderColor = EditedBlock.Appearance.BorderColor;
            layout.ShowTitle = SectionShowTitleCheckBox.IsChecked == true;
            // Keep-together and page-break come from the common checkboxes, which
            // SaveAppearanceFromEditor has also written to SectionLayout.
            layout.KeepTogether = CommonKeepTogetherCheckBox.IsChecked == true;
            layout.PageBreakBefore = CommonPageBreakBeforeCheckBox.IsChecked == true;
        }

        // Setting DialogResult only works when the window was opened with ShowDialog. Callers see
        // true only through this path.
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancel discards the unsaved values of all panels other than the form. Changes already
        // made to EditedBlock.FormLayout stay on the block.
        DialogResult = false;
        Close();
    }

    private void OnBrowseHeaderLogoClick(object sender, RoutedEventArgs e)
    {
        // Only existing single files are accepted. The first filter lists common image types, and
        // the second allows any file.
        OpenFileDialog dialog = new()
        {
            Title = "Seleccionar logo del encabezado",
            Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Todos los archivos (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            HeaderLogoPathTextBox.Text = dialog.FileName;
            // A browsed file replaces any cloud asset choice, so LogoAssetId is saved empty
            // alongside the local path.
            _selectedLogoAssetId = string.Empty;
        }
    }

    private void OnChooseCloudLogoClick(object sender, RoutedEventArgs e)
    {
        var config = Cloud.CalsavexCloudSettingsService.GetConfig();
        var session = Cloud.CalsavexCloudSettingsService.GetSession();
        // The asset library needs a non-blank access token. Without one an information box is
        // shown and nothing changes.
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            MessageBox.Show("Conecta CalsavexCloud para usar tu biblioteca de recursos de marca.", "CalsavexCloud", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BrandAssetLibraryWindow picker = new(config, session) { Owner = this };
        if (picker.ShowDialog() == true && picker.SelectedAsset is not null)
        {
            // A cloud pick sets both the asset id and the preview path shown in the logo box, and
            // both are saved together in OnApplyClick.
            _selectedLogoAssetId = picker.SelectedAsset.Id;
            HeaderLogoPathTextBox.Text = picker.SelectedAsset.PreviewPath;
        }
    }

    /// <summary>
    /// Walks up the visual tree starting at the source itself. It returns the nearest element of
    /// type T, or null when none is found or the source is null.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T match)
            {
                return match;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    /// <summary>
    /// Returns the stored text even when it is empty. Only a missing key yields the fallback.
    /// </summary>
    private static string ReadSetting(IReadOnlyDictionary<string, string> settings, string key, string fallback)
    {
        return settings.TryGetValue(key, out var value) ? value : fallback;
    }

    /// <summary>
    /// Missing keys and text that bool.TryParse rejects both yield the fallback. For example, "yes"
    /// returns the fallback.
    /// </summary>
    private static bool ReadSetting(IReadOnlyDictionary<string, string> settings, string key, bool fallback)
    {
        if (!settings.TryGetValue(key, out var value) || !bool.TryParse(value, out var parsed))
        {
            return fallback;
        }

        return parsed;
    }

    /// <summary>
    /// Blank input yields the fallback. Otherwise the trimmed text is kept as typed when the WPF
    /// ColorConverter accepts it, so " Red " is stored as "Red", not as a hex code.
    /// </summary>
    private static string NormalizeColor(string? value, string fallback)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return fallback;
        }

        try
        {
            // Used only as a validity check: the converted color is discarded, and a throw means
            // the text is invalid.
            System.Windows.Media.ColorConverter.ConvertFromString(trimmed);
            return trimmed;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Blank input stays empty, and invalid text also becomes empty because the fallback passed to
    /// NormalizeColor is an empty string.
    /// </summary>
    private static string NormalizeOptionalColor(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? string.Empty : NormalizeColor(trimmed, string.Empty);
    }

    /// <summary>
    /// Drag payload from this window: a palette drag sets Type to create a new widget, and a move
    /// sets Widget to re-anchor an existing one.
    /// </summary>
    private sealed record FormWidgetDragPayload(string? Type, BudgetNFormWidgetState? Widget);
}
