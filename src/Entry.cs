using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CommandClass(typeof(elnetia.Entry))]

namespace elnetia;

// The class AutoCAD calls: the NDP viewer palette (Viewer + Settings) and the plug-in's commands.
public class Entry
{
    private static PaletteSet? _palette;
    private static Viewer? _viewer;

    // Creates the palette once, then shows it.
    [CommandMethod("NDPVIEWER")]
    public static void ShowViewer()
    {
        if (_palette == null)
        {
            var viewer = new Viewer();
            var settings = new Settings();
            settings.ApiKeySaved += viewer.ApplyApiKey;
            settings.NdpUrlSaved += viewer.ApplyNdpUrl;
            settings.ShowTimeSliderChanged += viewer.SetTimeSliderVisible;
            settings.ShowModeButtonsChanged += viewer.SetModeButtonsVisible;

            _palette = new PaletteSet("NDP Viewer", new Guid("2482e9e5-cd6a-4445-8ef4-7408300c8572"));
            _palette.AddVisual("Viewer", viewer);
            _palette.AddVisual("Settings", settings);
            _viewer = viewer;
        }
        _palette.Visible = true;
    }

    // What the viewer's "Select point" button runs: shows the aerial image at a picked point.
    [CommandMethod("SELECTNDPPOINT")]
    public static void SelectNdpPoint()
    {
        if (AcApp.DocumentManager.MdiActiveDocument is not Document doc) return;
        var result = doc.Editor.GetPoint(new PromptPointOptions("\nSelect a point for the aerial image: "));
        if (result.Status != PromptStatus.OK) return;

        var (lat, lon) = ToWgs84(doc, result.Value);
        ShowViewer();
        _viewer!.ShowImageAt(lat, lon, doc);
    }

    // Coverage diagnostics of the viewer at up to five picked points, written to the command line.
    [CommandMethod("NDPDIAG")]
    public static async void NdpDiag()
    {
        if (AcApp.DocumentManager.MdiActiveDocument is not Document doc) return;
        var ed = doc.Editor;
        if (_viewer == null || _palette?.Visible != true)
        {
            ed.WriteMessage("\nThe NDP viewer palette is not open: run NDPVIEWER first.");
            return;
        }

        var points = new List<(string, double, double)>();
        while (points.Count < 5)
        {
            string label = "P" + (points.Count + 1);
            var result = ed.GetPoint(new PromptPointOptions($"\nPoint {label} (Enter to end): ") { AllowNone = true });
            if (result.Status == PromptStatus.Cancel) return;
            if (result.Status != PromptStatus.OK) break;
            var (lat, lon) = ToWgs84(doc, result.Value);
            points.Add((label, lat, lon));
        }

        try
        {
            ed.WriteMessage("\n{0}", await _viewer.DiagnoseCoverageAsync(points.ToArray()));
            ed.WriteMessage("\n{0}", await _viewer.DumpButtonsAsync());
            ed.WriteMessage("\nLayers: {0}", await _viewer.GetLayersAsync());
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nNDPDIAG failed: {0}", ex.Message);
        }
    }

    private static (double lat, double lon) ToWgs84(Document doc, Point3d point)
    {
        using var geo = GeoLocationConverter.Context.Open(doc.Database);
        return geo.ToWgs84(point);
    }
}
