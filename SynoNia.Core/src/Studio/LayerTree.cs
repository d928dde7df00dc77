namespace SynoNia.Core.Studio;

/// <summary>
/// The layer list as a tree: folders and the items in them, over the flat stacking order of
/// Scene.Items.
/// </summary>
public static class LayerTree
{
    /// <summary>
    /// Keeps a scene's folders sound: one folder per id, every item in an existing folder or at
    /// the top level (""), and each folder's members standing together in the stack, where its
    /// top member stood.
    /// </summary>
    public static void Tidy(Scene scene)
    {
        var ids = new HashSet<string>();
        scene.Folders.RemoveAll(f => f is null || !ids.Add(f.Id));
        foreach (var item in scene.Items)
        {
            if (item.FolderId is null || !ids.Contains(item.FolderId)) item.FolderId = "";
        }

        // Walked from the top down: the first member of a folder met brings all its members, in
        // their order, so a folder's block takes its top member's place.
        var placed = new HashSet<string>();
        var topDown = new List<SceneItem>(scene.Items.Count);
        for (int i = scene.Items.Count - 1; i >= 0; i--)
        {
            var item = scene.Items[i];
            if (item.FolderId.Length == 0) { topDown.Add(item); continue; }
            if (!placed.Add(item.FolderId)) continue;
            for (int j = i; j >= 0; j--)
            {
                if (scene.Items[j].FolderId == item.FolderId) topDown.Add(scene.Items[j]);
            }
        }
        topDown.Reverse();
        scene.Items.Clear();
        scene.Items.AddRange(topDown);
    }

    /// <summary>
    /// The layer list as shown, top of the stack first: a folder's row stands where its block
    /// stands, with its members under it one level deeper unless it is collapsed. Empty folders,
    /// which hold no place in the stack, come first.
    /// </summary>
    public static List<LayerListRow> Rows(Scene scene)
    {
        var rows = new List<LayerListRow>();
        foreach (var f in scene.Folders.Where(f => scene.Items.All(i => i.FolderId != f.Id)))
            rows.Add(new LayerListRow(f.Id, true, 0, ""));
        var shown = new HashSet<string>();
        for (int i = scene.Items.Count - 1; i >= 0; i--)
        {
            var item = scene.Items[i];
            if (item.FolderId.Length == 0) { rows.Add(new LayerListRow(item.Id, false, 0, "")); continue; }
            if (!shown.Add(item.FolderId)) continue;
            var folder = scene.Folders.First(f => f.Id == item.FolderId);
            rows.Add(new LayerListRow(folder.Id, true, 0, ""));
            if (folder.Collapsed) continue;
            foreach (var member in Members(scene, folder.Id).Reverse())
                rows.Add(new LayerListRow(member.Id, false, 1, folder.Id));
        }
        return rows;
    }

    /// <summary>The items in a folder, in stacking order (bottom first).</summary>
    public static IEnumerable<SceneItem> Members(Scene scene, string folderId) =>
        scene.Items.Where(i => i.FolderId == folderId);

    /// <summary>Adds an empty folder to the scene.</summary>
    public static LayerFolder AddFolder(Scene scene, string name)
    {
        var folder = new LayerFolder { Id = StudioIds.New(), Name = name };
        scene.Folders.Add(folder);
        return folder;
    }

    /// <summary>Removes a folder; its members stay where they are, at the top level.</summary>
    public static void RemoveFolder(Scene scene, string folderId)
    {
        foreach (var member in Members(scene, folderId)) member.FolderId = "";
        scene.Folders.RemoveAll(f => f.Id == folderId);
    }

    /// <summary>
    /// Moves an item next to a target row. "below" means lower in the shown list, so lower in the
    /// stack; the item joins the target's folder. A folder as target means into it, on top of its
    /// members (on top of the stack when it is empty). A null target means the bottom, at the top
    /// level.
    /// </summary>
    public static void MoveItem(Scene scene, string itemId, string? targetId, bool below)
    {
        var item = scene.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is null || itemId == targetId) return;
        if (targetId is null)
        {
            scene.Items.Remove(item);
            scene.Items.Insert(0, item);
            item.FolderId = "";
        }
        else if (scene.Folders.Any(f => f.Id == targetId))
        {
            scene.Items.Remove(item);
            var top = Members(scene, targetId).LastOrDefault();
            scene.Items.Insert(top is null ? scene.Items.Count : scene.Items.IndexOf(top) + 1, item);
            item.FolderId = targetId;
        }
        else
        {
            var target = scene.Items.FirstOrDefault(i => i.Id == targetId);
            if (target is null) return;
            scene.Items.Remove(item);
            var at = scene.Items.IndexOf(target);
            scene.Items.Insert(below ? at : at + 1, item);
            item.FolderId = target.FolderId;
        }
        Tidy(scene);
    }

    /// <summary>
    /// Moves a folder's block of members next to a target row: a top-level item, or another
    /// folder's block (a folder never goes into another). A null target means the bottom. An
    /// empty folder holds no place in the stack and does not move; nor does a folder dropped on
    /// one of its own members.
    /// </summary>
    public static void MoveFolder(Scene scene, string folderId, string? targetId, bool below)
    {
        var block = Members(scene, folderId).ToList();
        if (block.Count == 0 || folderId == targetId) return;
        List<SceneItem> anchor = [];
        if (targetId is not null)
        {
            var targetFolder = scene.Folders.Any(f => f.Id == targetId) ? targetId
                : scene.Items.FirstOrDefault(i => i.Id == targetId)?.FolderId;
            if (targetFolder is null || targetFolder == folderId) return;
            anchor = targetFolder.Length > 0
                ? Members(scene, targetFolder).ToList()
                : scene.Items.Where(i => i.Id == targetId).ToList();
        }
        scene.Items.RemoveAll(block.Contains);
        int at = targetId is null ? 0
            : anchor.Count == 0 ? scene.Items.Count
            : below ? scene.Items.IndexOf(anchor[0]) : scene.Items.IndexOf(anchor[^1]) + 1;
        scene.Items.InsertRange(at, block);
        Tidy(scene);
    }
}

/// <summary>One row of the shown layer list: an item or a folder, its depth, and the folder it is in ("" at the top level).</summary>
public sealed record LayerListRow(string Id, bool IsFolder, int Depth, string FolderId);
