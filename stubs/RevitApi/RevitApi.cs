// Stand-in for Revit's API assemblies (RevitAPI.dll and RevitAPIUI.dll): only the types and members that
// the add-in's files call, written from those calls, with plain bodies. Revit itself is not rebuilt: on
// Windows the add-in is built against Revit's own assemblies instead (see the README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "";
    }

    public class Application : ControlledApplication
    {
        public static bool IsLoggedIn { get; set; }
        public string Username { get; set; } = "";
        public string LoginUserId { get; set; } = "";
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public long Value { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = "";
        public string UniqueId { get; set; } = "";
        public ParameterSet Parameters { get; } = new ParameterSet();
        /// <summary>
        /// Always null in this stub, unlike Revit, which returns the element's parameter when it
        /// has one.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameter) => null;
    }

    public class View : Element
    {
        public bool IsTemplate { get; set; }
    }

    public class View3D : View { }

    public class Phase : Element { }

    public class Level : Element { }

    public class DataStorage : Element
    {
        public IList<Guid> GetEntitySchemaGuids() => new List<Guid>();
        public Entity GetEntity(Schema schema) => null;
    }

    public class PhaseArray : IEnumerable
    {
        public IEnumerator GetEnumerator() => Enumerable.Empty<Phase>().GetEnumerator();
    }

    public class ParameterSet : IEnumerable
    {
        public IEnumerator GetEnumerator() => Enumerable.Empty<Parameter>().GetEnumerator();
    }

    public enum BuiltInParameter { LEVEL_IS_BUILDING_STORY }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        public string Name { get; set; }
    }

    public class Parameter
    {
        public Definition Definition { get; set; }
        public StorageType StorageType { get; set; }
        public bool HasValue { get; set; }
        public int AsInteger() => 0;
        public string AsString() => null;
    }

    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ();
    }

    public class ProjectPosition
    {
        public double Angle { get; set; }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
    }

    public class ProjectLocation : Element
    {
        /// <summary>
        /// Always a position of all zeros here, whatever the point, unlike Revit, which reports the
        /// project location's real angle and offsets.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition();
    }

    public class DocumentVersion
    {
        public Guid VersionGUID { get; set; }
        public int NumberOfSaves { get; set; }
    }

    public class ModelPath { }

    public static class ModelPathUtils
    {
        /// <summary>
        /// Always an empty string here, unlike Revit, which returns the path as the user sees it.
        /// </summary>
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => "";
    }

    public enum IFCVersion { Default, IFC2x3CV2, IFC4RV, IFC4DTV }

    public class IFCExportOptions
    {
        public IFCVersion FileVersion { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        public ElementId FilterViewId { get; set; }
        public void AddOption(string name, string value) { }
    }

    public class IFCParameterTemplate
    {
        /// <summary>
        /// Always null in this stub.
        /// </summary>
        public static IFCParameterTemplate GetOrCreateInSessionTemplate(Document document) => null;
        public bool ExportRevitElementParameters { get; set; }
        public bool ExportIFCCommonPropertySets { get; set; }
        public bool ExportIFCBaseQuantities { get; set; }
        public bool ExportRevitMaterialParameters { get; set; }
        public bool ExportRevitSchedules { get; set; }
    }

    public class Document
    {
        public string Title { get; set; } = "";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsDetached { get; set; }
        public View ActiveView { get; set; }
        public PhaseArray Phases { get; } = new PhaseArray();
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();
        public static DocumentVersion GetDocumentVersion(Document document) => null;
        public ModelPath GetWorksharingCentralModelPath() => null;
        public Element GetElement(ElementId id) => null;
        public Element GetElement(string uniqueId) => null;
        /// <summary>
        /// Writes no file and always returns false in this stub, unlike Revit, which exports the
        /// IFC file into the folder.
        /// </summary>
        public bool Export(string folder, string name, IFCExportOptions options) => false;
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        public FilteredElementCollector(Document document) { }
        public FilteredElementCollector(Document document, ElementId viewId) { }
        /// <summary>
        /// The type filter is ignored here and the collector stays empty, unlike Revit, which
        /// returns the document's elements of that class.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) => this;
        public FilteredElementCollector WhereElementIsNotElementType() => this;
        public int GetElementCount() => 0;
        public IEnumerator<Element> GetEnumerator() => Enumerable.Empty<Element>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private TransactionStatus _status;
        public Transaction(Document document, string name) { }
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        /// <summary>
        /// Does nothing in this stub; in Revit, disposing a started transaction that was not
        /// committed rolls it back.
        /// </summary>
        public void Dispose() { }
    }

    public class ElementSet { }

    public class CategorySet { }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum ContainerType { Simple, Array, Map }

    public class Field
    {
        public string FieldName { get; set; }
        public ContainerType ContainerType { get; set; }
        public Type KeyType { get; set; }
        public Type ValueType { get; set; }
    }

    public class Schema
    {
        /// <summary>
        /// Always null here, unlike Revit, which returns a schema registered in memory under that
        /// GUID.
        /// </summary>
        public static Schema Lookup(Guid guid) => null;
        public string SchemaName { get; set; }
        public bool ReadAccessGranted() => false;
        public IList<Field> ListFields() => new List<Field>();
    }

    public class Entity
    {
        public bool IsValid() => false;
        public T Get<T>(Field field) => default;
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public enum Result { Succeeded, Failed, Cancelled }

    public enum Tab { AddIns }

    public enum UITheme { Light, Dark }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; }
    }

    public class ThemeChangedEventArgs : EventArgs { }

    public enum ContextualHelpType { Url }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string target) { }
    }

    public abstract class RibbonItemData
    {
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public void SetContextualHelp(ContextualHelp help) { }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public void SetContextualHelp(ContextualHelp help) { }
    }

    public class PushButton : RibbonItem
    {
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public class RibbonPanel
    {
        /// <summary>
        /// The returned button is new and empty: text, tooltip and images from the data are not
        /// copied, unlike Revit, where the added item carries them.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData item) => new PushButton();
    }

    public class UIControlledApplication
    {
        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new ApplicationServices.ControlledApplication();
        public RibbonPanel CreateRibbonPanel(Tab tab, string name) => new RibbonPanel();
        /// <summary>
        /// Handlers are dropped and the event is never raised in this stub.
        /// </summary>
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged { add { } remove { } }
    }

    public class UIDocument
    {
        public Document Document { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }
        public ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Shows nothing and always returns Succeeded here, unlike Revit, which shows a dialog and
        /// waits for the user.
        /// </summary>
        public static Result Show(string title, string mainInstruction) => Result.Succeeded;
    }
}
