/*
 * Hosts the AutoCAD side of an aerial-image viewer. A command builds one palette holding the
 * viewer and a settings control, wires each settings event to the viewer, and wires viewer events
 * back into the drawing: image footprints become a polyline in model space, and a camera that has
 * settled pans the AutoCAD view. View changes in each hooked document flow the other way as zoom
 * steps or recentres, and _settingView keeps Entry's own view changes from echoing back. Database
 * edits set a dirty flag, and at the end of the next command the model-space entities are sent
 * again as a vector layer. All state is static and shared by every document, and it is keyed per
 * document or database only where it must be kept apart.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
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
    /// <summary>
    /// Created once by ShowViewer and never reset, so a non-null palette also means the viewer
    /// handlers and the DocumentActivated hook are already wired.
    /// </summary>
    private static PaletteSet? _palette;
    /// <summary>
    /// Set together with _palette. Null means NDPVIEWER has not run yet, and SendOverlay,
    /// OnViewChanged and NdpDiag each check for that before using it.
    /// </summary>
    private static Viewer? _viewer;

    // How long the viewer's camera must stay put before AutoCAD follows it. The viewer polls its
    // camera every 350 ms; following every poll made AutoCAD redraw without pause during a drag.
    internal const double FollowSettleSeconds = 1.0;
    /// <summary>
    /// The last camera position received, (0, 0) until the first message. Together with the next
    /// two fields it debounces the camera: a new position restarts the wait, and a repeated
    /// position pans once after the wait.
    /// </summary>
    private static (double lat, double lon) _camera;
    private static DateTime _cameraMovedAt;
    /// <summary>
    /// Starts true so that a first message at the default (0, 0) pans nothing; a different position
    /// clears it.
    /// </summary>
    private static bool _cameraFollowed = true;

    /// <summary>
    /// One footprint polyline per drawing database. ShowFootprint erases the previous one, and
    /// CollectFeatures leaves it out of the overlay.
    /// </summary>
    private static readonly Dictionary<Database, ObjectId> _footprints = [];
    /// <summary>
    /// The baseline view per document for OnViewChanged. Hook fills it before subscribing, so every
    /// document that raises ViewChanged here already has an entry.
    /// </summary>
    private static readonly Dictionary<Document, ViewTableRecord> _knownViews = [];
    /// <summary>
    /// Makes Hook idempotent, so a document that is activated again is not subscribed twice.
    /// </summary>
    private static readonly HashSet<Document> _hooked = [];
    /// <summary>
    /// True only while SetView is inside SetCurrentView, so the ViewChanged that this call raises
    /// is ignored.
    /// </summary>
    private static bool _settingView;

    // The drawing's vector layer in the viewer, and whether a command changed the drawing since it was sent.
    private static string? _overlayLayerPath;
    private static bool _drawingChanged;

    // Creates the palette once, then shows it.
    [CommandMethod("NDPVIEWER")]
    public static void ShowViewer()
    {
        // Handlers and hooks are added only on this first call, so running NDPVIEWER again does
        // not duplicate subscriptions.
        if (_palette == null)
        {
            var viewer = new Viewer();
            var settings = new Settings();
            settings.ApiKeySaved += viewer.ApplyApiKey;
            settings.NdpUrlSaved += viewer.ApplyNdpUrl;
            settings.ShowTimeSliderChanged += viewer.SetTimeSliderVisible;
            settings.ShowModeButtonsChanged += viewer.SetModeButtonsVisible;
            // When the context is a Document, the footprint is drawn in that drawing;
            // SelectNdpPoint passes its doc to ShowImageAt. Any other context falls back to the
            // active drawing, and with no active drawing nothing is drawn.
            viewer.FootprintReceived += (json, zoom, context) =>
            {
                if ((context as Document ?? AcApp.DocumentManager.MdiActiveDocument) is Document doc)
                    ShowFootprint(doc, json, zoom);
            };
            // The elevation is not used. Every camera report goes to FollowCamera with the current
            // time, and FollowCamera decides whether to pan.
            viewer.VistaReceived += (lat, lon, elevation) =>
            {
                if (AcApp.DocumentManager.MdiActiveDocument is Document doc)
                    FollowCamera(doc, lat, lon, DateTime.UtcNow);
            };
            viewer.Ready += () =>
            {
                _overlayLayerPath = null; // a reload drops the viewer's layers
                // While overlays are off nothing is sent here, because the layer path was just
                // cleared.
                if (SettingsStore.LoadOverlaysEnabled()) SendOverlay();
            };
            // Hooks the drawing that is already active, because DocumentActivated reports only
            // later activations.
            Hook(AcApp.DocumentManager.MdiActiveDocument);
            AcApp.DocumentManager.DocumentActivated += (sender, e) => Hook(e.Document);

            _palette = new PaletteSet("NDP Viewer", new Guid("2482e9e5-cd6a-4445-8ef4-7408300c8572"));
            _palette.AddVisual("Viewer", viewer);
            _palette.AddVisual("Settings", settings);
            _viewer = viewer;
        }
        // Runs on every call, which reopens a palette that was closed.
        _palette.Visible = true;
    }

    // What the viewer's "Select point" button runs: shows the aerial image at a picked point.
    [CommandMethod("SELECTNDPPOINT")]
    public static void SelectNdpPoint()
    {
        if (AcApp.DocumentManager.MdiActiveDocument is not Document doc) return;
        var result = doc.Editor.GetPoint(new PromptPointOptions("\nSelect a point for the aerial image: "));
        if (result.Status != PromptStatus.OK) return;

        // The picked point is in drawing coordinates, taken as RD New, and is converted before the
        // viewer sees it.
        var (lat, lon) = ToWgs84(doc, result.Value);
        // Ensures that _viewer is non-null before the next line dereferences it.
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

        var points = new List<(string label, double lat, double lon)>();
        // Collects at most five points. Enter gives a status other than OK and ends the loop,
        // while Escape (Cancel) abandons the whole command. Pressing Enter at once still runs the
        // diagnostics with an empty array.
        while (points.Count < 5)
        {
            string label = "P" + (points.Count + 1);
            var result = ed.GetPoint(new PromptPointOptions($"\nPoint {label} (Enter to end): ") { AllowNone = true });
            if (result.Status == PromptStatus.Cancel) return;
            if (result.Status != PromptStatus.OK) break;
            var (lat, lon) = ToWgs84(doc, result.Value);
            points.Add((label, lat, lon));
        }

        // The queries run one after another; the first failure skips the rest and is printed. The
        // command is async void, so this catch is the only place its errors surface.
        try
        {
            ed.WriteMessage("\n{0}", await _viewer.DiagnoseCoverageAsync(points.ToArray()));
            ed.WriteMessage("\n{0}", await _viewer.DumpButtonsAsync());
            ed.WriteMessage("\nLayers: {0}", await _viewer.GetLayersAsync());
            // Overlay features are listed only once SendOverlay has created the layer.
            if (_overlayLayerPath != null)
                ed.WriteMessage("\nOverlay features: {0}", await _viewer.GetFeaturesAsync(_overlayLayerPath));
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nNDPDIAG failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Flips the stored setting. OnViewChanged reads it on every view change, so the new value
    /// takes effect at once.
    /// </summary>
    [CommandMethod("NDPZOOMSYNC")]
    public static void ToggleZoomSync()
    {
        bool enabled = !SettingsStore.LoadZoomSyncEnabled();
        SettingsStore.SaveZoomSyncEnabled(enabled);
        AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nNDP zoom sync is {(enabled ? "on" : "off")}.");
    }

    /// <summary>
    /// Flips the stored overlay setting and pushes the result at once.
    /// </summary>
    [CommandMethod("NDPOVERLAYS")]
    public static void ToggleOverlays()
    {
        bool enabled = !SettingsStore.LoadOverlaysEnabled();
        SettingsStore.SaveOverlaysEnabled(enabled);
        AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nNDP drawing overlay is {(enabled ? "on" : "off")}.");
        // Turning overlays on adds or refills the layer. Turning them off while a layer exists
        // sends an empty feature list, which empties the layer. Turning them off before any layer
        // exists sends nothing.
        if (enabled || _overlayLayerPath != null) SendOverlay();
    }

    private static void Hook(Document? doc)
    {
        // HashSet.Add returns false for a document that is already hooked.
        if (doc == null || !_hooked.Add(doc)) return;
        // The baseline view must exist before ViewChanged is subscribed, because OnViewChanged
        // indexes _knownViews without checking.
        _knownViews[doc] = doc.Editor.GetCurrentView();
        doc.ViewChanged += OnViewChanged;
        // Any object appended, modified or erased in this database sets the single flag that all
        // documents share.
        doc.Database.ObjectAppended += (sender, e) => _drawingChanged = true;
        doc.Database.ObjectModified += (sender, e) => _drawingChanged = true;
        doc.Database.ObjectErased += (sender, e) => _drawingChanged = true;
        // Resends only when something changed, a layer exists and overlays are on. The flag is
        // cleared after every command either way, so edits never carry over to a later command.
        doc.CommandEnded += (sender, e) =>
        {
            if (_drawingChanged && _overlayLayerPath != null && SettingsStore.LoadOverlaysEnabled()) SendOverlay();
            _drawingChanged = false;
        };
    }

    // Sends the active drawing to the viewer as one vector layer named after it, or empties that layer
    // while overlays are off.
    private static async void SendOverlay()
    {
        // Works on whichever drawing is active now, not necessarily the one that changed.
        if (_viewer == null || AcApp.DocumentManager.MdiActiveDocument is not Document doc) return;
        try
        {
            // With overlays off the list is empty, so an existing layer is emptied rather than
            // removed.
            var features = SettingsStore.LoadOverlaysEnabled() ? CollectFeatures(doc.Database) : [];
            // The first send creates the layer, named from the drawing name without its extension,
            // so "Site.dwg" becomes "Site". Later sends replace that one layer's features, even
            // when they come from a different active drawing.
            if (_overlayLayerPath == null)
            {
                string layerName = System.IO.Path.GetFileNameWithoutExtension(doc.Name);
                _overlayLayerPath = await _viewer.AddVectorLayerAsync(layerName, features);
            }
            else
                await _viewer.SetVectorLayerFeaturesAsync(_overlayLayerPath, features);
        }
        catch (System.Exception ex)
        {
            // SendOverlay is async void, so errors are logged here instead of reaching AutoCAD.
            DiagLog.Write("SendOverlay: " + ex);
        }
    }

    // The features of every model-space entity that VectorSync converts, the footprint left out.
    internal static List<GeoJsonFeature> CollectFeatures(Database db)
    {
        var features = new List<GeoJsonFeature>();
        // With no footprint drawn, footprint stays the default id, which no model-space entity
        // has, so nothing is skipped.
        _footprints.TryGetValue(db, out var footprint);
        using var geo = GeoLocationConverter.Context.Open(db);
        // Opens the objects read-only; the Commit below only ends the transaction.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in modelSpace)
        {
            // Objects that are not entities, and entities for which VectorSync returns null, are
            // skipped.
            if (id != footprint && tr.GetObject(id, OpenMode.ForRead) is Entity entity &&
                VectorSync.ToFeature(db, geo, entity) is GeoJsonFeature feature)
                features.Add(feature);
        }
        tr.Commit();
        return features;
    }

    // Redraws the footprint of the viewer's image (WGS84 corners in response.groundCoordinates) as
    // one closed polyline in model space, and frames the view on it when zoom is asked for.
    internal static void ShowFootprint(Document doc, string json, bool zoom)
    {
        var corners = new List<Point2d>();
        // Each ground coordinate is [lon, lat, height]. A missing "response" or
        // "groundCoordinates" makes GetProperty throw before the drawing is touched.
        using (var message = JsonDocument.Parse(json))
        {
            foreach (var corner in message.RootElement.GetProperty("response").GetProperty("groundCoordinates").EnumerateArray())
            {
                // Index 1 is latitude and index 0 longitude; the height is ignored. For example,
                // [5.2, 52.1, 3] gives ToRdNew(52.1, 5.2).
                var (x, y) = CoordinateConverter.ToRdNew(corner[1].GetDouble(), corner[0].GetDouble());
                corners.Add(new Point2d(x, y));
            }
        }

        var db = doc.Database;
        // The call comes from a palette event rather than a command, so the document is locked
        // before it is written.
        using var docLock = doc.LockDocument();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // A previous footprint that the user already erased is left alone and just replaced.
            // Only one footprint per database is tracked.
            if (_footprints.TryGetValue(db, out var previous) && !previous.IsErased)
                tr.GetObject(previous, OpenMode.ForWrite).Erase();

            var footprint = new Polyline();
            // Vertices are added in corner order, with zero bulge and zero widths.
            for (int i = 0; i < corners.Count; i++)
                footprint.AddVertexAt(i, corners[i], 0, 0, 0);
            footprint.Closed = true;
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            _footprints[db] = modelSpace.AppendEntity(footprint);
            tr.AddNewlyCreatedDBObject(footprint, true);
            tr.Commit();
        }

        if (!zoom) return;
        double minX = corners.Min(c => c.X), maxX = corners.Max(c => c.X);
        double minY = corners.Min(c => c.Y), maxY = corners.Max(c => c.Y);
        var view = doc.Editor.GetCurrentView();
        // The view keeps its aspect (width / height), and the height is the larger of the box
        // height and box width / aspect, so the whole box fits. For example, a 400 × 100 box in a
        // view with aspect 2 gives height max(100, 200) = 200 and width 400.
        double aspect = view.Width / view.Height;
        view.CenterPoint = new Point2d((minX + maxX) / 2, (minY + maxY) / 2);
        view.Height = Math.Max(maxY - minY, (maxX - minX) / aspect);
        view.Width = view.Height * aspect;
        SetView(doc, view);
    }

    // Pans the view to the viewer's camera once it has not moved for FollowSettleSeconds.
    internal static void FollowCamera(Document doc, double lat, double lon, DateTime now)
    {
        // A position that differs in any bit records the time and waits, without panning.
        if ((lat, lon) != _camera)
        {
            _camera = (lat, lon);
            _cameraMovedAt = now;
            _cameraFollowed = false;
            return;
        }
        // A repeated position pans once, when at least FollowSettleSeconds have passed since it
        // first appeared. With reports every 0.35 s, reports at 0, 0.35 and 0.7 wait, the one at
        // 1.05 pans, and later repeats do nothing until the position changes.
        if (_cameraFollowed || (now - _cameraMovedAt).TotalSeconds < FollowSettleSeconds) return;

        _cameraFollowed = true;
        var (x, y) = CoordinateConverter.ToRdNew(lat, lon);
        // Only the centre moves; the height and width of the view are kept.
        var view = doc.Editor.GetCurrentView();
        view.CenterPoint = new Point2d(x, y);
        using var docLock = doc.LockDocument();
        SetView(doc, view);
    }

    // A view change that Entry makes itself is remembered, not sent back to the viewer.
    private static void SetView(Document doc, ViewTableRecord view)
    {
        // The finally block clears the flag even if SetCurrentView throws, so later user changes
        // are not ignored forever.
        _settingView = true;
        try
        {
            doc.Editor.SetCurrentView(view);
        }
        finally
        {
            _settingView = false;
        }
        // The baseline becomes the view Entry just set. Otherwise the next user change would be
        // measured against the view from before Entry's change and would replay that change.
        _knownViews[doc] = doc.Editor.GetCurrentView();
    }

    // The user zoomed or panned the AutoCAD view: the viewer zooms or recentres with it.
    private static void OnViewChanged(object? sender, EventArgs e)
    {
        if (_settingView || sender is not Document doc) return;
        // The entry exists because only documents that went through Hook raise this handler.
        var last = _knownViews[doc];
        var view = doc.Editor.GetCurrentView();
        // The baseline moves even while zoom sync is off, so switching sync on later does not
        // replay old changes.
        _knownViews[doc] = view;
        if (_viewer == null || !SettingsStore.LoadZoomSyncEnabled()) return;

        // A height change beyond a relative tolerance of 1e-9 counts as a zoom, and a zoom that
        // also moves the centre is sent only as a zoom. A pan is sent only when the height is
        // unchanged and the centre differs.
        if (Math.Abs(view.Height - last.Height) > 1e-9 * last.Height)
        {
            var (zoomIn, steps) = ZoomSteps(last.Height, view.Height);
            _viewer.ZoomFromCivil(zoomIn, steps);
        }
        else if (view.CenterPoint.X != last.CenterPoint.X || view.CenterPoint.Y != last.CenterPoint.Y)
        {
            // The view centre is taken as RD New coordinates.
            var (lat, lon) = CoordinateConverter.ToWgs84(view.CenterPoint.X, view.CenterPoint.Y);
            _viewer.RecenterFromCivil(lat, lon);
        }
    }

    // One zoom step per halving (in) or doubling (out) of the view's height, at least one.
    internal static (bool zoomIn, int steps) ZoomSteps(double oldHeight, double newHeight)
    {
        // For example, 400 → 100 gives log2(4) = 2, so two steps in. 100 → 200 gives -1, so one
        // step out. 100 → 90 gives about 0.15, which rounds to 0 and is raised to one step in.
        // Equal heights would give one step out, but OnViewChanged only calls this after a height
        // change.
        double halvings = Math.Log2(oldHeight / newHeight);
        return (halvings > 0, Math.Max(1, (int)Math.Round(Math.Abs(halvings))));
    }

    private static (double lat, double lon) ToWgs84(Document doc, Point3d point)
    {
        // Opens a conversion context for this single point.
        using var geo = GeoLocationConverter.Context.Open(doc.Database);
        return geo.ToWgs84(point);
    }
}
