/*
 * Lets the user choose an algorithm, either Distribuir or Simple, for each type in a list and
 * returns the choices as a dictionary. The constructor builds one AlgorithmRow per type from the
 * current choices and binds the rows to the grid, so edits change the rows in place. Algorithms is
 * rebuilt from Rows on each read, and Save sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace NorviLin.UI.Windows
{
    public partial class ArmaduraAlgorithmConfigWindow : Window
    {
        /// <summary>
        /// Grid row that pairs a fixed type with an editable algorithm name and raises
        /// PropertyChanged only when the value really changes.
        /// </summary>
        public sealed class AlgorithmRow : INotifyPropertyChanged
        {
            private string _algorithm;

            public AlgorithmRow(string type, string algorithm)
            {
                Type = type;
                _algorithm = algorithm;
            }

            public string Type { get; }

            public string Algorithm
            {
                get => _algorithm;
                set
                {
                    // Blank or null input becomes Simple and other text is trimmed, so "
                    // Distribuir " is stored as "Distribuir"; setting the already-stored value
                    // raises no event.
                    var normalized = string.IsNullOrWhiteSpace(value) ? "Simple" : value.Trim();
                    if(_algorithm == normalized)
                    {
                        return;
                    }

                    _algorithm = normalized;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Algorithm)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        public ObservableCollection<AlgorithmRow> Rows { get; } = new ObservableCollection<AlgorithmRow>();

        public IReadOnlyDictionary<string, string> Algorithms
            => Rows.ToDictionary(row => row.Type, row => row.Algorithm);

        public ArmaduraAlgorithmConfigWindow(IEnumerable<string> types, IReadOnlyDictionary<string, string> current)
        {
            InitializeComponent();

            AlgorithmColumn.ItemsSource = new[] { "Distribuir", "Simple" };

            foreach(var type in types)
            {
                // A type missing from current, or mapped to a blank value, starts as Simple; a
                // present value is kept as given, without trimming.
                var selected = current.TryGetValue(type, out var value) && !string.IsNullOrWhiteSpace(value)
                    ? value
                    : "Simple";
                Rows.Add(new AlgorithmRow(type, selected));
            }

            AlgorithmsGrid.ItemsSource = Rows;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
