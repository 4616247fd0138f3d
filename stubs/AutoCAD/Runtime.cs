// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime (acdbmgd.dll): only what Elnetia calls.
namespace Autodesk.AutoCAD.Runtime;

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandMethodAttribute(string globalName) : Attribute
{
    public string GlobalName { get; } = globalName;
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class CommandClassAttribute(Type type) : Attribute
{
    public Type Type { get; } = type;
}

/// <summary>Runtime class of a database object; DxfName is the name DXF files give it.</summary>
public sealed class RXClass
{
    private static readonly Dictionary<string, string> DxfNames = new()
    {
        ["DBPoint"] = "POINT", ["Polyline"] = "LWPOLYLINE", ["Polyline3d"] = "POLYLINE",
        ["PolylineVertex3d"] = "VERTEX", ["DBText"] = "TEXT", ["BlockReference"] = "INSERT",
    };

    private RXClass(string dxfName) => DxfName = dxfName;

    public string DxfName { get; }

    public static RXClass GetClass(Type type) =>
        new(DxfNames.TryGetValue(type.Name, out var dxf) ? dxf : type.Name.ToUpperInvariant());
}
