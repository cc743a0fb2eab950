/*
 * Declares the panel's named WPF controls as internal fields and builds them in code.
 * CreateNamedElements creates every control, subscribes its event handlers, and attaches the grid
 * context menus and the suggestion popups. The controls are grouped in blocks for the objects,
 * inserts, reinforcement, progress, production, products, budget-host and configuration tabs.
 * Several handlers are shared across blocks: one copy-key handler serves seven grids and one
 * export-all handler serves five buttons. Every field is null until that method runs, so it must
 * run before any code reads them.
 */
using System;
using NorviLin.UI.Controls;
using NorviLin.UI.State;
using NorviLin.UI.GridSorting;
using NorviLin.UI.Rhino;
using NorviLin.UI.GridRowStyles;
using NorviLin.UI.DataGridHeaderStyles;
using NorviLin.Serch;
using NorviLin.Groups;
using NorviLin.Application;
using NorviLin.Application.Assemblies;
using NorviLin.Application.Bim;
using NorviLin.Application.Cloud;
using NorviLin.Application.Configuration;
using NorviLin.Application.Demo;
using NorviLin.Application.Drawing;
using NorviLin.Application.Exporting;
using NorviLin.Application.Inputs;
using NorviLin.Application.Issues;
using NorviLin.Application.Language;
using NorviLin.Application.Localization;
using NorviLin.Application.Licensing;
using NorviLin.Application.Presupuesto;
using NorviLin.Application.Production;
using NorviLin.Application.Projects;
using NorviLin.Application.Sheet;
using NorviLin.UI.ArmGridLines;
using NorviLin.UI.Assemblies;
using NorviLin.UI.Preferences;
using NorviLin.UI.Workspace;
using NorviLin.UI.Presupuesto;
using NorviLin.Calsavex;
using NorviLin.Rhino;
using NorviLin.Rhino.Selection;
using NorviLin.Results;
using NorviLin.Serch;
using NorviLin.UI.Wpf.Dialogs;
using NorviLin.UI.Wpf.Controls;
using NorviLin.Wpf;
using DocumentFormat.OpenXml.Wordprocessing;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.UI.PropertiesPanel;
using NorviLin;
using NorviLin.UI;
using NorviLin.UI.Panels;
using NorviLin.UI.Rhino;
using System.Windows;
using System.Windows.Controls;
namespace NorviLin.UI.Panels;

