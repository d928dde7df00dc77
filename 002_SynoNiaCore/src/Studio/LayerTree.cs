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
}
