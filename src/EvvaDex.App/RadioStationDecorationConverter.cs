/*
 * Returns a heart when the parameter is "favourite" and the station identifier is in the set
 * passed second; otherwise it returns an on-air marker when the identifier equals the second
 * value.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Windows.Data;

namespace EvvaDex.App;

public sealed class RadioStationDecorationConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        var stationId = values.ElementAtOrDefault(0) as string;
        if ((string?)parameter == "favourite")
        {
            var favouriteIds = values.ElementAtOrDefault(1) as IReadOnlySet<string>;
            // If the set is missing, the null-conditional call yields null, which fails the ==
            // true test and returns an empty string.
            return stationId is not null && favouriteIds?.Contains(stationId) == true ? "♥" : "";
        }
        var onAirId = values.ElementAtOrDefault(1) as string;
        return stationId is not null && stationId == onAirId ? "● ON AIR" : "";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
