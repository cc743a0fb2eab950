/*
 * Builds the editor's left panel and the navigator tree, and handles the navigator's mouse, drag
 * and drop, and context-menu actions. RefreshAll redraws the left panel, canvas and inspector, and
 * the navigator only while its overlay is visible. The left panel shows either the widget library,
 * filtered by search text, or section-layout buttons above the block tree. AddNavigatorItem draws
 * each block and recurses into its layout children, indenting by depth and skipping collapsed
 * subtrees. Validation runs in RefreshNavigator, which fills _navigatorIssues; the left-panel tree
 * reuses that dictionary and shows warnings from the latest run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using static NorviLin.UI.Panels.ApuPanel;

namespace NorviLin.UI.Windows
{
    public partial class BudgetNDocumentEditorWindow : Window
    {
        /// <summary>
        /// Every new section starts with gap 10 and padding 14, its title hidden and KeepTogether
        /// off; callers set LayoutMode and ColumnRatios afterwards.
        /// </summary>
        private static BudgetNBlockVm NewSection(string title, int columns) => new(CosteoPdfSectionKind.Seccion)
        {
            Title = title,
            SectionLayout = new BudgetNSectionLayoutState
            {
                Columns = columns,
                Gap = 10,
                Padding = 14,
                ShowTitle = false,
                KeepTogether = false
            }
        };

        private void RefreshAll()
        {
            RefreshLeftPanel();
            RefreshCanvas();
            RefreshInspector();
            // The navigator is rebuilt only while shown, because RefreshNavigator also re-runs
            // validation over every block.
            if (NavigatorOverlay is not null && NavigatorOverlay.Visibility == Visibility.Visible)
            {
                RefreshNavigator();
            }
        }

        private void RefreshLeftPanel()
        {
            // Children are only ever appended, so the host is cleared first; without this each
            // refresh would stack a second copy.
            LeftPanelHost.Children.Clear();
            // Tab index 1 is the structure view; any other index falls through to the library list
            // below.
            if (LeftTabControl.SelectedIndex == 1)
            {
                AddSectionLayoutButtons();
                var navigatorItems = GetRootBlocks();
                foreach (var block in navigatorItems)
                {
                    AddNavigatorItem(block, 0, LeftPanelHost);
                }
                // The hint appears only when there are no root blocks at all.
                if (navigatorItems.Count == 0)
                {
                    LeftPanelHost.Children.Add(new TextBlock { Text = "Sin bloques. Añade uno desde Widgets.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray });
                }
                // The structure view returns here, so the library list is never built on top of
                // it.
                return;
            }
            // An empty or whitespace-only search shows every item. Otherwise an item stays if its
            // Name or Hint contains the text, ignoring case: "tab" keeps an item named "Tabla".
            // Groups keep the order in which each Category first appears.
            var filter = (LibrarySearchTextBox.Text ?? string.Empty).Trim();
            foreach (var group in Library.Where(x => filter.Length == 0 || x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) || x.Hint.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList().GroupBy(x => x.Category))
            {
                LeftPanelHost.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 5) });
                foreach (var item in group)
                {
                    var button = new Button { Tag = item, Margin = new Thickness(0, 0, 0, 6), HorizontalContentAlignment = HorizontalAlignment.Left };
                    // Library buttons are wired through Preview mouse events rather than Click, so
                    // pressing, moving and releasing can be handled as a drag from the library.
                    button.PreviewMouseLeftButtonDown += OnLibraryItemMouseLeftButtonDown;
                    button.PreviewMouseLeftButtonUp += OnLibraryItemMouseLeftButtonUp;
                    button.PreviewMouseMove += OnLibraryItemMouseMove;
                    var itemLayout = new DockPanel();
                    itemLayout.Children.Add(new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromArgb(30,231,123,46)), Child = new TextBlock { Text = item.Icon, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(231,123,46)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
                    var stack = new StackPanel { Margin = new Thickness(8,0,0,0) }; stack.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold }); stack.Children.Add(new TextBlock { Text = item.Hint, TextWrapping = TextWrapping.Wrap, Opacity = .72, FontSize = 10, Margin = new Thickness(0,2,0,0) });
                    itemLayout.Children.Add(stack);
                    button.Content = itemLayout;
                    LeftPanelHost.Children.Add(button);
                }
            }
        }
        private void AddSectionLayoutButtons()
        {
            // Every button in this area shares one click handler, which reads Tag: an int is a
            // column count and a string is a layout mode. This button's Tag of 1 gives a
            // one-column grid.
            var add = new Button { Content = "+ Añadir sección", Tag = 1, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0,0,0,8) };
            add.Click += OnAddSectionLayoutClick;
            LeftPanelHost.Children.Add(add);
            LeftPanelHost.Children.Add(new TextBlock { Text = "Secciones de página", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,4,0,4) });
            LeftPanelHost.Children.Add(new TextBlock { Text = "Primero crea la estructura; luego arrastra widgets dentro de cada sección.", TextWrapping = TextWrapping.Wrap, Opacity = .72, FontSize = 10, Margin = new Thickness(0,0,0,8) });
            var row = new WrapPanel { Margin = new Thickness(0,0,0,10) };
            foreach (var columns in new[] { 1, 2, 3 })
            {
                var button = new Button { Content = columns == 1 ? "▦  1 col." : $"▦  {columns} col.", Tag = columns, Margin = new Thickness(0,0,5,5) };
                button.Click += OnAddSectionLayoutClick;
                row.Children.Add(button);
            }
            LeftPanelHost.Children.Add(row);
            var advancedRow = new WrapPanel { Margin = new Thickness(0,0,0,10) };
            foreach (var (Label, Mode) in new[]{("Flex columna","FlexColumn"),("Flex fila","FlexRow"),("30/70","Grid30_70"),("70/30","Grid70_30"),("Grid 2×2","Grid2"),("Grid 3×3","Grid3")})
            {
                var button = new Button { Content = Label, Tag = Mode, Margin = new Thickness(0,0,5,5) };
                button.Click += OnAddSectionLayoutClick;
                advancedRow.Children.Add(button);
            }
            LeftPanelHost.Children.Add(advancedRow);
            LeftPanelHost.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(82,88,94)), Margin = new Thickness(0,0,0,8) });
        }
        private void OnAddSectionLayoutClick(object sender, RoutedEventArgs e)
        {
            var value = (sender as FrameworkElement)?.Tag;
            // Any Tag that is not an int starts at one column; the mode strings below then
            // override the count.
            var columns = value is int number ? number : 1;
            var mode = "Grid"; var ratios = new List<double>();
            // An unrecognised string keeps mode "Grid" with one column and no ratios. Ratios are
            // relative weights: Grid30_70 gives [3, 7], a 30/70 split over two columns.
            if (value is string text) switch (text) {
                case "FlexColumn": mode = "FlexColumn"; columns = 1; break;
                case "FlexRow": mode = "FlexRow"; columns = 2; break;
                case "Grid30_70": columns = 2; ratios.AddRange(new[]{3d,7d}); break;
                case "Grid70_30": columns = 2; ratios.AddRange(new[]{7d,3d}); break;
                case "Grid2": columns = 2; break; case "Grid3": columns = 3; break;
            }
            // History is captured before any change, so undo returns to the state without the new
            // section.
            CaptureHistory(); MarkDirty();
            // The title is pluralised from the count: 1 gives "1 columna" and 3 gives "3
            // columnas".
            var section = NewSection($"Nuevo contenedor · {columns} columna{(columns == 1 ? string.Empty : "s")}", columns);
            section.SectionLayout.LayoutMode = mode;
            section.SectionLayout.ColumnRatios = ratios;
            // The section nests inside the selected block only when that block is a container;
            // otherwise ContainerId keeps the value NewSection gave it.
            if (_selected?.IsContainer == true) section.ContainerId = _selected.Id;
            _blocks.Add(section);
            // The layout of the receiving container is normalised after the section is added, so
            // the new child is included.
            NormalizeContainerLayout(section.ContainerId);
            // Selecting before RefreshAll lets the redraw show the new section as selected, with a
            // bold title in the tree.
            _selected = section;
            StatusTextBlock.Text = "Sección creada. Arrastra widgets desde la biblioteca dentro de ella.";
            RefreshAll();
        }
        private void AddNavigatorItem(BudgetNBlockVm block, int depth, Panel host)
        {
            // Left margin is depth × 14, so a block three levels down is indented 42 units.
            var border = new Border { Padding = new Thickness(7,5,4,5), Margin = new Thickness(depth * 14,0,0,4), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(210,216,222)), CornerRadius = new CornerRadius(4), Cursor = Cursors.Hand };
            var content = new Grid();
            // Four columns: expander, a 5-wide accent bar, the title stack, and status icons.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var children = GetLayoutChildren(block);
            // Only blocks with layout children get an expander.
            if (children.Count > 0)
            {
                var expander = new Button { Content = _collapsedNavigatorIds.Contains(block.Id) ? "›" : "⌄", Width = 22, Padding = new Thickness(2), Margin = new Thickness(0,0,5,0), ToolTip = "Expandir o contraer" };
                // HashSet.Add returns false when the id is already present, so one call either
                // collapses the block or, on failure, removes the id and expands it. Handled stops
                // the click from also selecting the block.
                expander.Click += (_, args) => { if (!_collapsedNavigatorIds.Add(block.Id)) _collapsedNavigatorIds.Remove(block.Id); args.Handled = true; RefreshNavigator(); RefreshLeftPanel(); };
                content.Children.Add(expander);
            }
            var accent = new Border { Background = block.DisplayAccentBrush, CornerRadius = new CornerRadius(2) };
            Grid.SetColumn(accent, 1);
            content.Children.Add(accent);
            var text = new StackPanel { Margin = new Thickness(7,0,0,0) };
            text.Children.Add(new TextBlock { Text = block.DisplayTitle, FontWeight = ReferenceEquals(block,_selected) ? FontWeights.Bold : FontWeights.Normal });
            text.Children.Add(new TextBlock { Text = block.DisplayType, FontSize = 9, Opacity = .65 });
            Grid.SetColumn(text, 2);
            content.Children.Add(text);
            // The warning mark and tooltip read _navigatorIssues as left by the latest
            // RefreshNavigator, so they do not change until validation runs again.
            var statusIcons = new TextBlock { Text = (IsHidden(block) ? "◉" : string.Empty) + (IsLocked(block) ? "🔒" : string.Empty) + (_navigatorIssues.ContainsKey(block.Id) ? " ⚠" : string.Empty), Foreground = _navigatorIssues.ContainsKey(block.Id) ? Brushes.DarkOrange : Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, ToolTip = _navigatorIssues.TryGetValue(block.Id, out var nodeIssues) ? string.Join(Environment.NewLine, nodeIssues.Select(issue => issue.Message)) : null };
            Grid.SetColumn(statusIcons, 3);
            content.Children.Add(statusIcons);
            border.Child = content;
            border.ContextMenu = BuildNavigatorContextMenu(block);
            border.AllowDrop = true;
            // Presses on the expander button, or anything inside it, are ignored, so toggling does
            // not select the block or arm a drag. Otherwise the block is selected and the start
            // point and block are stored for the move handler.
            border.PreviewMouseLeftButtonDown += (_, args) => { if (args.OriginalSource is DependencyObject source && content.Children.OfType<Button>().Any(button => ReferenceEquals(button, source) || button.IsAncestorOf(source))) return; SelectBlock(block); _navigatorDragStartPoint = args.GetPosition(this); _navigatorDraggedBlock = block; args.Handled = true; };
            border.PreviewMouseMove += (_, args) => {
                if (args.LeftButton != MouseButtonState.Pressed || _navigatorDraggedBlock is null) return;
                var point = args.GetPosition(this);
                // The drag waits until the pointer passes the system minimum drag distance on
                // either axis; a move smaller than that on both axes is treated as a plain click.
                if (Math.Abs(point.X - _navigatorDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(point.Y - _navigatorDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // The pending block is cleared before BeginSelectedDrag, so one press starts at
                // most one drag.
                var draggedBlock = _navigatorDraggedBlock; _navigatorDraggedBlock = null;
                BeginSelectedDrag(draggedBlock);
            };
            border.DragOver += (_, args) => OnNavigatorDragOver(block, border, args);
            border.DragLeave += (_, _) => RestoreNavigatorBorder(block, border);
            border.Drop += (_, args) => OnNavigatorDrop(block, border, args);
            host.Children.Add(border);
            // A collapsed block is still drawn, but its descendants are skipped.
            if (_collapsedNavigatorIds.Contains(block.Id)) return;
            foreach (var child in children) AddNavigatorItem(child, depth + 1, host);
        }
        private void RefreshNavigator()
        {
            if (NavigatorHost is null) return;
            NavigatorHost.Children.Clear();
            _navigatorIssues.Clear();
            // Issues with a blank NodeId are dropped, because they cannot be attached to a row;
            // the others are grouped into one list per node id.
            foreach (var issue in BudgetNDocumentValidator.Validate(_blocks.Select(block => block.ToSectionDefinition())).Where(issue => !string.IsNullOrWhiteSpace(issue.NodeId)))
            {
                if (!_navigatorIssues.TryGetValue(issue.NodeId!, out var issues)) _navigatorIssues[issue.NodeId!] = issues = new List<BudgetNValidationIssue>();
                issues.Add(issue);
            }
            foreach (var block in GetRootBlocks()) AddNavigatorItem(block, 0, NavigatorHost);
        }
        private ContextMenu BuildNavigatorContextMenu(BudgetNBlockVm block)
        {
            var menu = new ContextMenu();
            // Each item selects its block before running the action, so actions that work on the
            // selection (CopyBlock, AddContainer, RemoveSelected) apply to the block that was
            // right-clicked. "Editar" only selects.
            void Add(string text, Action action) { var item = new MenuItem { Header = text }; item.Click += (_, _) => { Select(block); action(); }; menu.Items.Add(item); }
            // The Mostrar/Ocultar and Desbloquear/Bloquear labels are fixed when the menu is
            // built, which happens again on every refresh.
            Add("Editar", () => { }); Add("Duplicar", () => { if (CanMove(block)) CopyBlock(); }); Add(IsHidden(block) ? "Mostrar" : "Ocultar", () => ToggleHidden(block)); Add(IsLocked(block) ? "Desbloquear" : "Bloquear", () => ToggleLocked(block));
            if (block.IsContainer) Add("Añadir contenedor hijo", AddContainer);
            menu.Items.Add(new Separator()); Add("Eliminar", RemoveSelected);
            return menu;
        }
        private void OnNavigatorDragOver(BudgetNBlockVm target, Border border, DragEventArgs e)
        {
            var isLibraryDrag = e.Data.GetDataPresent(typeof(LibraryItem));
            var isBlockDrag = e.Data.GetDataPresent(BlockDragFormat);
            // A library item is copied in and an existing block is moved; any other data is
            // refused, and the border is left as it is.
            e.Effects = isLibraryDrag ? DragDropEffects.Copy : isBlockDrag ? DragDropEffects.Move : DragDropEffects.None;
            if (e.Effects == DragDropEffects.None) return;
            var position = e.GetPosition(border);
            // On a plain block, the lower half of its row means "insert after" and the upper half
            // "before"; a container always takes the drop inside.
            _dropAfter = !target.IsContainer && position.Y >= border.ActualHeight / 2;
            // A container drop goes to the first row after its last occupied one, taking
            // max(LayoutRow + max(1, span)). Children at row 0 (span 1) and row 2 (span 2) give
            // max(1, 4) = 4. A container with no children gives 0.
            _dropRow = target.IsContainer ? GetLayoutChildren(target).Select(child => child.LayoutRow + Math.Max(1, child.LayoutRowSpan)).DefaultIfEmpty(0).Max() : 0;
            _dropColumn = 0;
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(231,123,46));
            // A thicker bottom or top edge shows the after or before insertion point; a container
            // gets a uniform 2-unit border.
            border.BorderThickness = target.IsContainer ? new Thickness(2) : (_dropAfter ? new Thickness(1,1,1,3) : new Thickness(1,3,1,1));
            e.Handled = true;
        }
        private void OnNavigatorDrop(BudgetNBlockVm target, Border border, DragEventArgs e)
        { OnBlockDrop(target,e); RestoreNavigatorBorder(target, border); _navigatorDraggedBlock = null; }
        private static void RestoreNavigatorBorder(BudgetNBlockVm block, Border border)
        { border.BorderThickness=new Thickness(1); border.BorderBrush=new SolidColorBrush(Color.FromRgb(210,216,222)); }
        private void OnExpandNavigatorClick(object sender, RoutedEventArgs e)
        {
            _collapsedNavigatorIds.Clear();
            RefreshNavigator();
            RefreshLeftPanel();
        }
        private void OnCollapseNavigatorClick(object sender, RoutedEventArgs e)
        {
            _collapsedNavigatorIds.Clear();
            // Only containers are added, since only blocks with children show an expander.
            foreach (var container in _blocks.Where(block => block.IsContainer)) _collapsedNavigatorIds.Add(container.Id);
            RefreshNavigator();
            RefreshLeftPanel();
        }
        private void OnToggleNavigatorClick(object sender, RoutedEventArgs e)
        {
            NavigatorOverlay.Visibility = NavigatorOverlay.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // Hiding the overlay skips the rebuild and the validation run.
            if (NavigatorOverlay.Visibility == Visibility.Visible) RefreshNavigator();
        }
        private void OnCanvasModeClick(object sender, RoutedEventArgs e)
        {
            // Only a Tag equal to "Design", ignoring case, turns on design mode; any other tag, or
            // none, gives document mode.
            _canvasDesignMode = string.Equals((sender as FrameworkElement)?.Tag as string, "Design", StringComparison.OrdinalIgnoreCase);
            CanvasStateTextBlock.Text = _canvasDesignMode ? "Modo Diseño · selecciona, mueve o anida elementos" : "Modo Documento · vista limpia del contenido final";
            RefreshCanvas();
        }
        private void RefreshCanvas()
        {
            CanvasHost.Children.Clear();
            // Hidden root blocks are skipped; every other root is built by BuildCanvasBlock at
            // depth 0.
            foreach (var block in GetRootBlocks().Where(x => !IsHidden(x)))
            {
                CanvasHost.Children.Add(BuildCanvasBlock(block, 0));
            }
        }
    }
}
