/*
 * Wraps one workspace definition and its terminal panel view models as a bindable view model,
 * keeping Layout and Definition in step when panels are swapped, moved or resized and raising
 * LayoutChanged after each such change. It listens to each panel's TerminalStatus changes and
 * folds them into WorkspaceStatus. UpdateDefinition can replace the panel set, moving the
 * subscriptions over and disposing panels whose ids are gone.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.Domain.Agents;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.ViewModels;

public sealed partial class WorkspaceHostViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _color;

    [ObservableProperty]
    private int _panelCount;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private TerminalStatus _workspaceStatus;

    [ObservableProperty]
    private bool _isStarted;

    /// <summary>
    /// Id is read-only; Columns, Layout, PanelsById and Definition have private setters and raise
    /// no PropertyChanged when set.
    /// </summary>
    public string Id { get; }
    public int Columns { get; private set; }
    public LayoutNode Layout { get; private set; }
    public IReadOnlyDictionary<string, TerminalPanelViewModel> PanelsById { get; private set; }
    public WorkspaceDefinition Definition { get; private set; }

    /// <summary>
    /// Raised after a swap, a move or new sizes from the view; Definition holds the new layout.
    /// </summary>
    public event EventHandler? LayoutChanged;

    /// <summary>
    /// Assigns the backing fields directly, so no change notifications fire during construction.
    /// WorkspaceStatus keeps its default value until a panel's TerminalStatus changes or
    /// UpdateDefinition receives new panels.
    /// </summary>
    public WorkspaceHostViewModel(WorkspaceDefinition definition, IReadOnlyDictionary<string, TerminalPanelViewModel> panelsById)
    {
        Id = definition.Id;
        _name = definition.Name;
        _color = definition.Color;
        _panelCount = panelsById.Count;
        Columns = definition.Columns;
        Layout = definition.Layout;
        PanelsById = panelsById;
        Definition = definition;

        SubscribePanelStatusChanges(panelsById);
    }

    private void SubscribePanelStatusChanges(IReadOnlyDictionary<string, TerminalPanelViewModel> panels)
    {
        foreach (var panel in panels.Values)
        {
            panel.PropertyChanged += OnPanelPropertyChanged;
        }
    }

    private void UnsubscribePanelStatusChanges(IReadOnlyDictionary<string, TerminalPanelViewModel> panels)
    {
        foreach (var panel in panels.Values)
        {
            panel.PropertyChanged -= OnPanelPropertyChanged;
        }
    }

    private void OnPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TerminalPanelViewModel.TerminalStatus))
        {
            RecomputeWorkspaceStatus();
        }
    }

    private void RecomputeWorkspaceStatus()
    {
        // Reads the current PanelsById, so after a panel swap the status reflects only the new
        // set.
        WorkspaceStatus = PanelsById.Values.Select(p => p.TerminalStatus).Aggregate();
    }

    /// <summary>
    /// Raises change notifications without changing any values, so bindings read these three
    /// properties again.
    /// </summary>
    public void NotifyThemeChanged()
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsStarted));
        OnPropertyChanged(nameof(WorkspaceStatus));
    }

    public void SwapPanelPositions(string panelIdA, string panelIdB)
    {
        Layout = LayoutNodeOperations.SwapPanels(Layout, panelIdA, panelIdB);
        // Copies the new tree into Definition before raising the event, so handlers see the
        // updated layout there.
        Definition = Definition with { Layout = Layout };
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MovePanelToPosition(string sourcePanelId, string targetPanelId, DropPosition position)
    {
        Layout = LayoutNodeOperations.MovePanel(Layout, sourcePanelId, targetPanelId, position);
        Definition = Definition with { Layout = Layout };
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateLayoutSizes(LayoutNode updatedLayout)
    {
        // The tree from the view is stored as given, with no check against the current panel ids.
        Layout = updatedLayout;
        Definition = Definition with { Layout = updatedLayout };
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises no LayoutChanged. When newPanels is null, the panel set, subscriptions and
    /// WorkspaceStatus stay as they are.
    /// </summary>
    public void UpdateDefinition(WorkspaceDefinition definition, IReadOnlyDictionary<string, TerminalPanelViewModel>? newPanels = null)
    {
        Name = definition.Name;
        Color = definition.Color;
        Columns = definition.Columns;
        Layout = definition.Layout;
        Definition = definition;

        if (newPanels != null)
        {
            var oldPanels = PanelsById;
            // Unsubscribes before replacing the map, so status changes from panels no longer in
            // this workspace stop triggering a recompute.
            UnsubscribePanelStatusChanges(oldPanels);
            PanelsById = newPanels;
            PanelCount = newPanels.Count;
            SubscribePanelStatusChanges(newPanels);
            RecomputeWorkspaceStatus();
            // Runs last, after the handler is detached. Only ids missing from newPanels are
            // disposed; panels kept under the same id stay alive.
            DisposeRemovedPanels(oldPanels, newPanels);
        }
    }

    /// <summary>
    /// Disposes all panels and unsubscribes from status changes.
    /// </summary>
    public void DisposeAllPanels()
    {
        // Detaches the handler first, so status changes raised during disposal trigger no
        // recompute. PanelsById still holds the disposed panels afterwards.
        UnsubscribePanelStatusChanges(PanelsById);
        DisposePanels(PanelsById);
    }

    private static void DisposeRemovedPanels(
        IReadOnlyDictionary<string, TerminalPanelViewModel> oldPanels,
        IReadOnlyDictionary<string, TerminalPanelViewModel> newPanels)
    {
        foreach (var (id, panel) in oldPanels)
        {
            // Matches by key only, so old and new maps are compared by panel id.
            if (!newPanels.ContainsKey(id))
            {
                panel.Dispose();
            }
        }
    }

    private static void DisposePanels(IReadOnlyDictionary<string, TerminalPanelViewModel> panels)
    {
        foreach (var panel in panels.Values)
        {
            panel.Dispose();
        }
    }
}
