// STAND-IN for the Revit API (RevitAPI.dll / RevitAPIUI.dll). Revit is the host program that loads the
// add-ins; it is not rebuilt here. This plain stand-in holds only the members the add-ins call, plus the
// few a host needs to drive them (open a document and make it active, raise Idling and tell whether it is
// hooked, press Enter in a text box). A document file is UTF-8 text, one element a line: "Kind: Name" with
// Kind one of WallType, Group, Family, FamilySymbol, FamilyInstance (the last two belong to the Family line
// above them; an instance names its type). Ribbon images are typed object, so no WPF is needed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
    public enum JournalingMode { NoCommandData, UsingCommandData }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class JournalingAttribute : Attribute
    {
        public JournalingAttribute(JournalingMode mode) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        internal void RaiseDocumentClosing(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
        }
    }

    public class Application
    {
        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public Document OpenDocumentFile(string filePath)
        {
            Document document = new Document(this, filePath);
            Family family = null;
            foreach (string line in File.ReadAllLines(filePath))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string kind = line.Remove(colon).Trim();
                string name = line.Substring(colon + 1).Trim();
                if (kind == "Family")
                {
                    family = document.Add(new Family(), name);
                }
                else if (kind == "FamilySymbol" && family != null)
                {
                    family.Types.Add(document.Add(new FamilySymbol(family), name));
                }
                else if (kind == "FamilyInstance" && family != null)
                {
                    document.Place(family.Types.First(t => t.Name == name));
                }
                else if (kind == "WallType")
                {
                    document.Add(new WallType(), name);
                }
                else if (kind == "Group")
                {
                    document.Add(new Group(), name);
                }
            }
            return document;
        }

        internal void RaiseDocumentClosed(Document document)
        {
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { WallType }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    public class Element
    {
        public string Name { get; internal set; }
        public ElementId Id { get; internal set; }
    }

    public class ElementType : Element { }
    public class WallType : ElementType { }
    public class Group : Element { }

    public class Family : Element
    {
        internal readonly List<FamilySymbol> Types = new List<FamilySymbol>();

        public ICollection<ElementId> GetFamilySymbolIds()
        {
            return Types.Select(t => t.Id).ToList();
        }

        /// <summary>The 2014 form of the family's types.</summary>
        public IEnumerable<FamilySymbol> Symbols { get { return Types; } }
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Family family) { Family = family; }
        public Family Family { get; }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; internal set; }
    }

    public class ElementSet { }
    public class Transform { }
    public class CopyPasteOptions { }

    public class Document
    {
        private readonly List<Element> elements = new List<Element>();
        private readonly Dictionary<ElementTypeGroup, ElementId> defaults = new Dictionary<ElementTypeGroup, ElementId>();
        private int nextId = 1;

        public Document(Application application, string pathName)
        {
            Application = application;
            PathName = pathName;
        }

        public Application Application { get; }
        public string PathName { get; }
        public IEnumerable<Element> Elements { get { return elements; } }

        internal T Add<T>(T element, string name) where T : Element
        {
            element.Name = name;
            element.Id = new ElementId(nextId++);
            elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id)
        {
            return id == null ? null : elements.FirstOrDefault(e => e.Id.IntegerValue == id.IntegerValue);
        }

        /// <summary>
        /// Loads the family file: the family takes the file's name, its FamilySymbol lines are its types (one type
        /// named like the family when there are none). False and no family when one of that name is loaded already.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            string name = Path.GetFileNameWithoutExtension(filename.Replace('\\', '/'));
            family = null;
            if (elements.OfType<Family>().Any(f => f.Name == name))
            {
                return false;
            }
            string[] lines = File.ReadAllLines(filename);
            family = Add(new Family(), name);
            foreach (string line in lines.Where(l => l.StartsWith("FamilySymbol:")))
            {
                family.Types.Add(Add(new FamilySymbol(family), line.Substring(line.IndexOf(':') + 1).Trim()));
            }
            if (family.Types.Count == 0)
            {
                family.Types.Add(Add(new FamilySymbol(family), name));
            }
            return true;
        }

        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId id)
        {
            defaults[group] = id;
        }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            ElementId id;
            return defaults.TryGetValue(group, out id) ? id : null;
        }

        internal FamilyInstance Place(FamilySymbol symbol)
        {
            FamilyInstance instance = Add(new FamilyInstance(), symbol.Name);
            instance.Symbol = symbol;
            return instance;
        }

        public bool Close()
        {
            Application.ControlledApplication.RaiseDocumentClosing(this);
            Application.RaiseDocumentClosed(this);
            return true;
        }
    }

    public class Transaction : IDisposable
    {
        public Transaction(Document document) { }
        public Transaction(Document document, string name) { }
        public void Start() { }
        public void Start(string name) { }
        public void Commit() { }
        public void RollBack() { }
        public void Dispose() { }
    }

    public class FilteredElementCollector
    {
        private IEnumerable<Element> found;

        public FilteredElementCollector(Document document) { found = document.Elements; }

        public FilteredElementCollector OfClass(Type type)
        {
            found = found.Where(type.IsInstanceOfType);
            return this;
        }

        public IList<Element> ToElements()
        {
            return found.ToList();
        }
    }

    public static class ElementTransformUtils
    {
        /// <summary>Adds copies of the elements to the target document under their names.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            List<ElementId> copies = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                Element source = sourceDocument.GetElement(id);
                Element copy = (Element)Activator.CreateInstance(source.GetType(), true);
                copies.Add(destinationDocument.Add(copy, source.Name).Id);
            }
            return copies;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentClosedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class TextBoxEnterPressedEventArgs : EventArgs
    {
        public TextBoxEnterPressedEventArgs(Autodesk.Revit.UI.UIApplication application) { Application = application; }
        public Autodesk.Revit.UI.UIApplication Application { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() { return ids.ToList(); }
        public void SetElementIds(ICollection<ElementId> elementIds) { ids = elementIds.ToList(); }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = 1, Succeeded = 0, Failed = -1 }
    public enum ContextualHelpType { Url }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        /// <summary>Places one instance of the symbol, as a user's single click would.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            if (familySymbol == null)
            {
                throw new ArgumentNullException(nameof(familySymbol));
            }
            Document.Place(familySymbol);
        }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>Host part: whether an Idling handler is hooked.</summary>
        public bool IdlingHooked => Idling != null;

        /// <summary>Host part: opens a project and makes it the active document.</summary>
        public UIDocument OpenAndActivateDocument(string filePath)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(filePath));
            return ActiveUIDocument;
        }

        /// <summary>
        /// Host part: raises Idling once; a handler that throws is reported and the others still run, as the host
        /// does. Returns whether a handler is still hooked.
        /// </summary>
        public bool RaiseIdling()
        {
            foreach (EventHandler<IdlingEventArgs> handler in Idling?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler(this, new IdlingEventArgs());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Idling handler failed: " + e.Message);
                }
            }
            return Idling != null;
        }
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(Application application) { ControlledApplication = application.ControlledApplication; }
        public ControlledApplication ControlledApplication { get; }
        public Dictionary<string, List<RibbonPanel>> Tabs { get; } = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            Tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            RibbonPanel panel = new RibbonPanel { Name = panelName };
            Tabs[tabName].Add(panel);
            return panel;
        }
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public class RibbonItemData
    {
        public string Name { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp help) { ContextualHelp = help; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class TextBoxData : RibbonItemData
    {
        public TextBoxData(string name) { Name = name; }
    }

    public class RibbonItem
    {
        public string Name { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public PushButtonData Data { get; set; }
    }

    public class TextBox : RibbonItem
    {
        public object Value { get; set; }
        public bool ShowImageAsButton { get; set; }
        public string PromptText { get; set; }
        public bool SelectTextOnFocus { get; set; }

        public event EventHandler<TextBoxEnterPressedEventArgs> EnterPressed;

        /// <summary>Host part: the user presses Enter in the box.</summary>
        public void PressEnter(UIApplication application)
        {
            EnterPressed?.Invoke(this, new TextBoxEnterPressedEventArgs(application));
        }
    }

    public class RibbonPanel
    {
        public string Name { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = Create(itemData);
            Items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2)
        {
            return new List<RibbonItem> { AddItem(item1), AddItem(item2) };
        }

        private static RibbonItem Create(RibbonItemData data)
        {
            RibbonItem item = data is TextBoxData ? new TextBox() : (RibbonItem)new PushButton { Data = data as PushButtonData };
            item.Name = data.Name;
            item.ToolTip = data.ToolTip;
            item.LongDescription = data.LongDescription;
            return item;
        }
    }
}