/// <summary>
/// Interaction logic for CalsavexPanel.xaml
/// </summary>
public partial class CalsavexPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Each field below is declared without an initializer, so it holds null until
    /// CreateNamedElements assigns it. Internal access lets other types in the same assembly reach
    /// these controls directly.
    /// </summary>
    internal System.Windows.Controls.TabControl MainTabControl;
    internal System.Windows.Controls.TextBox NameFilterTextBox;
    internal System.Windows.Controls.CheckBox NameExactCheckBox;
    internal System.Windows.Controls.ComboBox LayerComboBox;
    internal System.Windows.Controls.CheckBox LayerContainsCheckBox;
    internal System.Windows.Controls.ComboBox ObjectTypeComboBox;
    internal System.Windows.Controls.TextBox DensityTextBox;
    internal System.Windows.Controls.Button SearchButton;
    internal System.Windows.Controls.Button SelectButton;
    internal System.Windows.Controls.Button WeightButton;
    internal System.Windows.Controls.Button ObjIsolateButton;
    internal System.Windows.Controls.Button ObjAddSelectionButton;
    internal System.Windows.Controls.Button ObjRefreshButton;
    internal System.Windows.Controls.Button ClearButton;
    internal System.Windows.Controls.Button ObjSummarizeButton;
    internal System.Windows.Controls.Button ObjUnsummarizeButton;
    internal System.Windows.Controls.DataGrid ResultsGrid;
    internal System.Windows.Controls.MenuItem ObjSelectGroupMenuItem;
    internal System.Windows.Controls.MenuItem ObjSortAscMenuItem;
    internal System.Windows.Controls.MenuItem ObjSortDescMenuItem;
    internal System.Windows.Controls.MenuItem ObjSortResetMenuItem;
    internal System.Windows.Controls.Button ObjCopyButton;
    internal System.Windows.Controls.ProgressBar ObjProgressBar;
    internal System.Windows.Controls.TextBlock StatusTextBlock;
    internal System.Windows.Controls.Button ObjDrawingButton;
    internal System.Windows.Controls.Button ObjExportSheetButton;
    internal System.Windows.Controls.Button ObjExportAllButton;
    internal System.Windows.Controls.TextBox InsSearchTextBox;
    /// <summary>
    /// This popup's only content is InsSearchSuggestionsList, which CreateNamedElements assigns as
    /// its Child. Nothing here sets IsOpen, PlacementTarget or placement, so the popup stays closed
    /// until some code opens it.
    /// </summary>
    internal System.Windows.Controls.Primitives.Popup InsSearchSuggestionsPopup;
    internal System.Windows.Controls.ListBox InsSearchSuggestionsList;
    internal System.Windows.Controls.TextBox InsFilterTextBox;
    internal System.Windows.Controls.Button InsSearchButton;
    internal System.Windows.Controls.Button InsFindButton;
    internal System.Windows.Controls.Button InsIsolateButton;
    internal System.Windows.Controls.Button InsSelectButton;
    internal System.Windows.Controls.Button InsAddSelectionButton;
    internal System.Windows.Controls.Button InsClearButton;
    internal System.Windows.Controls.CheckBox InsAdvancedSearchCheckBox;
    internal System.Windows.Controls.DataGrid InsGrid;
    internal System.Windows.Controls.MenuItem InsSortAscMenuItem;
    internal System.Windows.Controls.MenuItem InsSortDescMenuItem;
    internal System.Windows.Controls.MenuItem InsSortResetMenuItem;
    internal System.Windows.Controls.Button InsCopyButton;
    internal System.Windows.Controls.ProgressBar InsProgressBar;
    internal System.Windows.Controls.TextBox InsFormFolderTextBox;
    internal System.Windows.Controls.Button InsFormBrowseButton;
    internal System.Windows.Controls.Button InsDrawingFormButton;
    internal System.Windows.Controls.TextBlock InsStatusTextBlock;
    internal System.Windows.Controls.Button InsDrawingButton;
    internal System.Windows.Controls.Button InsExportSheetButton;
    internal System.Windows.Controls.Button InsExportAllButton;
    internal System.Windows.Controls.TextBox ArmFilterTextBox;
    internal System.Windows.Controls.Button ArmSearchButton;
    internal System.Windows.Controls.Button ArmClassifyButton;
    internal System.Windows.Controls.Button ArmCriteriaInfoButton;
    internal System.Windows.Controls.TextBox ArmSearchTextBox;
    /// <summary>
    /// This popup follows the same pattern as the inserts popup: ArmSearchSuggestionsList is its
    /// only child, and nothing here opens it or positions it.
    /// </summary>
    internal System.Windows.Controls.Primitives.Popup ArmSearchSuggestionsPopup;
    internal System.Windows.Controls.ListBox ArmSearchSuggestionsList;
    internal System.Windows.Controls.CheckBox ArmPanelContainsCheckBox;
    internal System.Windows.Controls.Button ArmFindButton;
    internal System.Windows.Controls.Button ArmSelectPanelButton;
    internal System.Windows.Controls.CheckBox ArmVisibleOnlyCheckBox;
    internal System.Windows.Controls.Button ArmSelectButton;
    internal System.Windows.Controls.Button ArmClearButton;
    internal System.Windows.Controls.Button ArmMatchFatherButton;
    internal System.Windows.Controls.TabControl ArmTabControl;
    internal System.Windows.Controls.DataGrid ArmSummaryGrid;
    internal System.Windows.Controls.DataGrid ArmGrid;
    internal System.Windows.Controls.MenuItem ArmSelectByMarcaMenuItem;
    internal System.Windows.Controls.Button ArmCopyButton;
    internal System.Windows.Controls.ProgressBar ArmProgressBar;
    internal System.Windows.Controls.TextBlock ArmStatusTextBlock;
    internal System.Windows.Controls.Button ArmDrawingButton;
    internal System.Windows.Controls.Button ArmDrawingFormButton;
    internal System.Windows.Controls.Button ArmExportSheetButton;
    internal System.Windows.Controls.Button ArmExportAllButton;
    internal System.Windows.Controls.TextBox AdvanceProjectNameTextBox;
    internal System.Windows.Controls.Button AdvanceProjectRefreshButton;
    internal System.Windows.Controls.Button AdvanceManageButton;
    internal System.Windows.Controls.Button AdvanceAddSelectionButton;
    internal System.Windows.Controls.DataGrid AdvanceGrid;
    internal System.Windows.Controls.Button AdvanceCopyButton;
    internal System.Windows.Controls.TextBlock AdvanceStatusTextBlock;
    internal System.Windows.Controls.Button AdvanceExport3dButton;
    internal System.Windows.Controls.Button AdvanceExportSheetButton;
    internal System.Windows.Controls.Button AdvanceExportAllButton;
    internal System.Windows.Controls.Border AdvanceRequestsNewsBorder;
    internal System.Windows.Controls.TextBlock AdvanceRequestsNewsTextBlock;
    internal System.Windows.Controls.Button AdvanceRequestsNewsViewButton;
    internal System.Windows.Controls.TextBlock AdvanceProgressLabel;
    internal System.Windows.Controls.ProgressBar AdvanceProgressBar;
    /// <summary>
    /// The TabItem fields ProduccionTab, ProductsTab, TrasladoTab, the four Apu tabs and ConfigTab
    /// are created empty. CreateNamedElements gives them no header and no content.
    /// </summary>
    internal System.Windows.Controls.TabItem ProduccionTab;
    internal System.Windows.Controls.TabControl ProduccionSubTabControl;
    internal System.Windows.Controls.TextBox CostNameFilterTextBox;
    internal System.Windows.Controls.CheckBox CostNameExactCheckBox;
    internal System.Windows.Controls.ComboBox CostLayerComboBox;
    internal System.Windows.Controls.CheckBox CostLayerContainsCheckBox;
    internal System.Windows.Controls.TextBox CostUserTextFilterTextBox;
    internal System.Windows.Controls.ComboBox CostObjectTypeComboBox;
    internal System.Windows.Controls.TextBox CostQuantiaTextBox;
    internal System.Windows.Controls.CheckBox CostUseRealQuantiaCheckBox;
    internal System.Windows.Controls.Button CostSearchButton;
    internal System.Windows.Controls.Button CostCalculateButton;
    internal System.Windows.Controls.Button CostAddSelectionButton;
    internal System.Windows.Controls.Button CostIsolateButton;
    internal System.Windows.Controls.Button CostClearButton;
    internal System.Windows.Controls.Button CostSummarizeButton;
    internal System.Windows.Controls.Button CostUnsummarizeButton;
    internal System.Windows.Controls.DataGrid CostGrid;
    internal System.Windows.Controls.MenuItem CostSelectGroupMenuItem;
    internal System.Windows.Controls.MenuItem CostSortAscMenuItem;
    internal System.Windows.Controls.MenuItem CostSortDescMenuItem;
    internal System.Windows.Controls.MenuItem CostSortResetMenuItem;
    internal System.Windows.Controls.TextBlock CostTotalVolumeTextBlock;
    internal System.Windows.Controls.TextBlock CostTotalFeTextBlock;
    internal System.Windows.Controls.TextBlock CostTotalMoldTextBlock;
    internal System.Windows.Controls.TextBlock CostGeometriesTextBlock;
    internal System.Windows.Controls.TextBlock CostUnitsTextBlock;
    internal System.Windows.Controls.Button CostCopyButton;
    internal System.Windows.Controls.TextBlock CostStatusTextBlock;
    internal System.Windows.Controls.Button CostAiButton;
    internal System.Windows.Controls.Button CostImportSheetButton;
    internal System.Windows.Controls.Button CostExportSheetButton;
    internal System.Windows.Controls.Button CostExportAllButton;
    internal System.Windows.Controls.TabItem ProductsTab;
    internal System.Windows.Controls.Grid ProductsContentRoot;
    internal System.Windows.Controls.Button ProductsManageButton;
    internal System.Windows.Controls.Button ProductsApiButton;
    internal System.Windows.Controls.Button ProductsClearSelectionButton;
    internal System.Windows.Controls.TextBox ProductsSearchTextBox;
    internal System.Windows.Controls.DataGrid ProductsGrid;
    internal System.Windows.Controls.TextBox ProductsCustomNameTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomUnitTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomCategoryTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomDiameterTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomLengthTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomWeightTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomKgPerMlTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomPricePerKgTextBox;
    internal System.Windows.Controls.TextBox ProductsCustomValueTextBox;
    internal System.Windows.Controls.Button ProductsCustomAddButton;
    internal System.Windows.Controls.TextBlock ProductsStatusTextBlock;
    internal System.Windows.Controls.Button ProductsCopyButton;
    internal System.Windows.Controls.ContentControl ApuPresupuestoPiezasHost;
    internal System.Windows.Controls.TabItem TrasladoTab;
    /// <summary>
    /// This is the only field typed with one of the project's own controls rather than a framework
    /// control, so its constructor runs inside CreateNamedElements together with the plain WPF
    /// constructors.
    /// </summary>
    internal TrasladoPanel TrasladoPanelControl;
    internal System.Windows.Controls.TabItem ApuTab;
    internal System.Windows.Controls.ContentControl ApuMainHost;
    internal System.Windows.Controls.TabItem ApuPresupuestoTab;
    internal System.Windows.Controls.ContentControl ApuPresupuestoHost;
    internal System.Windows.Controls.TabItem ApuPresupuestoNTab;
    internal System.Windows.Controls.ContentControl ApuPresupuestoNHost;
    internal System.Windows.Controls.TabItem ApuResumenTab;
    internal System.Windows.Controls.ContentControl ApuResumenHost;
    internal System.Windows.Controls.TabItem ConfigTab;
    internal System.Windows.Controls.ComboBox UiLanguageComboBox;
    internal System.Windows.Controls.Border ConfigCloudStatusBadgeBorder;
    internal System.Windows.Controls.TextBlock ConfigCloudStatusTextBlock;
    internal System.Windows.Controls.TextBlock ConfigCloudUserNameTextBlock;
    internal System.Windows.Controls.TextBlock ConfigCloudUserEmailTextBlock;
    internal System.Windows.Controls.Button ApiSettingsButton;
    internal System.Windows.Controls.TextBlock ConfigCloudFeaturesTextBlock;
    internal System.Windows.Controls.Button ConfigLicenseRefreshButton;
    internal System.Windows.Controls.Border ConfigLicenseStatusBadgeBorder;
    internal System.Windows.Controls.TextBlock ConfigLicenseStatusTextBlock;
    internal System.Windows.Controls.TextBlock ConfigLicensePlanTextBlock;
    internal System.Windows.Controls.TextBlock ConfigLicenseDetailTextBlock;
    internal System.Windows.Controls.TextBlock ConfigLicenseMetaTextBlock;
    internal System.Windows.Controls.Button OpenAiSettingsButton;
    internal System.Windows.Controls.TextBlock ConfigCloudFooterStatusTextBlock;
    internal System.Windows.Controls.Button OpenFloatingWorkspaceButton;

    /// <summary>
    /// Creates each control in block order, subscribes its handlers, and assigns context menus and
    /// popup children. Inside a block a menu's items are created before the menu that lists them.
    /// The method sets no text, size or layout, and it parents no control to another except popup
    /// children and context menu items. Calling it again would replace every field with a fresh,
    /// newly subscribed control.
    /// </summary>
    private void CreateNamedElements()
    {
        // Objects tab
        MainTabControl = new System.Windows.Controls.TabControl();
        // Selector.SelectionChanged is a bubbling routed event. If the layout places combo boxes,
        // grids or the nested tab controls inside this tab control, their selection changes also
        // reach OnMainTabSelectionChanged, with OriginalSource set to the inner control.
        MainTabControl.SelectionChanged += OnMainTabSelectionChanged;
        // PreviewKeyDown and PreviewMouseDown tunnel from the root toward the target. For elements
        // inside this tab control, these handlers see the input before any grid- or box-specific
        // handler does, and setting Handled here stops the input from reaching those handlers.
        MainTabControl.PreviewKeyDown += OnPanelPreviewKeyDown;
        MainTabControl.PreviewMouseDown += OnPanelPreviewMouseDown;

        NameFilterTextBox = new System.Windows.Controls.TextBox();
        // KeyDown bubbles only after the TextBox's own editing logic has run. Keys the text box
        // consumes, such as arrows, Backspace and Delete, are marked handled first and never reach
        // this handler.
        NameFilterTextBox.KeyDown += OnNameFilterKeyDown;
        NameExactCheckBox = new System.Windows.Controls.CheckBox();
        LayerComboBox = new System.Windows.Controls.ComboBox();
        LayerContainsCheckBox = new System.Windows.Controls.CheckBox();
        ObjectTypeComboBox = new System.Windows.Controls.ComboBox();
        DensityTextBox = new System.Windows.Controls.TextBox();
        // Only KeyDown is subscribed here and TextChanged is not, so typing a density value raises
        // nothing in this class until a key that the box does not consume arrives.
        DensityTextBox.KeyDown += OnDensityTextBoxKeyDown;

        SearchButton = new System.Windows.Controls.Button();
        SearchButton.Click += OnSearchClick;
        SelectButton = new System.Windows.Controls.Button();
        SelectButton.Click += OnSelectClick;
        WeightButton = new System.Windows.Controls.Button();
        WeightButton.Click += OnWeightClick;
        ObjIsolateButton = new System.Windows.Controls.Button();
        ObjIsolateButton.Click += OnObjIsolateClick;
        ObjAddSelectionButton = new System.Windows.Controls.Button();
        ObjAddSelectionButton.Click += OnObjAddSelectionClick;
        ObjRefreshButton = new System.Windows.Controls.Button();
        ObjRefreshButton.Click += OnObjRefreshClick;
        ClearButton = new System.Windows.Controls.Button();
        ClearButton.Click += OnClearFiltersClick;
        ObjSummarizeButton = new System.Windows.Controls.Button();
        ObjSummarizeButton.Click += OnObjSummarizeClick;
        ObjUnsummarizeButton = new System.Windows.Controls.Button();
        ObjUnsummarizeButton.Click += OnObjUnsummarizeClick;

        // ResultsGrid gets selection, double-click, key and mouse handlers. PreviewKeyDown runs
        // before DataGrid's own key handling. KeyDown runs only for keys the grid did not mark
        // handled, so navigation keys such as arrows, Tab and Enter, which DataGrid consumes, are
        // visible only to OnResultsGridPreviewKeyDown.
        ResultsGrid = new System.Windows.Controls.DataGrid();
        ResultsGrid.SelectedCellsChanged += OnResultsGridSelectedCellsChanged;
        ResultsGrid.MouseDoubleClick += OnResultsGridMouseDoubleClick;
        ResultsGrid.PreviewKeyDown += OnResultsGridPreviewKeyDown;
        // OnAnyGridCopyKeyDown is subscribed on seven grids: ResultsGrid, InsGrid, ArmSummaryGrid,
        // ArmGrid, AdvanceGrid, CostGrid and ProductsGrid. The event's sender is the grid that
        // raised it, which is how one handler can act on whichever grid had focus.
        ResultsGrid.KeyDown += OnAnyGridCopyKeyDown;
        ResultsGrid.PreviewMouseDown += OnResultsGridPreviewMouseDown;
        // The preview right-button press runs when the button goes down. ContextMenuOpening
        // follows when the menu is about to open, and setting Handled there keeps the menu closed.
        // Opening the menu by keyboard (Shift+F10 or the menu key) raises ContextMenuOpening
        // without a preceding mouse press.
        ResultsGrid.PreviewMouseRightButtonDown += OnResultsGridPreviewMouseRightButtonDown;
        ResultsGrid.ContextMenuOpening += OnResultsGridContextMenuOpening;

        ObjSelectGroupMenuItem = new System.Windows.Controls.MenuItem();
        ObjSelectGroupMenuItem.Click += OnObjSelectGroupClick;
        ObjSortAscMenuItem = new System.Windows.Controls.MenuItem();
        ObjSortAscMenuItem.Click += OnObjSortAscendingClick;
        ObjSortDescMenuItem = new System.Windows.Controls.MenuItem();
        ObjSortDescMenuItem.Click += OnObjSortDescendingClick;
        ObjSortResetMenuItem = new System.Windows.Controls.MenuItem();
        ObjSortResetMenuItem.Click += OnObjSortResetClick;
        // The collection initializer adds whatever objects the four fields hold at this moment.
        // That is why the menu items are created above: built afterwards, the menu would hold
        // nulls instead of the later items. Order in Items is select-group, ascending, descending,
        // reset.
        ResultsGrid.ContextMenu = new System.Windows.Controls.ContextMenu
        {
            Items = { ObjSelectGroupMenuItem, ObjSortAscMenuItem, ObjSortDescMenuItem, ObjSortResetMenuItem }
        };

        ObjCopyButton = new System.Windows.Controls.Button();
        ObjCopyButton.Click += OnObjCopyClick;
        ObjProgressBar = new System.Windows.Controls.ProgressBar();
        StatusTextBlock = new System.Windows.Controls.TextBlock();
        ObjDrawingButton = new System.Windows.Controls.Button();
        ObjDrawingButton.Click += OnObjDrawingClick;
        ObjExportSheetButton = new System.Windows.Controls.Button();
        ObjExportSheetButton.Click += OnObjExportSheetClick;
        ObjExportAllButton = new System.Windows.Controls.Button();
        // OnExportAllClick is also subscribed by InsExportAllButton, ArmExportAllButton,
        // AdvanceExportAllButton and CostExportAllButton, five buttons in all. The handler
        // receives the clicked button as sender.
        ObjExportAllButton.Click += OnExportAllClick;

        // Inserts tab
        InsSearchTextBox = new System.Windows.Controls.TextBox();
        InsSearchTextBox.KeyDown += OnInsSearchKeyDown;
        // KeyDown and PreviewKeyDown are both subscribed on this box. Keys the TextBox consumes
        // for caret movement, such as Up and Down, reach only OnInsSearchPreviewKeyDown, while
        // keys it leaves unhandled reach both handlers, preview first.
        InsSearchTextBox.PreviewKeyDown += OnInsSearchPreviewKeyDown;
        // TextChanged fires on every edit, and it also fires when code assigns Text. Writing a
        // chosen suggestion into the box therefore re-enters OnInsSearchTextChanged.
        InsSearchTextBox.TextChanged += OnInsSearchTextChanged;

        InsSearchSuggestionsPopup = new System.Windows.Controls.Primitives.Popup();
        InsSearchSuggestionsList = new System.Windows.Controls.ListBox();
        // The tunnelling PreviewMouseLeftButtonUp reaches the handler before any ListBoxItem
        // processes the release. Releases anywhere in the list arrive here, including on empty
        // space or the scrollbar, where no item is under the pointer.
        InsSearchSuggestionsList.PreviewMouseLeftButtonUp += OnInsSearchSuggestionClick;
        InsSearchSuggestionsList.KeyDown += OnInsSearchSuggestionKeyDown;
        // The list becomes the popup's single child only here. Any code that shows the popup
        // therefore depends on this method having run first, otherwise both fields are null.
        InsSearchSuggestionsPopup.Child = InsSearchSuggestionsList;

        InsFilterTextBox = new System.Windows.Controls.TextBox();
        InsSearchButton = new System.Windows.Controls.Button();
        InsSearchButton.Click += OnInsSearchClick;
        InsFindButton = new System.Windows.Controls.Button();
        InsFindButton.Click += OnInsFindClick;
        InsIsolateButton = new System.Windows.Controls.Button();
        InsIsolateButton.Click += OnInsIsolateClick;
        InsSelectButton = new System.Windows.Controls.Button();
        InsSelectButton.Click += OnInsSelectClick;
        InsAddSelectionButton = new System.Windows.Controls.Button();
        InsAddSelectionButton.Click += OnInsAddSelectionClick;
        InsClearButton = new System.Windows.Controls.Button();
        InsClearButton.Click += OnInsClearClick;
        // No event is subscribed on this check box, so toggling it triggers nothing by itself. Its
        // IsChecked state matters only when other code reads it.
        InsAdvancedSearchCheckBox = new System.Windows.Controls.CheckBox();

        InsGrid = new System.Windows.Controls.DataGrid();
        // AutoGeneratingColumn fires once per public property while AutoGenerateColumns is true
        // (the DataGrid default) and ItemsSource is set. The handler can cancel a column or
        // replace it. ResultsGrid, AdvanceGrid, CostGrid and ProductsGrid do not subscribe it, so
        // any columns generated for them are used unchanged.
        InsGrid.AutoGeneratingColumn += OnInsGridAutoGeneratingColumn;
        InsGrid.SelectedCellsChanged += OnInsGridSelectedCellsChanged;
        InsGrid.MouseDoubleClick += OnInsGridMouseDoubleClick;
        InsGrid.PreviewKeyDown += OnInsGridPreviewKeyDown;
        InsGrid.KeyDown += OnAnyGridCopyKeyDown;
        InsGrid.PreviewMouseDown += OnInsGridPreviewMouseDown;
        InsGrid.PreviewMouseRightButtonDown += OnInsGridPreviewMouseRightButtonDown;
        InsGrid.ContextMenuOpening += OnInsGridContextMenuOpening;

        InsSortAscMenuItem = new System.Windows.Controls.MenuItem();
        InsSortAscMenuItem.Click += OnInsSortAscendingClick;
        InsSortDescMenuItem = new System.Windows.Controls.MenuItem();
        InsSortDescMenuItem.Click += OnInsSortDescendingClick;
        InsSortResetMenuItem = new System.Windows.Controls.MenuItem();
        InsSortResetMenuItem.Click += OnInsSortResetClick;
        // This menu has three items: ascending, descending and reset. Unlike the ResultsGrid and
        // CostGrid menus, it has no select-group entry.
        InsGrid.ContextMenu = new System.Windows.Controls.ContextMenu
        {
            Items = { InsSortAscMenuItem, InsSortDescMenuItem, InsSortResetMenuItem }
        };

        InsCopyButton = new System.Windows.Controls.Button();
        InsCopyButton.Click += OnInsCopyClick;
        InsProgressBar = new System.Windows.Controls.ProgressBar();
        InsFormFolderTextBox = new System.Windows.Controls.TextBox();
        InsFormBrowseButton = new System.Windows.Controls.Button();
        InsFormBrowseButton.Click += OnInsFormBrowseClick;
        InsDrawingFormButton = new System.Windows.Controls.Button();
        InsDrawingFormButton.Click += OnInsDrawingFormClick;
        InsStatusTextBlock = new System.Windows.Controls.TextBlock();
        InsDrawingButton = new System.Windows.Controls.Button();
        InsDrawingButton.Click += OnInsDrawingClick;
        InsExportSheetButton = new System.Windows.Controls.Button();
        InsExportSheetButton.Click += OnInsExportSheetClick;
        InsExportAllButton = new System.Windows.Controls.Button();
        InsExportAllButton.Click += OnExportAllClick;

        // Reinforcement tab
        ArmFilterTextBox = new System.Windows.Controls.TextBox();
        // The reinforcement tab has two text inputs. ArmFilterTextBox gets only KeyDown, while
        // ArmSearchTextBox below also gets PreviewKeyDown and TextChanged like the inserts search
        // box.
        ArmFilterTextBox.KeyDown += OnArmFilterKeyDown;
        ArmSearchButton = new System.Windows.Controls.Button();
        ArmSearchButton.Click += OnArmSearchClick;
        ArmClassifyButton = new System.Windows.Controls.Button();
        ArmClassifyButton.Click += OnArmClassifyClick;
        ArmCriteriaInfoButton = new System.Windows.Controls.Button();
        ArmCriteriaInfoButton.Click += OnArmCriteriaInfoClick;

        ArmSearchTextBox = new System.Windows.Controls.TextBox();
        ArmSearchTextBox.KeyDown += OnArmSearchKeyDown;
        ArmSearchTextBox.PreviewKeyDown += OnArmSearchPreviewKeyDown;
        ArmSearchTextBox.TextChanged += OnArmSearchTextChanged;

        ArmSearchSuggestionsPopup = new System.Windows.Controls.Primitives.Popup();
        ArmSearchSuggestionsList = new System.Windows.Controls.ListBox();
        ArmSearchSuggestionsList.PreviewMouseLeftButtonUp += OnArmSearchSuggestionClick;
        ArmSearchSuggestionsList.KeyDown += OnArmSearchSuggestionKeyDown;
        // ArmSearchTextBox, ArmSearchSuggestionsPopup and ArmSearchSuggestionsList repeat the
        // inserts wiring one for one, each with its own handlers. Keystrokes in one search box
        // never reach the other box's handlers.
        ArmSearchSuggestionsPopup.Child = ArmSearchSuggestionsList;

        ArmPanelContainsCheckBox = new System.Windows.Controls.CheckBox();
        ArmFindButton = new System.Windows.Controls.Button();
        ArmFindButton.Click += OnArmFindClick;
        ArmSelectPanelButton = new System.Windows.Controls.Button();
        ArmSelectPanelButton.Click += OnArmSelectPanelClick;
        ArmVisibleOnlyCheckBox = new System.Windows.Controls.CheckBox();
        ArmSelectButton = new System.Windows.Controls.Button();
        ArmSelectButton.Click += OnArmSelectClick;
        ArmClearButton = new System.Windows.Controls.Button();
        ArmClearButton.Click += OnArmClearClick;
        ArmMatchFatherButton = new System.Windows.Controls.Button();
        ArmMatchFatherButton.Click += OnArmMatchFatherClick;
        // No handler is subscribed on this nested tab control. Its bubbling SelectionChanged still
        // reaches OnMainTabSelectionChanged if it sits inside MainTabControl.
        ArmTabControl = new System.Windows.Controls.TabControl();

        ArmSummaryGrid = new System.Windows.Controls.DataGrid();
        // BeginningEdit and CellEditEnding make this grid's editing observable. Setting Cancel in
        // BeginningEdit blocks an edit. CellEditEnding runs before the edited value is committed
        // or cancelled, so its handler sees the editing element and the EditAction, not the
        // updated item.
        ArmSummaryGrid.AutoGeneratingColumn += OnArmSummaryGridAutoGeneratingColumn;
        ArmSummaryGrid.BeginningEdit += OnArmSummaryGridBeginningEdit;
        ArmSummaryGrid.CellEditEnding += OnArmSummaryGridCellEditEnding;
        // OnAnyGridPreviewKeyDown is subscribed only here. Every other grid with a preview key
        // handler uses one specific to that grid.
        ArmSummaryGrid.PreviewKeyDown += OnAnyGridPreviewKeyDown;
        ArmSummaryGrid.KeyDown += OnAnyGridCopyKeyDown;

        ArmGrid = new System.Windows.Controls.DataGrid();
        // ArmGrid combines the summary grid's editing events with the selection, double-click, key
        // and mouse events of ResultsGrid and InsGrid, making it the most heavily wired grid in
        // this method.
        ArmGrid.AutoGeneratingColumn += OnArmGridAutoGeneratingColumn;
        ArmGrid.BeginningEdit += OnArmGridBeginningEdit;
        ArmGrid.CellEditEnding += OnArmGridCellEditEnding;
        ArmGrid.SelectedCellsChanged += OnArmGridSelectedCellsChanged;
        ArmGrid.MouseDoubleClick += OnArmGridMouseDoubleClick;
        ArmGrid.PreviewKeyDown += OnArmGridPreviewKeyDown;
        ArmGrid.KeyDown += OnAnyGridCopyKeyDown;
        ArmGrid.PreviewMouseDown += OnArmGridPreviewMouseDown;
        ArmGrid.PreviewMouseRightButtonDown += OnArmGridPreviewMouseRightButtonDown;
        ArmGrid.ContextMenuOpening += OnArmGridContextMenuOpening;

        ArmSelectByMarcaMenuItem = new System.Windows.Controls.MenuItem();
        ArmSelectByMarcaMenuItem.Click += OnArmSelectByMarcaClick;
        // ArmGrid's menu holds a single item. The sort entries the other result grids have are not
        // attached here.
        ArmGrid.ContextMenu = new System.Windows.Controls.ContextMenu
        {
            Items = { ArmSelectByMarcaMenuItem }
        };

        ArmCopyButton = new System.Windows.Controls.Button();
        ArmCopyButton.Click += OnArmCopyClick;
        ArmProgressBar = new System.Windows.Controls.ProgressBar();
        ArmStatusTextBlock = new System.Windows.Controls.TextBlock();
        ArmDrawingButton = new System.Windows.Controls.Button();
        ArmDrawingButton.Click += OnArmDrawingClick;
        ArmDrawingFormButton = new System.Windows.Controls.Button();
        ArmDrawingFormButton.Click += OnArmDrawingFormClick;
        ArmExportSheetButton = new System.Windows.Controls.Button();
        ArmExportSheetButton.Click += OnArmExportSheetClick;
        ArmExportAllButton = new System.Windows.Controls.Button();
        ArmExportAllButton.Click += OnExportAllClick;

        // Progress tab
        AdvanceProjectNameTextBox = new System.Windows.Controls.TextBox();
        AdvanceProjectRefreshButton = new System.Windows.Controls.Button();
        AdvanceProjectRefreshButton.Click += OnAdvanceProjectRefreshClick;
        AdvanceManageButton = new System.Windows.Controls.Button();
        AdvanceManageButton.Click += OnAdvanceManageClick;
        AdvanceAddSelectionButton = new System.Windows.Controls.Button();
        AdvanceAddSelectionButton.Click += OnAdvanceAddSelectionClick;

        AdvanceGrid = new System.Windows.Controls.DataGrid();
        // Both selection events are subscribed. SelectionChanged reports whole items added or
        // removed, while SelectedCellsChanged reports individual cells, so a single click can
        // raise both.
        AdvanceGrid.SelectionChanged += OnAdvanceGridSelectionChanged;
        AdvanceGrid.SelectedCellsChanged += OnAdvanceGridSelectedCellsChanged;
        AdvanceGrid.MouseDoubleClick += OnAdvanceGridMouseDoubleClick;
        // Control raises PreviewMouseDoubleClick before MouseDoubleClick for the same double
        // click. Setting Handled in the preview handler marks the underlying mouse press handled,
        // which can stop the bubbling double-click handler from running.
        AdvanceGrid.PreviewMouseDoubleClick += OnAdvanceGridPreviewMouseDoubleClick;
        AdvanceGrid.PreviewKeyDown += OnAdvanceGridPreviewKeyDown;
        AdvanceGrid.KeyDown += OnAnyGridCopyKeyDown;
        AdvanceGrid.PreviewMouseDown += OnAdvanceGridPreviewMouseDown;
        AdvanceGrid.PreviewMouseRightButtonDown += OnAdvanceGridPreviewMouseRightButtonDown;

        // Unlike the other grids, this menu's items are locals, not fields. After this method
        // returns, advanceMenu.Items is the only way to reach them.
        var advanceMenu = new System.Windows.Controls.ContextMenu();
        // The loop adds five menu items, all sharing OnAdvanceStatusMenuItemClick. None gets a
        // header, tag or command here, so they are distinguishable only by their identity as the
        // sender or by their position in the menu.
        for (int i = 0; i < 5; i++)
        {
            var statusMenuItem = new System.Windows.Controls.MenuItem();
            statusMenuItem.Click += OnAdvanceStatusMenuItemClick;
            advanceMenu.Items.Add(statusMenuItem);
        }
        // The fixed order of additions sets each position in Items. Indices 0 to 4 are the status
        // items, 5 is edit history, 6 is edit plan history, 7 is remove and 8 is sort by date,
        // nine items in all.
        var editHistoryMenuItem = new System.Windows.Controls.MenuItem();
        editHistoryMenuItem.Click += OnAdvanceEditHistoryClick;
        advanceMenu.Items.Add(editHistoryMenuItem);
        var editPlanHistoryMenuItem = new System.Windows.Controls.MenuItem();
        editPlanHistoryMenuItem.Click += OnAdvanceEditPlanHistoryClick;
        advanceMenu.Items.Add(editPlanHistoryMenuItem);
        var removeMenuItem = new System.Windows.Controls.MenuItem();
        removeMenuItem.Click += OnAdvanceRemoveClick;
        advanceMenu.Items.Add(removeMenuItem);
        var sortByDateMenuItem = new System.Windows.Controls.MenuItem();
        sortByDateMenuItem.Click += OnAdvanceSortByDateClick;
        advanceMenu.Items.Add(sortByDateMenuItem);
        // The menu is assigned after all nine items are added. It does not subscribe
        // ContextMenuOpening, so no handler here runs just before it opens.
        AdvanceGrid.ContextMenu = advanceMenu;

        AdvanceCopyButton = new System.Windows.Controls.Button();
        AdvanceCopyButton.Click += OnAdvanceCopyClick;
        AdvanceStatusTextBlock = new System.Windows.Controls.TextBlock();
        AdvanceExport3dButton = new System.Windows.Controls.Button();
        AdvanceExport3dButton.Click += OnAdvanceExportAll3dClick;
        AdvanceExportSheetButton = new System.Windows.Controls.Button();
        AdvanceExportSheetButton.Click += OnAdvanceExportSheetClick;
        AdvanceExportAllButton = new System.Windows.Controls.Button();
        AdvanceExportAllButton.Click += OnExportAllClick;

        AdvanceRequestsNewsBorder = new System.Windows.Controls.Border();
        // Border is not a Control and receives mouse input only where it hit-tests, which means
        // where it has a non-null Background or child content. Empty areas of a border with no
        // background do not raise MouseLeftButtonUp.
        AdvanceRequestsNewsBorder.MouseLeftButtonUp += OnAdvanceRequestsNewsContainerClick;
        AdvanceRequestsNewsTextBlock = new System.Windows.Controls.TextBlock();
        AdvanceRequestsNewsViewButton = new System.Windows.Controls.Button();
        // The news text and the view button have separate entry points: the border's click handler
        // and this button's Click handler.
        AdvanceRequestsNewsViewButton.Click += OnAdvanceViewRequestsNewsClick;
        AdvanceProgressLabel = new System.Windows.Controls.TextBlock();
        AdvanceProgressBar = new System.Windows.Controls.ProgressBar();

        // Production tab
        ProduccionTab = new System.Windows.Controls.TabItem();
        // This handler sees the sub-tab control's own selection changes and any bubbling
        // SelectionChanged from selectors nested inside it. The same events continue upward to
        // MainTabControl unless a handler marks them handled.
        ProduccionSubTabControl = new System.Windows.Controls.TabControl();
        ProduccionSubTabControl.SelectionChanged += OnProduccionSubTabSelectionChanged;

        CostNameFilterTextBox = new System.Windows.Controls.TextBox();
        CostNameFilterTextBox.KeyDown += OnCostNameFilterKeyDown;
        CostNameExactCheckBox = new System.Windows.Controls.CheckBox();
        CostLayerComboBox = new System.Windows.Controls.ComboBox();
        CostLayerContainsCheckBox = new System.Windows.Controls.CheckBox();
        CostUserTextFilterTextBox = new System.Windows.Controls.TextBox();
        CostObjectTypeComboBox = new System.Windows.Controls.ComboBox();
        CostQuantiaTextBox = new System.Windows.Controls.TextBox();
        // Like DensityTextBox, this box raises only KeyDown, so keys the TextBox consumes for
        // editing never reach OnCostQuantiaKeyDown.
        CostQuantiaTextBox.KeyDown += OnCostQuantiaKeyDown;
        CostUseRealQuantiaCheckBox = new System.Windows.Controls.CheckBox();
        // Only Checked is subscribed, so unchecking the box raises no handler here. Setting
        // IsChecked to true from code raises Checked just as a click does.
        CostUseRealQuantiaCheckBox.Checked += OnCostUseRealQuantiaChecked;

        CostSearchButton = new System.Windows.Controls.Button();
        CostSearchButton.Click += OnCostSearchClick;
        CostCalculateButton = new System.Windows.Controls.Button();
        CostCalculateButton.Click += OnCostCalculateClick;
        CostAddSelectionButton = new System.Windows.Controls.Button();
        CostAddSelectionButton.Click += OnCostAddSelectionClick;
        CostIsolateButton = new System.Windows.Controls.Button();
        CostIsolateButton.Click += OnCostIsolateClick;
        CostClearButton = new System.Windows.Controls.Button();
        CostClearButton.Click += OnCostClearClick;
        CostSummarizeButton = new System.Windows.Controls.Button();
        CostSummarizeButton.Click += OnCostSummarizeClick;
        CostUnsummarizeButton = new System.Windows.Controls.Button();
        CostUnsummarizeButton.Click += OnCostUnsummarizeClick;

        CostGrid = new System.Windows.Controls.DataGrid();
        CostGrid.PreviewKeyDown += OnCostGridPreviewKeyDown;
        CostGrid.KeyDown += OnAnyGridCopyKeyDown;
        CostGrid.PreviewMouseDown += OnCostGridPreviewMouseDown;
        CostGrid.MouseDoubleClick += OnCostGridMouseDoubleClick;
        CostGrid.SelectedCellsChanged += OnCostGridSelectedCellsChanged;
        CostGrid.PreviewMouseRightButtonDown += OnCostGridPreviewMouseRightButtonDown;
        // CostGrid mirrors ResultsGrid's selection, double-click, key, mouse and menu wiring, with
        // its own set of handlers.
        CostGrid.ContextMenuOpening += OnCostGridContextMenuOpening;

        CostSelectGroupMenuItem = new System.Windows.Controls.MenuItem();
        CostSelectGroupMenuItem.Click += OnCostSelectGroupClick;
        CostSortAscMenuItem = new System.Windows.Controls.MenuItem();
        CostSortAscMenuItem.Click += OnCostSortAscendingClick;
        CostSortDescMenuItem = new System.Windows.Controls.MenuItem();
        CostSortDescMenuItem.Click += OnCostSortDescendingClick;
        CostSortResetMenuItem = new System.Windows.Controls.MenuItem();
        CostSortResetMenuItem.Click += OnCostSortResetClick;
        // As with ResultsGrid, the four items must exist before this initializer runs. The menu
        // order is select-group, ascending, descending, reset.
        CostGrid.ContextMenu = new System.Windows.Controls.ContextMenu
        {
            Items = { CostSelectGroupMenuItem, CostSortAscMenuItem, CostSortDescMenuItem, CostSortResetMenuItem }
        };

        // The five summary text blocks get no handlers and start with empty text. They change only
        // when code assigns their Text.
        CostTotalVolumeTextBlock = new System.Windows.Controls.TextBlock();
        CostTotalFeTextBlock = new System.Windows.Controls.TextBlock();
        CostTotalMoldTextBlock = new System.Windows.Controls.TextBlock();
        CostGeometriesTextBlock = new System.Windows.Controls.TextBlock();
        CostUnitsTextBlock = new System.Windows.Controls.TextBlock();
        CostCopyButton = new System.Windows.Controls.Button();
        CostCopyButton.Click += OnCostCopyClick;
        CostStatusTextBlock = new System.Windows.Controls.TextBlock();
        CostAiButton = new System.Windows.Controls.Button();
        CostAiButton.Click += OnCostAiClick;
        CostImportSheetButton = new System.Windows.Controls.Button();
        CostImportSheetButton.Click += OnCostImportSheetClick;
        CostExportSheetButton = new System.Windows.Controls.Button();
        CostExportSheetButton.Click += OnCostExportSheetClick;
        CostExportAllButton = new System.Windows.Controls.Button();
        CostExportAllButton.Click += OnExportAllClick;

        // Products tab
        ProductsTab = new System.Windows.Controls.TabItem();
        // The root grid is created empty. The products controls below are not added to it in this
        // method.
        ProductsContentRoot = new System.Windows.Controls.Grid();
        ProductsManageButton = new System.Windows.Controls.Button();
        ProductsManageButton.Click += OnProductsManageClick;
        ProductsApiButton = new System.Windows.Controls.Button();
        ProductsApiButton.Click += OnProductsApiClick;
        ProductsClearSelectionButton = new System.Windows.Controls.Button();
        ProductsClearSelectionButton.Click += OnProductsClearSelectionClick;
        ProductsSearchTextBox = new System.Windows.Controls.TextBox();
        // TextChanged fires on each keystroke and on any code assignment of Text, so the search
        // handler runs once per character typed.
        ProductsSearchTextBox.TextChanged += OnProductsSearchTextChanged;
        ProductsGrid = new System.Windows.Controls.DataGrid();
        // ProductsGrid subscribes only the shared copy-key handler. Unlike the other grids,
        // nothing here reacts to its selection, double-click or context menu.
        ProductsGrid.KeyDown += OnAnyGridCopyKeyDown;
        ProductsCustomNameTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomUnitTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomCategoryTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomDiameterTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomLengthTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomWeightTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomKgPerMlTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomPricePerKgTextBox = new System.Windows.Controls.TextBox();
        // The nine custom-product text boxes have no handlers. ProductsCustomAddButton is the only
        // wired control in that group.
        ProductsCustomValueTextBox = new System.Windows.Controls.TextBox();
        ProductsCustomAddButton = new System.Windows.Controls.Button();
        ProductsCustomAddButton.Click += OnProductsCustomAddClick;
        ProductsStatusTextBlock = new System.Windows.Controls.TextBlock();
        ProductsCopyButton = new System.Windows.Controls.Button();
        ProductsCopyButton.Click += OnProductsCopyClick;

        // Budget hosts
        ApuPresupuestoPiezasHost = new System.Windows.Controls.ContentControl();
        TrasladoTab = new System.Windows.Controls.TabItem();
        // TrasladoPanel is constructed here rather than by a framework type, so anything its
        // constructor does happens during CreateNamedElements, after the earlier blocks are
        // already built.
        TrasladoPanelControl = new TrasladoPanel();
        ApuTab = new System.Windows.Controls.TabItem();
        ApuMainHost = new System.Windows.Controls.ContentControl();
        ApuPresupuestoTab = new System.Windows.Controls.TabItem();
        ApuPresupuestoHost = new System.Windows.Controls.ContentControl();
        ApuPresupuestoNTab = new System.Windows.Controls.TabItem();
        ApuPresupuestoNHost = new System.Windows.Controls.ContentControl();
        ApuResumenTab = new System.Windows.Controls.TabItem();
        ApuResumenHost = new System.Windows.Controls.ContentControl();

        // Configuration tab
        ConfigTab = new System.Windows.Controls.TabItem();
        UiLanguageComboBox = new System.Windows.Controls.ComboBox();
        // SelectionChanged also fires when code sets SelectedItem or SelectedIndex. Initialising
        // the combo box's selection therefore runs OnUiLanguageSelectionChanged as if the user had
        // chosen a language.
        UiLanguageComboBox.SelectionChanged += OnUiLanguageSelectionChanged;
        // The two badge borders and the cloud and license text blocks get no handlers. They are
        // output-only controls whose content comes from code.
        ConfigCloudStatusBadgeBorder = new System.Windows.Controls.Border();
        ConfigCloudStatusTextBlock = new System.Windows.Controls.TextBlock();
        ConfigCloudUserNameTextBlock = new System.Windows.Controls.TextBlock();
        ConfigCloudUserEmailTextBlock = new System.Windows.Controls.TextBlock();
        ApiSettingsButton = new System.Windows.Controls.Button();
        ApiSettingsButton.Click += OnApiSettingsClick;
        ConfigCloudFeaturesTextBlock = new System.Windows.Controls.TextBlock();
        ConfigLicenseRefreshButton = new System.Windows.Controls.Button();
        // The license refresh button is wired to the handler named
        // OnRefreshConfigCloudStatusClick. This block has no separate license-only refresh
        // handler.
        ConfigLicenseRefreshButton.Click += OnRefreshConfigCloudStatusClick;
        ConfigLicenseStatusBadgeBorder = new System.Windows.Controls.Border();
        ConfigLicenseStatusTextBlock = new System.Windows.Controls.TextBlock();
        ConfigLicensePlanTextBlock = new System.Windows.Controls.TextBlock();
        ConfigLicenseDetailTextBlock = new System.Windows.Controls.TextBlock();
        ConfigLicenseMetaTextBlock = new System.Windows.Controls.TextBlock();
        OpenAiSettingsButton = new System.Windows.Controls.Button();
        OpenAiSettingsButton.Click += OnOpenAiSettingsClick;
        ConfigCloudFooterStatusTextBlock = new System.Windows.Controls.TextBlock();
        OpenFloatingWorkspaceButton = new System.Windows.Controls.Button();
        // This is the last control created. Once this line runs, every field declared above holds
        // a non-null control.
        OpenFloatingWorkspaceButton.Click += OnOpenFloatingWorkspaceClick;
    }
}
