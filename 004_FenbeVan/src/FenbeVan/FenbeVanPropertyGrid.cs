/*
 * Adds wrap-around keyboard navigation to a PropertyGrid. One intercepted key message moves the
 * selection to the next property item and sends F4 to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace FenbeVan
{
    class FenbeVanPropertyGrid : PropertyGrid
    {
        public void SelectNextGridItem()
        {
            GridItem selected = this.SelectedGridItem;

            GridItem root = GetRootItem(selected);

            // Collects the property items in depth-first order, starting from the root above the
            // current selection.
            List<GridItem> l = GetDescendents(root).ToList();

            int index_of = l.IndexOf(selected);
            // After the last item, the selection wraps to index 0. A selected category is not in
            // the list, so IndexOf gives -1 and the first property is chosen.
            int new_index = (index_of == l.Count - 1) ? 0 : index_of + 1;

            l[new_index].Select();
            // Queues an F4 keystroke for the newly selected item.
            SendKeys.Send("{F4}");
        }

        GridItem GetRootItem(GridItem item)
        {
            if (item.GridItemType != GridItemType.Root)
                return GetRootItem(item.Parent);
            return item;
        }

        IEnumerable<GridItem> GetDescendents(GridItem item)
        {
            // Array element items and everything beneath them are skipped. Only Property items are
            // yielded; the root and categories are walked through but not returned.
            if (item.GridItemType == GridItemType.ArrayValue)
            {
                yield break;
            }

            if (item.GridItemType == GridItemType.Property)
            {
                yield return item;
            }

            foreach (GridItem gi in item.GridItems)
            {
                foreach (GridItem descendant in GetDescendents(gi))
                {
                    yield return descendant;
                }
            }
        }

        protected override bool ProcessKeyPreview(ref Message m)
        {
            // For the matching message, returning true consumes the key, so the base grid never
            // processes it.
            if (m.Msg == 0x100 && (int)m.WParam == 0x9)
            {
                SelectNextGridItem();
                return true;
            }
            return base.ProcessKeyPreview(ref m);
        }
    }
}
