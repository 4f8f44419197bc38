namespace SynoNia.Core.Studio;

/// <summary>One row of the tree, flattened for display with its indent depth.</summary>
public sealed record LayerListRow(string Id, bool IsFolder, string FolderId, int Depth);

/// <summary>The LAYERS browser. A scene is a FLAT list of
/// items and folders; folders are display groups with one level of nesting, like Blender
/// and Unity. Membership is stored as a folder id on each item. The list is newest-on-
/// top: a folder's position in that list is the topmost position of its members.</summary>
public static class LayerTree
{
    /// <summary>The rows in display order: top-level items and folders interleaved, folder
    /// members indented beneath their folder (hidden while it is collapsed).</summary>
    public static List<LayerListRow> Rows(Scene scene)
    {
        // Tidy runs first so each folder's members form one run; the header logic below assumes
        // that and would split a scattered folder's members otherwise.
        Tidy(scene);
        var rows = new List<LayerListRow>();
        var folderById = scene.Folders.ToDictionary(f => f.Id);
        // Folders with nothing in them have no member position to anchor them; they go
        // at the top of the comb.
        foreach (var folder in scene.Folders.Where(f => scene.Items.All(i => i.FolderId != f.Id)))
            rows.Add(new LayerListRow(folder.Id, true, "", 0));
        var headed = new HashSet<string>();
        // Walk from the bottom of the list up (reverse of newest-on-top) so a folder's
        // header appears at its topmost member, and its members follow in list order.
        foreach (var item in scene.Items.AsEnumerable().Reverse())
        {
            // A folder id naming no folder is shown as a plain top-level item rather than dropped.
            if (item.FolderId.Length > 0 && folderById.TryGetValue(item.FolderId, out var folder))
            {
                // Only the FIRST member seen (the topmost, going bottom-up) opens the
                // header.
                if (headed.Add(folder.Id))
                    rows.Add(new LayerListRow(folder.Id, true, "", 0));
                // A collapsed folder still gets its header from its first member; only the member
                // rows are hidden.
                if (!folder.Collapsed)
                    rows.Add(new LayerListRow(item.Id, false, folder.Id, 1));
                continue;
            }
            rows.Add(new LayerListRow(item.Id, false, "", 0));
        }
        return rows;
    }

    /// <summary>A new folder, named by the caller, placed at the top of the comb.</summary>
    public static LayerFolder AddFolder(Scene scene, string name)
    {
        // The id is "f" plus the first ten hex digits of a new Guid, e.g. "f3a9c04e1b2".
        var folder = new LayerFolder { Id = "f" + Guid.NewGuid().ToString("N")[..10], Name = name };
        // Index 0 of Folders is where Rows lists empty folders first, so a new, empty folder shows
        // at the top.
        scene.Folders.Insert(0, folder);
        return folder;
    }

    /// <summary>Dissolves a folder: its items stay put, they just leave the group. The
    /// member positions were already contiguous, so no tidy is owed here.</summary>
    public static void RemoveFolder(Scene scene, string folderId)
    {
        // RemoveAll takes every folder with this id, so duplicate ids are all dissolved together.
        foreach (var item in scene.Items.Where(i => i.FolderId == folderId))
            item.FolderId = "";
        scene.Folders.RemoveAll(f => f.Id == folderId);
    }

    /// <summary>The items a folder holds, in list order.</summary>
    public static IEnumerable<SceneItem> Members(Scene scene, string folderId) =>
        scene.Items.Where(i => i.FolderId == folderId);

    /// <summary>Moves an item onto a row: onto an item (joining that item's folder,
    /// below it if <paramref name="below"/>, else above), onto a folder header (joining
    /// as its topmost member), or onto the root (leaving any folder, below the folders).
    /// Placement is tidied back into one contiguous run per folder.</summary>
    public static void MoveItem(Scene scene, string itemId, string targetId, bool below)
    {
        var item = scene.Items.FirstOrDefault(i => i.Id == itemId);
        // Dropping an item on itself, or naming an unknown item, changes nothing.
        if (item == null || targetId == itemId) return;
        // The item is taken out before any index is looked up, so the indexes below are positions
        // in the shortened list.
        scene.Items.Remove(item);
        if (targetId == null)
        {
            item.FolderId = "";
            scene.Items.Insert(0, item);
            Tidy(scene); return;
        }
        if (scene.Folders.Any(f => f.Id == targetId))
        {
            item.FolderId = targetId;
            // Inserting after the last member, the highest index, puts the item at the top of the
            // folder under newest-on-top order.
            int last = scene.Items.FindLastIndex(i => i.FolderId == targetId);
            if (last < 0) scene.Items.Add(item); else scene.Items.Insert(last + 1, item);
            Tidy(scene); return;
        }
        var target = scene.Items.FirstOrDefault(i => i.Id == targetId);
        // An unknown target sends the item to the end of the list, the top of the display.
        if (target == null) { scene.Items.Add(item); Tidy(scene); return; }
        // The item takes the target's folder, or none if the target is ungrouped.
        item.FolderId = target.FolderId;
        int idx = scene.Items.IndexOf(target);
        scene.Items.Insert(below ? idx : idx + 1, item);
        Tidy(scene);
    }

