/*
 * Drives the M2D preview and a modeless settings window built in code. The preview takes the
 * current settings and asks Make2DPlusCommand for a preview of the selected object, passing the
 * separation, front face, enabled faces and curve styles. It shows the returned status text and
 * saves user settings. The settings window edits the separation, the front face, which of six
 * faces are enabled, and each curve's color, line type and thickness, through fields the panel
 * holds. Only one window exists at a time, and closing it commits edits, syncs and saves settings,
 * then releases every reference.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorviLin.Commands;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexLayoutPanel
    {
        private void OnM2DPreviewClick(object sender, RoutedEventArgs e)
        {
            SyncPreviewConfigFromWindow();
            LayoutStatusText.Text = Make2DPlusCommand.BuildPreviewFromPanel(
                _m2dSelectedObjectId, _m2dSep, _m2dFrontFace, BuildEnabledFaces(), BuildStyleRequests());
            RefreshViewMappingStatuses();
            SaveM2DUserSettings();
        }

        private void OnM2DOpenCurveConfigClick(object sender, RoutedEventArgs e)
        {
            // Only one config window exists at a time, so a second click brings the open one
            // forward.
            if (_m2dCurveConfigWindow != null)
            {
                _m2dCurveConfigWindow.Activate();
                return;
            }

            RefreshM2DAvailableLineTypes();
            var root = new StackPanel { Margin = new Thickness(10) };

            root.Children.Add(new TextBlock { Text = "Separación entre vistas" });
            // Separation is shown in invariant culture with up to six decimals, so 2.5 shows as
            // "2.5" and 10 as "10".
            _m2dSepConfigTextBox = new TextBox { Text = _m2dSep.ToString("0.######", CultureInfo.InvariantCulture), Margin = new Thickness(0, 2, 0, 8) };
            root.Children.Add(_m2dSepConfigTextBox);

            root.Children.Add(new TextBlock { Text = "Vista frontal" });
            _m2dFrontFaceConfigComboBox = new ComboBox { ItemsSource = Make2DPlusCommand.GetFrontFaceOptionsForPanel(), SelectedItem = _m2dFrontFace, Margin = new Thickness(0, 2, 0, 8) };
            ApplyDarkComboBoxStyle(_m2dFrontFaceConfigComboBox);
            root.Children.Add(_m2dFrontFaceConfigComboBox);

            root.Children.Add(new TextBlock { Text = "Vistas" });
            var faces = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
            CheckBox AddFace(string key)
            {
                // A face missing from _m2dFacesEnabled starts unchecked.
                var box = new CheckBox { Content = key, IsChecked = _m2dFacesEnabled.TryGetValue(key, out var on) && on, Margin = new Thickness(0, 0, 10, 4) };
                faces.Children.Add(box);
                return box;
            }
            _m2dFaceFrontConfigCheckBox = AddFace("Front");
            _m2dFaceBackConfigCheckBox = AddFace("Back");
            _m2dFaceRightConfigCheckBox = AddFace("Right");
            _m2dFaceLeftConfigCheckBox = AddFace("Left");
            _m2dFaceTopConfigCheckBox = AddFace("Top");
            _m2dFaceBottomConfigCheckBox = AddFace("Bottom");
            root.Children.Add(faces);

            // The style applies only while a cell is being edited, giving the dropdown items the
            // dark grid item style.
            var comboStyle = new Style(typeof(ComboBox));
            comboStyle.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, BuildDarkGridComboItemStyle()));
            // The row set is fixed: the grid edits the existing _m2dCurveRows but cannot add or
            // delete rows.
            var grid = new DataGrid { ItemsSource = _m2dCurveRows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Height = 240 };
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Usar", Binding = new Binding(nameof(M2DCurveRow.Enabled)) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Curva", Binding = new Binding(nameof(M2DCurveRow.Label)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = "Color", ItemsSource = M2DAvailableColors, SelectedItemBinding = new Binding(nameof(M2DCurveRow.Color)), EditingElementStyle = comboStyle });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = "Tipo de línea", ItemsSource = M2DAvailablePatterns, SelectedItemBinding = new Binding(nameof(M2DCurveRow.Pattern)), EditingElementStyle = comboStyle });
            grid.Columns.Add(new DataGridTextColumn { Header = "Grosor", Binding = new Binding(nameof(M2DCurveRow.Thickness)) });
            root.Children.Add(grid);

            var close = new Button { Content = "Cerrar", Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            root.Children.Add(close);

            // The window's height follows its content, and the owner ties it to the panel's
            // window.
            _m2dCurveConfigWindow = new Window
            {
                Title = "Configuración de curvas M2D",
                Width = 520,
                SizeToContent = SizeToContent.Height,
                Owner = Window.GetWindow(this),
                Content = root
            };
            close.Click += (_, _) => _m2dCurveConfigWindow?.Close();
            _m2dCurveConfigWindow.Closed += (_, _) =>
            {
                // Commits any pending row edit first; otherwise a cell still being edited when the
                // window closes would not reach its bound row before settings are saved.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                SyncPreviewConfigFromWindow();
                Make2DPlusCommand.SetFrontFaceForPanel(_m2dFrontFace);
                SaveM2DUserSettings();
                RefreshViewMappingStatuses();
                // Clearing the field lets the next click build a fresh window, and the control
                // references are dropped along with it.
                _m2dCurveConfigWindow = null;
                _m2dSepConfigTextBox = null;
                _m2dFrontFaceConfigComboBox = null;
                _m2dFaceFrontConfigCheckBox = _m2dFaceBackConfigCheckBox = _m2dFaceRightConfigCheckBox = null;
                _m2dFaceLeftConfigCheckBox = _m2dFaceTopConfigCheckBox = _m2dFaceBottomConfigCheckBox = null;
            };
            // Show rather than ShowDialog keeps the window modeless, so the panel stays usable
            // while it is open.
            _m2dCurveConfigWindow.Show();
        }
    }
}
