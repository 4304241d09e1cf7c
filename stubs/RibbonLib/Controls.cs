// Stands in for RibbonLib's command wrappers (RibbonLib.Controls): each binds a command id of the markup to a plain
// item of the stand-in Ribbon (see Ribbon.cs) and raises ExecuteEvent when the item is clicked.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RibbonLib.Controls.Events;
using RibbonLib.Interop;

namespace RibbonLib.Controls
{
    public class RibbonApplicationMenu
    {
        private readonly ToolStripDropDownButton _menu;

        public RibbonApplicationMenu(Ribbon ribbon, uint commandId) { _menu = ribbon.AddDropDown(commandId); }

        public string TooltipTitle { get { return _menu.ToolTipText; } set { _menu.ToolTipText = value; } }
        /// <summary>
        /// Only stored: the tooltip shows just TooltipTitle, whereas RibbonLib also shows this
        /// description in the ribbon's tooltip.
        /// </summary>
        public string TooltipDescription { get; set; }
    }

    public class RibbonRecentItems
    {
        /// <summary>
        /// Ignores both arguments and puts nothing on the strip; RecentItems is only stored and
        /// ExecuteEvent is never raised, whereas RibbonLib lists the items in the application menu
        /// and raises ExecuteEvent when one is picked.
        /// </summary>
        public RibbonRecentItems(Ribbon ribbon, uint commandId) { }

        public IList<RecentItemsPropertySet> RecentItems { get; set; }
        public event EventHandler<ExecuteEventArgs> ExecuteEvent;
    }

    public class RibbonButton
    {
        private readonly ToolStripMenuItem _item;

        public RibbonButton(Ribbon ribbon, uint commandId)
        {
            CommandId = commandId;
            _item = ribbon.NewItem(commandId, Raise);
            ribbon.AddToCurrent(_item);
            ribbon.Buttons.Add(this);
        }

        internal uint CommandId { get; }
        public bool Enabled { get { return _item.Enabled; } set { _item.Enabled = value; } }
        public event EventHandler<ExecuteEventArgs> ExecuteEvent;

        internal void Raise()
        {
            if (ExecuteEvent != null) ExecuteEvent(this, new ExecuteEventArgs(default(PropertyKey), null, null));
        }
    }

    public class RibbonTabGroup
    {
        /// <summary>
        /// Ignores its arguments, and ContextAvailable is only stored, so setting it never shows or
        /// hides anything; in RibbonLib it makes the contextual tab group appear or vanish.
        /// </summary>
        public RibbonTabGroup(Ribbon ribbon, uint commandId) { }

        public ContextAvailability ContextAvailable { get; set; }
    }

    public class RibbonTab
    {
        public RibbonTab(Ribbon ribbon, uint commandId) { ribbon.AddDropDown(commandId); }
    }

    public class RibbonGroup
    {
        public RibbonGroup(Ribbon ribbon, uint commandId) { ribbon.AddSeparator(); }
    }

    /// <summary>
    /// Categories and items come from the handlers of CategoriesReady and ItemsSourceReady, raised once the ribbon's
    /// window exists; each item is a button on the strip after the gallery's place.
    /// </summary>
    public class RibbonInRibbonGallery
    {
        private readonly Ribbon _ribbon;
        private readonly ToolStripSeparator _place = new ToolStripSeparator();
        private readonly Collection _items;

        public RibbonInRibbonGallery(Ribbon ribbon, uint commandId)
        {
            _ribbon = ribbon;
            ribbon.StripItems.Add(_place);
            _items = new Collection(this);
            // Categories gets a collection with a null gallery, so its Add only keeps the items
            // and shows no headings; RibbonLib groups the gallery's items under their categories.
            Categories = new Collection(null);
            ribbon.Ready += (s, e) =>
            {
                if (CategoriesReady != null) CategoriesReady(this, e);
                if (ItemsSourceReady != null) ItemsSourceReady(this, e);
            };
        }

        public event EventHandler<EventArgs> CategoriesReady;
        public event EventHandler<EventArgs> ItemsSourceReady;
        public event EventHandler<ExecuteEventArgs> ExecuteEvent;
        public IUICollection Categories { get; }
        public IUICollection ItemsSource { get { return _items; } }
        public uint SelectedItem { get; set; }

        private void Select(uint index)
        {
            SelectedItem = index;
            if (ExecuteEvent != null) ExecuteEvent(this, new ExecuteEventArgs(RibbonProperties.SelectedItem, index, _items.List[(int)index]));
        }

        private class Collection : IUICollection
        {
            private readonly RibbonInRibbonGallery _gallery;
            public readonly List<GalleryItemPropertySet> List = new List<GalleryItemPropertySet>();
            private readonly List<ToolStripItem> _buttons = new List<ToolStripItem>();

            public Collection(RibbonInRibbonGallery gallery) { _gallery = gallery; }

            public void Clear()
            {
                foreach (ToolStripItem b in _buttons) _gallery._ribbon.StripItems.Remove(b);
                _buttons.Clear();
                List.Clear();
            }

            public void Add(object item)
            {
                var set = (GalleryItemPropertySet)item;
                List.Add(set);
                if (_gallery == null) return;
                uint index = (uint)List.Count - 1;
                var image = set.ItemImage as UIImage;
                var b = new ToolStripButton(set.Label, image == null ? null : image.Bitmap, (s, e) => _gallery.Select(index)) { TextImageRelation = TextImageRelation.ImageBeforeText };
                ToolStripItemCollection strip = _gallery._ribbon.StripItems;
                strip.Insert(strip.IndexOf(_gallery._place) + List.Count, b);
                _buttons.Add(b);
            }
        }
    }

    public class RibbonQuickAccessToolbar
    {
        public RibbonQuickAccessToolbar(Ribbon ribbon, uint commandId, uint customizeCommandId)
        {
            ribbon.StripItems.Add(new ToolStripSeparator());
            ribbon.StripItems.Add(ribbon.NewItem(customizeCommandId, () =>
            {
                if (ExecuteEvent != null) ExecuteEvent(this, new ExecuteEventArgs(default(PropertyKey), null, null));
            }));
        }

        public event EventHandler<ExecuteEventArgs> ExecuteEvent;
    }
}
