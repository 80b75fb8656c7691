/*
 * Event data passing a WinForms ToolStripItemCollection to which handlers can add menu items.
 */
using System;
using System.Windows.Forms;

namespace DentalHelperLib
{
    public class RootMenuEventArgs : EventArgs
    {
        public ToolStripItemCollection MenuToAddItemsTo;


        public RootMenuEventArgs(ToolStripItemCollection menu)
        {
            MenuToAddItemsTo = menu;
        }
    }
}
