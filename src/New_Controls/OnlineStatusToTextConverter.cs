/*
 * One-way WPF value converters that turn an OnlineStatus into a label, a brush and a visibility
 * for bindings. The text and colour converters give the Online look ("ONLINE", green) for unlisted
 * enum values and for anything that is not an OnlineStatus, null included. Every ConvertBack
 * throws NotSupportedException, so these suit OneWay bindings only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Drasavex.New_Controls
{
    // ------------------ Converters --------------------
    // OnlineStatus converter - converts status to text
    public class OnlineStatusToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-OnlineStatus value skips the switch and is shown as "ONLINE", the same
            // as a real Online status.
            if (value is OnlineStatus status)
            {
                switch (status)
                {
                    case OnlineStatus.Online:
                        return "ONLINE";
                    case OnlineStatus.GMOnly:
                        return "GM ONLY";
                    case OnlineStatus.Offline:
                        return "OFFLINE";
                    case OnlineStatus.Automatic:
                        return "CHECKING...";
                    // Reached by enum values outside the named ones, such as an int cast to
                    // OnlineStatus.
                    default:
                        return "ONLINE";
                }
            }
            return "ONLINE";
        }

        /// <summary>
        /// Two-way bindings would hit this exception when the target changes.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    // OnlineStatus to Color converter
    public class OnlineStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Each call creates a new brush instead of sharing one.
            if (value is OnlineStatus status)
            {
                switch (status)
                {
                    case OnlineStatus.Online:
                        return new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
                    case OnlineStatus.GMOnly:
                        return new SolidColorBrush(Color.FromRgb(255, 193, 7)); // Amber
                    case OnlineStatus.Offline:
                        return new SolidColorBrush(Color.FromRgb(172, 18, 0)); // Red
                    case OnlineStatus.Automatic:
                        return new SolidColorBrush(Color.FromRgb(128, 128, 128)); // Gray
                    default:
                        // Unlisted values get the same green as Online, matching the text
                        // converter's fallback.
                        return new SolidColorBrush(Color.FromRgb(76, 175, 80));
                }
            }
            return new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    // OnlineStatus to Visibility converter
    public class OnlineStatusToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible for every OnlineStatus, Offline included; only null or another type
            // collapses the element.
            return value is OnlineStatus ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
