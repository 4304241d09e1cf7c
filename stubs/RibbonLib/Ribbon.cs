// Stands in for RibbonLib, the WinForms wrapper of the Windows Ribbon framework (UIRibbon COM, Windows 7+ only; not
// served): the members the dashboard calls. The ribbon is a plain tool strip docked at the top of the form. Each
// command the code creates shows as a plain item: the application menu and each tab as a drop-down, each button as
// an item of the drop-down created last (groups are separators), the in-ribbon gallery's items as buttons on the strip
// and the quick access toolbar as its customize button. Clicking an item raises the command's ExecuteEvent. Labels
// are the LabelTitle of each <Command Id=".." LabelTitle=".."> in the markup resource named by ResourceName (looked up
// in the form's assembly); a command without one shows its id. Modes (SetModes), contextual tab groups
// (ContextAvailable) and Minimized are kept but hide nothing: every command is shown in every mode.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using RibbonLib.Controls;
using RibbonLib.Interop;

namespace RibbonLib
{
    public class Ribbon : Control
    {
        private readonly ToolStrip _strip = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(32, 32) };
        private Dictionary<uint, string> _labels;
        private ToolStripItemCollection _current;
        internal readonly List<RibbonButton> Buttons = new List<RibbonButton>();
        internal event EventHandler<EventArgs> Ready;

        public Ribbon()
        {
            Dock = DockStyle.Top;
            Controls.Add(_strip);
        }

        public string ResourceName { get; set; }
        public string ShortcutTableResourceName { get; set; }
        public bool Minimized { get; set; }
        private byte[] _modes;

        public void SetModes(params byte[] modes) { _modes = modes; }

        public IUIImage ConvertToUIImage(Bitmap bitmap) { return new UIImage(bitmap); }

        /// <summary>Pops up, at the screen point, every enabled button command as a menu item.</summary>
        public void ShowContextPopup(uint contextPopupId, int x, int y)
        {
            var menu = new ContextMenuStrip();
            foreach (RibbonButton b in Buttons.Where(b => b.Enabled))
                menu.Items.Add(NewItem(b.CommandId, b.Raise));
            menu.Show(x, y);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Ready != null) Ready(this, EventArgs.Empty);
        }

        internal string Label(uint id)
        {
            if (_labels == null)
            {
                _labels = new Dictionary<uint, string>();
                Form form = FindForm();
                Stream s = form == null || ResourceName == null ? null : form.GetType().Assembly.GetManifestResourceStream(ResourceName);
                if (s != null)
                    using (s)
                        foreach (XElement c in XDocument.Load(s).Descendants().Where(d => d.Name.LocalName == "Command" && d.Attribute("Id") != null))
                            _labels[uint.Parse((string)c.Attribute("Id"))] = (string)c.Attribute("LabelTitle") ?? (string)c.Attribute("Name");
            }
            string label;
            return _labels.TryGetValue(id, out label) ? label : id.ToString();
        }

        internal ToolStripMenuItem NewItem(uint id, Action click)
        {
            var item = new ToolStripMenuItem(Label(id));
            item.Click += (s, e) => click();
            return item;
        }

        /// <summary>A drop-down on the strip that later commands go into.</summary>
        internal ToolStripDropDownButton AddDropDown(uint id)
        {
            var d = new ToolStripDropDownButton(Label(id));
            _strip.Items.Add(d);
            _current = d.DropDownItems;
            return d;
        }

        internal void AddToCurrent(ToolStripItem item)
        {
            if (_current != null) _current.Add(item); else _strip.Items.Add(item);
        }

        internal void AddSeparator()
        {
            if (_current != null && _current.Count > 0) _current.Add(new ToolStripSeparator());
        }

        internal ToolStripItemCollection StripItems { get { return _strip.Items; } }
    }

    public class RecentItemsPropertySet
    {
        public bool Pinned { get; set; }
    }

    public class GalleryItemPropertySet : IUISimplePropertySet
    {
        public string Label { get; set; }
        public uint CategoryID { get; set; }
        public IUIImage ItemImage { get; set; }

        public void GetValue(ref PropertyKey key, out PropVariant value)
        {
            value = new PropVariant(key == RibbonProperties.Label ? Label : null);
        }
    }

    internal class UIImage : IUIImage
    {
        public readonly Bitmap Bitmap;
        public UIImage(Bitmap bitmap) { Bitmap = bitmap; }
    }
}

namespace RibbonLib.Interop
{
    public interface IUIImage { }

    public interface IUISimplePropertySet
    {
        void GetValue(ref PropertyKey key, out PropVariant value);
    }

    public interface IUICollection
    {
        void Clear();
        void Add(object item);
    }

    public enum ContextAvailability { NotAvailable, Available, Active }

    public struct PropertyKey
    {
        private readonly int _id;
        public PropertyKey(int id) { _id = id; }
        public static bool operator ==(PropertyKey a, PropertyKey b) { return a._id == b._id; }
        public static bool operator !=(PropertyKey a, PropertyKey b) { return a._id != b._id; }
        public override bool Equals(object o) { return o is PropertyKey && (PropertyKey)o == this; }
        public override int GetHashCode() { return _id; }
    }

    public struct PropVariant
    {
        public PropVariant(object value) { Value = value; }
        public object Value { get; }
    }

    public static class RibbonProperties
    {
        public static PropertyKey RecentItems = new PropertyKey(1);
        public static PropertyKey Label = new PropertyKey(2);
        public static PropertyKey LabelDescription = new PropertyKey(3);
        public static PropertyKey Pinned = new PropertyKey(4);
        public static PropertyKey SelectedItem = new PropertyKey(5);
    }
}

namespace RibbonLib.Controls.Events
{
    public class PropertyKeyRef
    {
        public PropertyKeyRef(PropertyKey key) { PropertyKey = key; }
        public PropertyKey PropertyKey { get; }
    }

    public class PropVariantRef
    {
        public PropVariantRef(PropVariant value) { PropVariant = value; }
        public PropVariant PropVariant { get; }
    }

    public class ExecuteEventArgs : EventArgs
    {
        public ExecuteEventArgs(PropertyKey key, object currentValue, IUISimplePropertySet properties)
        {
            Key = new PropertyKeyRef(key);
            CurrentValue = new PropVariantRef(new PropVariant(currentValue));
            CommandExecutionProperties = properties;
        }

        public PropertyKeyRef Key { get; }
        public PropVariantRef CurrentValue { get; }
        public IUISimplePropertySet CommandExecutionProperties { get; }
    }
}