    /// <summary>Moves a folder's member run (contiguous in the list) to just above or
    /// below a target row. Dropping a folder onto itself is a no-op.</summary>
    public static void MoveFolder(Scene scene, string folderId, string targetId, bool below)
    {
        if (targetId == folderId) return;
        // A folder with no members has no run to move — it is a position.
        var members = scene.Items.Where(i => i.FolderId == folderId).ToList();
        // First throws if folderId names no folder and no item refers to it.
        if (members.Count == 0)
        {
            var folder = scene.Folders.First(f => f.Id == folderId);
            scene.Folders.Remove(folder);
            int at = targetId == null ? scene.Folders.Count
                : Math.Max(0, scene.Folders.FindIndex(f => f.Id == targetId));
            // A target that is not a folder makes FindIndex return -1, which Math.Max turns into
            // 0.
            scene.Folders.Insert(at < 0 ? 0 : at, folder); return;
        }
        // The run is removed first, so every anchor below is an index in the shortened list.
        foreach (var m in members) scene.Items.Remove(m);
        // The gap the target row now occupies, computed after the removal: empty root
        // space at the very bottom, the row's folder run edge when dropped ON a folder
        // header, or just beside the target item otherwise.
        int anchor;
        if (targetId == null) anchor = 0; // empty root space = the top of the comb
        else if (scene.Folders.Any(f => f.Id == targetId))
        {
            var run = scene.Items.Select((i, n) => (i, n)).Where(x => x.i.FolderId == targetId).ToList();
            // The run is reinserted beside the target folder's whole run, never inside it, so the
            // moved folder stays contiguous and the target's run stays whole.
            anchor = run.Count == 0 ? scene.Items.Count
                : below ? run[0].n : run[^1].n + 1;
        }
        else
        {
            var target = scene.Items.FirstOrDefault(i => i.Id == targetId);
            if (target == null) anchor = scene.Items.Count;
            else
            {
                var run = target.FolderId.Length > 0
                    ? scene.Items.Select((i, n) => (i, n)).Where(x => x.i.FolderId == target.FolderId).ToList()
                    : new List<(SceneItem i, int n)>();
                int ti = scene.Items.IndexOf(target);
                anchor = run.Count > 0
                    ? (below ? run[0].n : run[^1].n + 1)
                    : (below ? ti : ti + 1);
            }
        }
        // The clamp keeps the insert in range, so an anchor past the end appends.
        scene.Items.InsertRange(Math.Clamp(anchor, 0, scene.Items.Count), members);
    }

    /// <summary>Moves an item one row up or down the ORDER it actually displays. Inside a
    /// folder that is its member order (narrower than the whole list), so the keys walk
    /// the LAMP-ORDER framing island step by step. At the edge of its group the item
    /// stays put; an ungrouped item steps over a whole folder run.</summary>
    public static void Step(Scene scene, string itemId, bool up)
    {
        var item = scene.Items.FirstOrDefault(i => i.Id == itemId);
        if (item == null) return;
        if (item.FolderId.Length > 0)
        {
            var members = scene.Items.Where(i => i.FolderId == item.FolderId).ToList();
            int mi = members.IndexOf(item);
            // Example: members at list indexes 2,3,4 with the item at member index 1; "up" swaps
            // it with member index 2.
            int step = up ? mi + 1 : mi - 1; // members run newest-on-top: "up" is later
            if (step < 0 || step >= members.Count) return;
            // The swap exchanges only the two members' slots, so the run stays contiguous and no
            // Tidy is needed.
            int ai = scene.Items.IndexOf(item), bi = scene.Items.IndexOf(members[step]);
            (scene.Items[ai], scene.Items[bi]) = (scene.Items[bi], scene.Items[ai]);
            return;
        }
        // Ungrouped: exchange with the row above/below in the whole list, crossing a
        // folder boundary cleanly (the neighbour is whatever row is there now).
        int ii = scene.Items.IndexOf(item);
        int ni = up ? ii + 1 : ii - 1;
        if (ni < 0 || ni >= scene.Items.Count) return;
        var neighbour = scene.Items[ni];
        scene.Items.RemoveAt(ii);
        if (neighbour.FolderId.Length > 0)
        {
            // Arriving at a folder: step past its whole run, so the item lands just
            // beyond the folder without joining it.
            var run = scene.Items.Select((i, n) => (i, n)).Where(x => x.i.FolderId == neighbour.FolderId).ToList();
            // run is taken after RemoveAt(ii), so its indexes are already shifted to fit the
            // shortened list.
            scene.Items.Insert(up ? run[^1].n + 1 : run[0].n, item);
            return;
        }
        // After RemoveAt(ii), inserting at ii + 1 puts the item just past the old neighbour; for
        // example, at 3 with neighbour 4, it lands at 4.
        scene.Items.Insert(up ? ii + 1 : ii - 1, item);
    }

    /// <summary>Re-establishes the folder invariants after any move or load: members
    /// referencing a dead folder become ungrouped, and a folder's items occupy one
    /// contiguous run (members drawn above the group's bottom position).</summary>
    public static void Tidy(Scene scene)
    {
        var ids = scene.Folders.Select(f => f.Id).ToHashSet();
        foreach (var item in scene.Items.Where(i => i.FolderId.Length > 0 && !ids.Contains(i.FolderId)))
            item.FolderId = "";
        foreach (var folder in scene.Folders)
        {
            var members = scene.Items.Where(i => i.FolderId == folder.Id).ToList();
            // Zero or one member is always contiguous.
            if (members.Count < 2) continue;
            int lastAt = scene.Items.IndexOf(members[^1]);
            // Members come in list order, so they form one run exactly when the first sits Count -
            // 1 places before the last.
            bool contiguous = scene.Items.IndexOf(members[0]) == lastAt - members.Count + 1;
            if (contiguous) continue;
            foreach (var m in members) scene.Items.Remove(m);
            // The run is rebuilt to end at the last member's slot; for example, members at 1 and 5
            // with lastAt 5 give at = 4.
            int at = Math.Clamp(lastAt - members.Count + 1, 0, scene.Items.Count);
            scene.Items.InsertRange(at, members);
        }
    }
}
