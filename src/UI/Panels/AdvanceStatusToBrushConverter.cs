/*
 * Maps an AdvanceStatus to one of four shared coloured brushes for WPF bindings, falling back to a
 * transparent brush for non-status input or unlisted values, while converting back always yields
 * AdvanceStatus.None.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using NorviLin.UI.Models;

namespace NorviLin.UI.Panels
{
    public sealed class AdvanceStatusToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Brushes.Transparent is already frozen by WPF, so the static constructor leaves it alone.
        /// </summary>
        private static readonly SolidColorBrush NoneBrush = Brushes.Transparent;
        private static readonly SolidColorBrush AtrasadoBrush = new SolidColorBrush(Color.FromRgb(210, 74, 74));
        private static readonly SolidColorBrush EnEjecucionBrush = new SolidColorBrush(Color.FromRgb(230, 150, 40));
        private static readonly SolidColorBrush TerminadoBrush = new SolidColorBrush(Color.FromRgb(84, 160, 84));
        private static readonly SolidColorBrush ModificarBrush = new SolidColorBrush(Color.FromRgb(56, 132, 255));

        /// <summary>
        /// Freezing makes the shared static brushes immutable and usable from any thread.
        /// </summary>
        static AdvanceStatusToBrushConverter()
        {
            AtrasadoBrush.Freeze();
            EnEjecucionBrush.Freeze();
            TerminadoBrush.Freeze();
            ModificarBrush.Freeze();
        }

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is AdvanceStatus status)
            {
                // Any other status, including None, falls through to the transparent brush.
                return status switch
                {
                    AdvanceStatus.Atrasado => AtrasadoBrush,
                    AdvanceStatus.EnEjecucion => EnEjecucionBrush,
                    AdvanceStatus.Terminado => TerminadoBrush,
                    AdvanceStatus.Modificar => ModificarBrush,
                    _ => NoneBrush
                };
            }
            // Null or non-AdvanceStatus values, such as a boxed int, also get the transparent
            // brush.
            return NoneBrush;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Colours are not mapped back to statuses, so every call returns None whatever the
            // value.
            return AdvanceStatus.None;
        }
    }
}
