// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows palettes (acmgd.dll): keeps the palettes it is
// given and whether it is shown; it draws no window. Only what Elnetia calls.
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows;

public sealed class Palette(string name, Visual content)
{
    public string Name { get; } = name;
    public Visual Content { get; } = content;
}

public class PaletteSet(string name, Guid toolId)
{
    private readonly List<Palette> _palettes = [];

    public string Name { get; set; } = name;
    public Guid ToolId { get; } = toolId;
    public bool Visible { get; set; }

    public Palette AddVisual(string name, Visual control)
    {
        var palette = new Palette(name, control);
        _palettes.Add(palette);
        return palette;
    }
}
