/*
 * Keeps a set of object ids that SetHighlights replaces wholesale. On every foreground redraw it
 * looks each id up in the active Rhino document and outlines that object's geometry bounding box.
 * Ids whose objects no longer exist, or whose boxes are invalid, are skipped without error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;

namespace NorviLin.UI.Rendering
{
    /// <summary>
    /// Draws an orange bounding box around each highlighted object.
    /// </summary>
    public sealed class RowHighlightConduit : DisplayConduit
    {
        private readonly HashSet<Guid> _highlightIds = new HashSet<Guid>();
        private readonly Color _highlightColor = Color.Orange;

        public void SetHighlights(IEnumerable<Guid> ids)
        {
            // The call replaces the set rather than merging into it, so an empty sequence clears
            // every highlight. Guid.Empty entries are dropped.
            _highlightIds.Clear();
            foreach (var id in ids)
            {
                if (id != Guid.Empty)
                    _highlightIds.Add(id);
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (_highlightIds.Count == 0)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            foreach (var id in _highlightIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null)
                    continue;

                // Passing true asks RhinoCommon for an accurate box instead of a fast, looser
                // estimate.
                var bb = obj.Geometry.GetBoundingBox(true);
                if (!bb.IsValid)
                    continue;

                e.Display.DrawBox(bb, _highlightColor, thickness: 2);
            }
        }
    }
}
