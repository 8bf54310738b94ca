/*
 * One-way WPF converter that renders a Device as a single label showing its model, serial and
 * readiness.
 */
using System.Globalization;
using System.Windows.Data;
using OaPlatform.Core;

namespace OaPlatform.Desktop;

internal sealed class DeviceLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Device device)
        {
            return "เลือกอุปกรณ์";
        }

        // Any status other than these three, including null, gets the generic not-ready label.
        var state = device.Status switch
        {
            "device" => "พร้อมใช้งาน",
            "offline" => "ออฟไลน์",
            "unauthorized" => "รออนุญาตบนมือถือ",
            _ => "ไม่พร้อมใช้งาน",
        };
        // Example: Model "Pixel 7", Serial "ABC1", Status "offline" gives "Pixel 7 · ABC1 ·
        // ออฟไลน์". A bare "Android" model is replaced with a generic Thai word.
        var model = device.Model == "Android" ? "มือถือ" : device.Model;
        return $"{model} · {device.Serial} · {state}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
