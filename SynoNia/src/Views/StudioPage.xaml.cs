/*
 * Turns WPF input on the studio page into calls on the StudioViewModel found in DataContext, which
 * every handler reads fresh through Vm and tolerates being null. Keyboard shortcuts, scene and
 * layer menu clicks, rename boxes, audio controls and close buttons each map to a view-model
 * command or method. Drag-sort is built by hand: a preview mouse-down arms a candidate row, a move
 * past the system drag threshold starts DoDragDrop, DragOver stamps a DropHint on at most one row,
 * and Drop reads that hint back and hands it to the view model. The filter menus are built in code
 * each time they open. On load the page subscribes once to the live view model so the embedded
 * player starts and stops with it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SynoNia.Core.Studio;
using SynoNia.ViewModels;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using UserControl = System.Windows.Controls.UserControl;

namespace SynoNia.Views;

public partial class StudioPage : UserControl
{
    /// <summary>
    /// Set once the live-view subscription exists, so a repeated Loaded event (WPF raises Loaded
    /// again when the page re-enters the tree) doesn't add a second PropertyChanged handler.
    /// </summary>
    bool _hookedLive;

    public StudioPage()
    {
        InitializeComponent();

        // App-level shortcuts (Photoshop muscle memory), Studio-only + never while renaming.
        PreviewKeyDown += StudioPage_PreviewKeyDown;
        // The hookup waits for Loaded because DataContext, and so Vm, may not be set yet in the
        // constructor.
        Loaded += (_, _) => HookLivePlayer();
    }

    private void StudioPage_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Don't steal keys from the folder-rename textbox (or any text entry).
        if (e.OriginalSource is TextBox or PasswordBox) return;

        // HasFlag is true whenever Control is among the held modifiers, so Ctrl+Shift+F matches
        // too; keys without Control pass through untouched. Each shortcut runs its command with a
        // null parameter, whereas the layer menu passes the clicked row.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.F)
            { Vm?.FitLayerCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.S)
            { Vm?.StretchLayerCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.D)
            { Vm?.CenterLayerCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.P)
            { Vm?.TogglePipSwapCommand.Execute(null); e.Handled = true; }
        }
    }

    // Show the actual Twitch player in the stage preview only while the live view asks for it.
    void HookLivePlayer()
    {
        // Returns before setting the flag when there is no live view model yet, so the next Loaded
        // can try again.
        if (_hookedLive || Vm?.Live is not { } live) return;
        _hookedLive = true;
        // BeginInvoke runs the start or stop on the page's dispatcher whatever thread raises
        // PropertyChanged, and lets the async start run without holding up the event.
        live.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(StreamViewModel.ShowTwitchPlayer))
                Dispatcher.BeginInvoke(async () =>
                {
                    if (live.ShowTwitchPlayer) await TwitchPlayer.StartStreamAsync();
                    else TwitchPlayer.StopStream();
                });
        };
        // Covers a player already requested before the subscription existed; the task is discarded
        // rather than awaited because this method is synchronous.
        if (live.ShowTwitchPlayer) _ = TwitchPlayer.StartStreamAsync();
    }

    // The in-app Twitch preview's PiP card: swap PiP <-> Main.
    private void PipCard_Click(object sender, MouseButtonEventArgs e) =>
        Vm?.TogglePipSwapCommand.Execute(null);

    // The PiP card's size follows the stage frame's width.
    private void StageArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The edge is 30% of the stage width held to 160–420, then capped at width minus 20 (never
        // under 80). Example: width 1000 gives 300 wide by round(168.75)=169 high; width 400 gives
        // 120, raised to 160, by 90; width 150 gives 160 capped to 130, by 73; width 50 ends at 80
        // by 45.
        var edge = Math.Clamp(e.NewSize.Width * 0.30, 160, 420);
        var size = Math.Round(Math.Min(edge, Math.Max(80, e.NewSize.Width - 20)));
        vm.PipWidth = size;
        vm.PipHeight = Math.Round(size * 9.0 / 16.0); // 16:9
    }

    /// <summary>
    /// Null whenever DataContext is unset or another type, which is why every handler goes through
    /// ?. or a pattern check.
    /// </summary>
    private StudioViewModel? Vm => DataContext as StudioViewModel;

    // ── Scenes (Elgato parity) ──

    private void Scene_Click(object sender, MouseButtonEventArgs e)
    {
        // The rename check keeps a click inside a card being renamed from also taking that scene
        // live.
        if ((sender as FrameworkElement)?.Tag is SceneRow row && !row.IsRenaming)
            Vm?.GoLiveSceneCommand.Execute(row); // clicking a scene card "Goes Live"
    }

    private void SceneMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries an action key; a key not listed in the switch does nothing.
        if (Vm is not { } vm || sender is not MenuItem mi || mi.Tag is not string action) return;
        if (mi.DataContext is not SceneRow row) return; // menu opens on a specific card
        switch (action)
        {
            case "rename": vm.RenameSceneCommand.Execute(row); break;
            case "duplicate": vm.DuplicateSceneCommand.Execute(row); break;
            case "up": vm.SceneUpCommand.Execute(row); break;
            case "down": vm.SceneDownCommand.Execute(row); break;
            case "delete": vm.DeleteSceneCommand.Execute(row); break;
        }
    }

    /// <summary>
    /// Deferring through the dispatcher lets the visibility change finish before Focus is called,
    /// so the newly shown box can take focus.
    /// </summary>
    private void RenameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Grab focus + select all when a rename box opens.
        if (sender is TextBox { IsVisible: true } box)
            Dispatcher.BeginInvoke(() =>
            {
                box.Focus();
                box.SelectAll();
            });
    }

    private void RenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape end a scene rename the same way, through FinishRename with no cancel
        // flag, unlike the layer box below.
        if (e.Key is Key.Enter or Key.Escape)
            if (sender is TextBox { DataContext: SceneRow row })
            {
                Vm?.FinishRename(row);
                e.Handled = true;
            }
    }

    /// Layer-name rename box: Escape cancels, Enter commits; focus loss cancels.
    private void LayerRenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Escape)
            if (sender is TextBox { DataContext: LayerRow row })
            {
                Vm?.FinishLayerRename(row, cancel: e.Key == Key.Escape);
                e.Handled = true;
            }
    }

    private void LayerRenameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The IsRenaming pattern means FinishLayerRename runs only for a row still marked as
        // renaming.
        if (sender is TextBox { DataContext: LayerRow { IsRenaming: true } row })
            Vm?.FinishLayerRename(row, cancel: true);
    }

    private void Layers_KeyDown(object sender, KeyEventArgs e)
    {
        // F2 renames the selected layer.
        if (e.Key == Key.F2 && Vm?.SelectedLayer is { } l)
        {
            // Vm is non-null here because the pattern above matched on Vm?.SelectedLayer.
            Vm.RenameLayerCommand.Execute(l);
            e.Handled = true;
        }
    }

    private void RenameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: SceneRow row } && row.IsRenaming)
            Vm?.FinishRename(row); // clicking away just commits
    }

    // Add button: opens its menu of choices.
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // The menu's DataContext is set by hand because a ContextMenu lives in its own tree and
        // doesn't inherit the button's; PlacementTarget anchors it to the button. btn.ContextMenu
        // and menu are the same object.
        if (sender is not Button { ContextMenu: { } menu } btn) return;
        btn.ContextMenu.PlacementTarget = btn;
        menu.DataContext = Vm;
        menu.IsOpen = true;
    }

    private void AddChoice_Click(object sender, RoutedEventArgs e)
    {
        // The clicked item's DataContext is the AddChoice itself, passed straight to AddCommand.
        if (sender is MenuItem { DataContext: AddChoice choice })
            Vm?.AddCommand.Execute(choice);
    }

    // Layer rows: double-click opens the Properties popup on the layer's settings
    // — a folder double-click stays reserved for expanding.
    private void Layer_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The ClickCount check makes single clicks do nothing; only the second click of a pair
        // acts.
        if (e.ClickCount == 2 && (sender as FrameworkElement)?.Tag is LayerRow row)
        {
            if (row.IsFolder) Vm?.ToggleFolderCommand.Execute(row);
            else Vm?.OpenPropertiesCommand.Execute(row);
        }
    }

    private void FolderToggle_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is LayerRow row)
            Vm?.ToggleFolderCommand.Execute(row);
    }

    // ── Manual drag & drop: drag a layer row onto another to reorder / drop onto a FOLDER
    // to move it inside. (WPF's internal ListBox drag is fragile with our data templates.)
    object? _dragRow;
    /// <summary>
    /// _dragRow is the LayerRow or SceneRow pressed on, or null; _dragFrom is the press point
    /// relative to the window root (GetPosition(null)), used for the drag threshold.
    /// </summary>
    Point _dragFrom;

    private void DragRows_PreviewDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared first so a press that misses every row never leaves an earlier row armed.
        _dragRow = null;
        if (e.OriginalSource is not DependencyObject d) return;
        // Presses on any button-based control or inside a text box don't arm a drag, so clicks and
        // text selection there behave normally.
        if (Up<System.Windows.Controls.Primitives.ButtonBase>(d) is not null || Up<TextBox>(d) is not null) return; // buttons/rename
        // The row comes from the DataContext of whatever was hit, which may be a text element
        // (FrameworkContentElement) rather than a FrameworkElement.
        var ctx = (e.OriginalSource as FrameworkElement)?.DataContext
                  ?? (e.OriginalSource as FrameworkContentElement)?.DataContext;
        if (ctx is LayerRow or SceneRow)
        {
            _dragRow = ctx;
            _dragFrom = e.GetPosition(null);
        }
    }

    private void DragRows_PreviewMove(object sender, MouseEventArgs e)
    {
        // A drag starts only while the left button is still down and the pointer has moved at
        // least the system drag distance on either axis from the press.
        if (_dragRow is null || e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(null);
        if (Math.Abs(pos.X - _dragFrom.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragFrom.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        var row = _dragRow;
        // Disarmed before DoDragDrop, which blocks until the drop ends, so later move events can't
        // start a second drag off the same press.
        _dragRow = null;
        // A row mid-rename is being edited as text — never start a drag off it.
        if (row is LayerRow { IsRenaming: true } or SceneRow { IsRenaming: true }) return;
        // The payload is only the row's id under a format name that each list's DragOver and Drop
        // check, so a layer can't be dropped on the scene list or the reverse.
        var data = row is LayerRow lr
            ? new DataObject("melvitra-layer", lr.ItemId)
            : new DataObject("melvitra-scene", ((SceneRow)row).Id);
        // finally clears hints even when the drag is cancelled or ends outside both lists.
        try { DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move); }
        finally { ClearHints(); }
    }

    /// (row, normalized Y in the row) under the pointer for the drop-position hint.
    private static (object? row, double rel) RowAt(ItemsControl list, DragEventArgs e)
    {
        // ContainerFromElement maps the hit element to its list item; a hit outside any item or on
        // a zero-height container gives (null, 0). rel runs from 0 at the row's top to 1 at its
        // bottom: a 40-pixel row hit 12 pixels down gives 0.3.
        if (e.OriginalSource is not DependencyObject d) return (null, 0);
        if (list.ContainerFromElement(d) is not FrameworkElement c || c.ActualHeight <= 0) return (null, 0);
        return (c.DataContext, e.GetPosition(c).Y / c.ActualHeight);
    }

    // ── Layers: drop a layer onto another to sort, top/bottom half = above/below,
    // middle of a FOLDER = into it.
    private void Layers_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (!e.Data.GetDataPresent("melvitra-layer") || Vm is null)
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        var dragged = (string?)e.Data.GetData("melvitra-layer");

        // A folder never lands inside another folder.
        bool folderDragged = Vm.Layers.FirstOrDefault(r => r.ItemId == dragged)?.IsFolder == true;
        var (target, rel) = RowAt(LayerList, e);
        // Every hint is wiped on each DragOver, so at most one row carries one and Drop can find
        // it with FirstOrDefault.
        foreach (var l in Vm.Layers) l.DropHint = "";
        // The dragged row itself gets no hint. For a folder target with a non-folder dragged, the
        // top quarter means above and the rest into, so a folder has no below; otherwise halves
        // split above/below. Example: rel 0.3 gives into on a folder, above on a layer; rel 0.6
        // gives into or below.
        if (target is LayerRow row && row.ItemId != dragged)
            row.DropHint = row.IsFolder && !folderDragged
                ? (rel < 0.25 ? "above" : "into")
                : (rel >= 0.5 ? "below" : "above");
        // Move is allowed even with no row hinted, so the pointer can reach the gap under the
        // list.
        e.Effects = DragDropEffects.Move;
    }

    private void Layers_DragLeave(object sender, DragEventArgs e)
    {
        if (Vm is not null)
            foreach (var l in Vm.Layers) l.DropHint = "";
    }

    private void Layers_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (!e.Data.GetDataPresent("melvitra-layer") || Vm is null) return;
        var dragged = (string?)e.Data.GetData("melvitra-layer");
        // The target is taken from the hint the last DragOver stamped, not from the drop position,
        // so the drop matches the hint last shown.
        var hinted = Vm.Layers.FirstOrDefault(r => r.DropHint.Length > 0);
        var hint = hinted?.DropHint ?? "";
        // Hints are cleared before the view-model call so the list is reset whatever DropLayer
        // does.
        ClearHints();
        if (hinted is null)
        {
            // Cursor sits BELOW the last row (the dead gap under a short list) = drop at the
            // END of the list, never the front. Dropped directly onto a row with no hint (just
            // entered it) = ignore: the next over-event restamps.
            if (RowAt(LayerList, e).row is null) Vm.DropLayer(dragged!, null, "below");
            return;
        }
        // hint is "above", "below" or "into", relative to the hinted row.
        Vm.DropLayer(dragged!, hinted.ItemId, hint);
    }

    // ── Scene list: same drag-sort ──
    private void Scenes_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (!e.Data.GetDataPresent("melvitra-scene") || Vm is null)
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        var dragged = (string?)e.Data.GetData("melvitra-scene");
        var (target, rel) = RowAt(SceneList, e);
        foreach (var s in Vm.Scenes) s.DropHint = "";
        if (target is SceneRow row && row.Id != dragged)
            row.DropHint = rel >= 0.5 ? "below" : "above"; // scenes never nest — top/bottom only
        e.Effects = DragDropEffects.Move;
    }

    private void Scenes_DragLeave(object sender, DragEventArgs e)
    {
        if (Vm is not null)
            foreach (var s in Vm.Scenes) s.DropHint = "";
    }

    private void Scenes_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (!e.Data.GetDataPresent("melvitra-scene") || Vm is null) return;
        var dragged = (string?)e.Data.GetData("melvitra-scene");
        var hinted = Vm.Scenes.FirstOrDefault(r => r.DropHint.Length > 0);
        var hint = hinted?.DropHint ?? "";
        ClearHints();
        // With no hinted row a scene drop does nothing, the gap under the list included; the hint
        // reaches DropScene as a below flag.
        if (hinted is not null)
            Vm.DropScene(dragged!, hinted.Id, hint == "below");
    }

    private void ClearHints()
    {
        // Both lists are reset because ClearHints also runs after a drag of either kind ends.
        if (Vm is null) return;
        foreach (var l in Vm.Layers) l.DropHint = "";
        foreach (var s in Vm.Scenes) s.DropHint = "";
    }

    static T? Up<T>(DependencyObject? d) where T : DependencyObject
    {
        // Walks visual parents while the node is a Visual or Visual3D and logical parents
        // otherwise, so text elements reach their host; returns the start node if it is already a
        // T, and null if the root is passed without finding one.
        while (d is not null && d is not T)
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    // Layer/folder right-click menu.
    private void LayerMenu_Click(object sender, RoutedEventArgs e)
    {
        // Same action-key scheme as the scene menu; newfolder ignores the clicked row and passes
        // null, and copy/paste filters are direct method calls rather than commands.
        if (Vm is not { } vm || sender is not MenuItem mi || mi.Tag is not string action) return;
        if (mi.DataContext is not LayerRow row) return; // menu opens on a specific layer/folder
        switch (action)
        {
            case "settings": vm.OpenPropertiesCommand.Execute(row); break;
            case "rename": vm.RenameLayerCommand.Execute(row); break;
            case "fit": vm.FitLayerCommand.Execute(row); break;
            case "shape": vm.FixShapeCommand.Execute(row); break;
            case "stretch": vm.StretchLayerCommand.Execute(row); break;
            case "center": vm.CenterLayerCommand.Execute(row); break;
            case "crop": vm.ResetCropCommand.Execute(row); break;
            case "look": vm.OpenLayerCardCommand.Execute(row); break;
            case "up": vm.LayerUpCommand.Execute(row); break;
            case "down": vm.LayerDownCommand.Execute(row); break;
            case "remove": vm.RemoveLayerCommand.Execute(row); break;
            case "newfolder": vm.NewFolderCommand.Execute(null); break;
            case "removefolder": vm.RemoveFolderCommand.Execute(row); break;
            case "copyfilters": vm.CopyFilters(row); break;
            case "pastefilters": vm.PasteFilters(row); break;
        }
    }

    private void LayerEye_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is LayerRow row)
            Vm?.ToggleVisibleCommand.Execute(row);
    }

    private void LayerLock_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is LayerRow row)
            Vm?.ToggleLockCommand.Execute(row);
    }

    // Sources panel (device rows): volume/mute/game-only/Effects.
    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is AudioRow row)
            Vm?.ToggleMuteCommand.Execute(row);
    }

    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only the row is passed, not the slider's value; the game-only toggle makes the same
        // AudioChanged call.
        if ((sender as FrameworkElement)?.Tag is AudioRow row)
            Vm?.AudioChanged(row);
    }

    private void GameOnly_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is AudioRow row)
            Vm?.AudioChanged(row);
    }

    private void Effects_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is AudioRow row)
            Vm?.OpenEffectsCommand.Execute(row);
    }

    private void CloseEffects_Click(object sender, RoutedEventArgs e) =>
        Vm?.CloseEffectsCommand.Execute(null);

    /// <summary>
    /// Clicking the backdrop closes the card just as the close button does; the alerts, chat and
    /// layer cards follow the same pair.
    /// </summary>
    private void EffectsBackdrop_MouseDown(object sender, MouseButtonEventArgs e) =>
        Vm?.CloseEffectsCommand.Execute(null);


    private void CloseLayer_Click(object sender, RoutedEventArgs e) =>
        Vm?.CloseLayerCardCommand.Execute(null);

    // ── Effects additive layering: "Add Effect" dialog + per-layer actions ──

    /// The "Add Effect" dialog — every filter, grouped by category.
    private void AddFilter_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilt on every click, listing the catalog grouped by Group in the order groups first
        // appear.
        if (Vm?.LayerEditor is not { } editor || sender is not FrameworkElement btn) return;
        var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var grp in FilterCatalog.All.GroupBy(f => f.Group))
        {
            // A separator precedes every group but the first, since Items is empty only before the
            // first header.
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = grp.Key, IsEnabled = false, FontSize = 11 }); // category header
            foreach (var fi in grp)
            {
                // kind is copied into a local so each item's click adds its own filter kind to the
                // editor captured when the menu opened.
                var kind = fi.Kind;
                var item = new MenuItem { Header = fi.Name, ToolTip = fi.About };
                item.Click += (_, _) => editor.AddFilter(kind);
                menu.Items.Add(item);
            }
        }
        menu.IsOpen = true;
    }

    /// The filters-panel flyout: copy/paste filters between layers + saved presets.
    private void FilterMenu_Click(object sender, RoutedEventArgs e)
    {
        if (Vm?.LayerEditor is not { } editor || sender is not FrameworkElement btn) return;
        var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Entries that need filters or a filled clipboard are shown disabled rather than hidden;
        // their states are read once, when the menu opens.
        bool hasFilters = editor.Filters.Count > 0;

        menu.Items.Add(ActionItem("Copy these filters", editor.CopyFilters, hasFilters));
        menu.Items.Add(ActionItem("Paste filters (under these)", editor.PasteFilters, FilterClipboard.HasFilters));
        menu.Items.Add(new Separator());
        menu.Items.Add(ActionItem("Save these filters as a preset…", () => editor.StartPresetCommand.Execute(null), hasFilters));

        // The preset block appears only when presets exist. Each preset is listed twice: once to
        // apply, with its filter names joined by arrows as the tooltip, and once in the delete
        // submenu.
        if (editor.Presets.Count > 0)
        {
            menu.Items.Add(new MenuItem { Header = "Use a preset (replaces these filters)", IsEnabled = false, FontSize = 11 });
            foreach (var preset in editor.Presets)
                menu.Items.Add(ActionItem(preset.Name, () => editor.UsePreset(preset), tip:
                    string.Join(" → ", preset.Filters.Select(f => FilterCatalog.Of(f.Kind).Name))));
            var del = new MenuItem { Header = "Delete a preset" };
            foreach (var preset in editor.Presets)
                del.Items.Add(ActionItem(preset.Name, () => editor.DeletePreset(preset)));
            menu.Items.Add(del);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds one menu item wired straight to an action, with optional enabled state and tooltip.
    /// </summary>
    internal static MenuItem ActionItem(string header, Action act, bool enabled = true, string? tip = null)
    {
        var mi = new MenuItem { Header = header, IsEnabled = enabled, ToolTip = tip };
        mi.Click += (_, _) => act();
        return mi;
    }

    private void FilterName_Click(object sender, MouseButtonEventArgs e)
    {
        // Each click on the name flips the filter row's Expanded flag.
        if ((sender as FrameworkElement)?.DataContext is FilterRow row)
            row.Expanded = !row.Expanded;
    }

    private void CloseAlerts_Click(object sender, RoutedEventArgs e) =>
        Vm?.CloseAlertsCardCommand.Execute(null);

    private void AlertsBackdrop_MouseDown(object sender, MouseButtonEventArgs e) =>
        Vm?.CloseAlertsCardCommand.Execute(null);

    private void CloseChat_Click(object sender, RoutedEventArgs e) =>
        Vm?.CloseChatCardCommand.Execute(null);

    private void ChatBackdrop_MouseDown(object sender, MouseButtonEventArgs e) =>
        Vm?.CloseChatCardCommand.Execute(null);

    private void LayerBackdrop_MouseDown(object sender, MouseButtonEventArgs e) =>
        Vm?.CloseLayerCardCommand.Execute(null);

    /// Alerts/Chat picker: double-click or Enter picks (Esc cancels).
    private void Pick_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing unless the list's selection is a PickChoice.
        if (PickList.SelectedItem is PickChoice c) Vm?.PickCommand.Execute(c);
    }

    private void Pick_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter needs a selected choice; Escape cancels whether or not anything is selected.
        if (e.Key == Key.Enter && PickList.SelectedItem is PickChoice c)
        { Vm?.PickCommand.Execute(c); e.Handled = true; }
        else if (e.Key == Key.Escape)
        { Vm?.CancelPickCommand.Execute(null); e.Handled = true; }
    }

    // The gear button: opens the shared Settings page.
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Settings are reached through the main window's view model; if that isn't a MainViewModel
        // the click does nothing.
        if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel m)
            m.ShowStreamSettings();
    }
}
