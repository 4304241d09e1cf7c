// Stand-in for the InDesign type library (namespace InDesign): the called types and members only. Documents open from a file and
// save its bytes; the binary layout is not read, so page, frame, table and text collections hold only what is added to them.
using System.Collections.Generic;
using System.IO;

namespace InDesign
{
    public enum idSaveOptions { idNo }
    public enum idUserInteractionLevels { idNeverInteract }

    public class Application
    {
        /// <summary>
        /// Gives a fixed "1.0" in this stub, while InDesign reports the running application's
        /// version.
        /// </summary>
        public string Version => "1.0";
        public LinkingPreferences LinkingPreferences { get; } = new LinkingPreferences();
        public ScriptPreferences ScriptPreferences { get; } = new ScriptPreferences();
        public object Open(object from, object showingWindow) => File.Exists((string)from) ? new Document { path = (string)from } : throw new System.Runtime.InteropServices.COMException("File not found: " + from);
        public void Quit(object saving) { }
    }

    public class ApplicationClass : Application { }

    public class LinkingPreferences
    {
        public bool CheckLinksAtOpen { get; set; }
        public bool FindMissingLinksAtOpen { get; set; }
    }

    public class ScriptPreferences
    {
        public idUserInteractionLevels UserInteractionLevel { get; set; }
    }

    public class Document
    {
        internal string path;
        public Pages Pages { get; } = new Pages();
        public void Save(object to, bool stationery, object versionComments, bool forceSave)
        {
            // Copies the opened file only when given another path and otherwise does nothing,
            // while InDesign writes the document's current contents.
            if (to is string p && p != path) File.Copy(path, path = p, true);
        }
        public void Close(idSaveOptions saving, object savingIn, object versionComments, bool forceSave) { }
    }

    public class Items
    {
        internal List<object> l = new List<object>();
        public int Count => l.Count;
        public object this[object index] => l[(int)index - 1];
    }

    public class Pages : Items { }
    public class TextFrames : Items { }
    public class Tables : Items { }
    public class Cells : Items { }
    public class TextStyleRanges : Items { }

    public class Page
    {
        public TextFrames TextFrames { get; } = new TextFrames();
    }

    public class TextFrame
    {
        public Tables Tables { get; } = new Tables();
        public TextStyleRanges TextStyleRanges { get; } = new TextStyleRanges();
    }

    public class Table
    {
        public Cells Cells { get; } = new Cells();
    }

    public class Cell
    {
        public TextStyleRanges TextStyleRanges { get; } = new TextStyleRanges();
    }

    public class TextStyleRange
    {
        public object Contents { get; set; }
    }
}
