// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput (accoremgd.dll): the command line and the
// current view; only what Elnetia calls. No user sits at this command line: a point prompt is cancelled.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus
{
    Cancel = -5002,
    None = 5000,
    OK = 5100,
}

public class PromptPointOptions(string message)
{
    public string Message { get; set; } = message;
    public bool AllowNone { get; set; }
}

public class PromptPointResult(PromptStatus status, Point3d value)
{
    public PromptStatus Status { get; } = status;
    public Point3d Value { get; } = value;
}

public sealed class Editor
{
    /// <summary>
    /// A fixed 1000-by-1000 view at the origin; AutoCAD reports the drawing's real view.
    /// </summary>
    private ViewTableRecord _view = new() { Height = 1000, Width = 1000 };

    internal Editor(Document document) => Document = document;

    public Document Document { get; }

    /// <summary>
    /// Prints to the console; AutoCAD writes to its command line.
    /// </summary>
    public void WriteMessage(string message, params object[] parameter) =>
        Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

    public PromptPointResult GetPoint(PromptPointOptions options) => new(PromptStatus.Cancel, default);

    public ViewTableRecord GetCurrentView() =>
        new() { CenterPoint = _view.CenterPoint, Height = _view.Height, Width = _view.Width };

    public void SetCurrentView(ViewTableRecord value)
    {
        _view = new ViewTableRecord { CenterPoint = value.CenterPoint, Height = value.Height, Width = value.Width };
        Document.OnViewChanged();
    }
}
