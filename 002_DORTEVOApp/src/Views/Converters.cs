using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace DORTEVO.App.Views;

/// <summary>
/// True when the value's text is one of the parameter's "|"-separated names: an enum member, an
/// int, a SelectedIndex. "Country|City" matches either view; "1" matches a load level of 1.
/// </summary>
public sealed class Is : FuncValueConverter<object?, object?, bool>
{
    public Is()
        : base((value, names) => names?.ToString()?.Split('|').Contains(value?.ToString()) == true)
    {
    }
}

/// <summary>
/// False for null, an empty string, 0 and false; true for anything else. Feeds IsVisible from
/// error texts and counts.
/// </summary>
public sealed class Truthy : FuncValueConverter<object?, bool>
{
    public Truthy()
        : base(value => value switch
        {
            null => false,
            string s => s.Length > 0,
            bool b => b,
            int n => n != 0,
            _ => true,
        })
    {
    }
}

/// <summary>
/// A country code ("US") as its flag, read from the iso-flags-png-320x240 package. Without the
/// package, or without a flag for the code, it gives null and the image stays empty. Each flag is
/// loaded once.
/// </summary>
public sealed class Flag : FuncValueConverter<string?, Bitmap?>
{
    private const string Folder = "/usr/share/iso-flags-png-320x240";
    private static readonly Dictionary<string, Bitmap?> Cache = new();

    public Flag()
        : base(Load)
    {
    }

    private static Bitmap? Load(string? code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        code = code.ToLowerInvariant();
        if (!Cache.TryGetValue(code, out var flag))
        {
            var path = Path.Combine(Folder, code + ".png");
            Cache[code] = flag = File.Exists(path) ? new Bitmap(path) : null;
        }
        return flag;
    }
}

/// <summary>
/// True when all the multi-binding's values are equal, e.g. a DNS option's Provider and the chosen one.
/// </summary>
public sealed class SameValue : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count > 0 && values.All(v => Equals(v, values[0]));
}

/// <summary>
/// True when the bound window width is below MainWindow.NarrowWidth, where the window stacks.
/// </summary>
public sealed class Narrow : FuncValueConverter<double, bool>
{
    public static readonly Narrow Instance = new();

    public Narrow()
        : base(width => width < MainWindow.NarrowWidth)
    {
    }
}
