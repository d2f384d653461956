/*
 * Drives the workspace form: LoadedAsync fills the runner, recent-folder and preset lists from the
 * services and, when an existing workspace is passed in, copies its values into the form. Each
 * runner item sits in Runners and also in one of three category lists as the same instance, and
 * every Count change on it runs NotifyCanCreate, which refreshes the capacity figures and
 * re-evaluates the Create command. CreateAsync turns the form into a CreateWorkspaceRequest and
 * hands it to the owner's submit callback. Only when that returns true does it record the folder
 * and, in create mode, a preset. Pin, clear and delete actions call a service and then rebuild the
 * matching list from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriZa.Application.Runners;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Runners;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.ViewModels;

/// <summary>
/// The create/edit workspace form. The owner supplies what a submit does (create or update the
/// workspace and open its tab) and what cancel does; the form itself keeps recent folders and
/// presets up to date.
/// </summary>
public sealed partial class NewWorkspaceDialogViewModel : ObservableObject
{
    public static IReadOnlyList<string> ColorPalette { get; } =
    [
        "#EF4444", "#F97316", "#EAB308", "#22C55E", "#14B8A6",
        "#3B82F6", "#6366F1", "#A855F7", "#EC4899", "#6B7280"
    ];

    public static IReadOnlyList<int> ColumnOptions { get; } = [1, 2, 3, 4];

    private readonly IRunnerCatalogService _runnerCatalog;
    private readonly IRecentPathsService _recentPaths;
    private readonly IWorkspacePresetService _presets;
    /// <summary>
    /// Returns true when the owner accepted the request; CreateAsync does its follow-up saves only
    /// then.
    /// </summary>
    private readonly Func<CreateWorkspaceRequest, Task<bool>> _submit;
    private readonly Action _cancel;
    /// <summary>
    /// Null for a new workspace; otherwise the workspace whose values LoadedAsync copies in, which
    /// also switches the title, the button text and whether a preset is saved.
    /// </summary>
    private readonly WorkspaceDefinition? _editing;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _rootPath = "";

    [ObservableProperty]
    private int _columns = 3;

    [ObservableProperty]
    private string? _selectedColor;

    public ObservableCollection<RunnerSelectionItemViewModel> Runners { get; } = [];
    /// <summary>
    /// The three category lists hold the same item instances as Runners, so a count changed in any
    /// section is seen by TotalSelectedRunners.
    /// </summary>
    public ObservableCollection<RunnerSelectionItemViewModel> AiAgentRunners { get; } = [];
    public ObservableCollection<RunnerSelectionItemViewModel> SystemRunners { get; } = [];
    public ObservableCollection<RunnerSelectionItemViewModel> CustomRunners { get; } = [];
    public ObservableCollection<EnvironmentVariableItemViewModel> EnvironmentVariables { get; } = [];
    public ObservableCollection<RecentPathItemViewModel> RecentPaths { get; } = [];
    public ObservableCollection<WorkspacePresetItemViewModel> Presets { get; } = [];

    public bool HasCustomRunners => CustomRunners.Count > 0;
    public bool IsEditMode => _editing != null;
    public string FormTitle => IsEditMode ? "Edit Workspace" : "New Workspace";
    public string SubmitButtonText => IsEditMode ? "Save" : "Create";

    public int TotalSelectedRunners => Runners.Sum(r => r.Count);
    public string CapacityText => $"{TotalSelectedRunners} / {WorkspaceLimits.MaxPanels}";
    /// <summary>
    /// Capped at 1 for a progress bar: if the limit were 8, six panels would give 0.75 and ten
    /// would still give 1.0.
    /// </summary>
    public double CapacityFraction => Math.Min(1.0, (double)TotalSelectedRunners / WorkspaceLimits.MaxPanels);

    /// <summary>A name, a folder and one to eight panels in all.</summary>
    public bool CanCreate =>
        !string.IsNullOrWhiteSpace(Name) &&
        !string.IsNullOrWhiteSpace(RootPath) &&
        TotalSelectedRunners is > 0 and <= WorkspaceLimits.MaxPanels;

    public NewWorkspaceDialogViewModel(
        IRunnerCatalogService runnerCatalog,
        IRecentPathsService recentPaths,
        IWorkspacePresetService presets,
        Func<CreateWorkspaceRequest, Task<bool>> submit,
        Action cancel,
        WorkspaceDefinition? editing = null)
    {
        _runnerCatalog = runnerCatalog;
        _recentPaths = recentPaths;
        _presets = presets;
        _submit = submit;
        _cancel = cancel;
        _editing = editing;
    }

    /// <summary>
    /// Name and RootPath feed CanCreate, so each edit re-evaluates it; runner counts reach
    /// NotifyCanCreate through OnRunnerChanged instead.
    /// </summary>
    partial void OnNameChanged(string value) => NotifyCanCreate();
    partial void OnRootPathChanged(string value) => NotifyCanCreate();

    /// <summary>
    /// Raises change notices for every value derived from the runner counts and the text fields,
    /// since none of them is an observable property of its own.
    /// </summary>
    public void NotifyCanCreate()
    {
        OnPropertyChanged(nameof(TotalSelectedRunners));
        OnPropertyChanged(nameof(CapacityText));
        OnPropertyChanged(nameof(CapacityFraction));
        OnPropertyChanged(nameof(CanCreate));
        // The Create command's CanExecute reads CanCreate, but the UI asks again only after
        // CanExecuteChanged, which this call raises.
        CreateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Loads runners, recent folders and presets; in edit mode fills the form from the workspace.</summary>
    [RelayCommand]
    private async Task LoadedAsync()
    {
        var runners = await _runnerCatalog.GetAllAsync();
        // Handlers come off the old items before the list is cleared, so loading again leaves no
        // discarded items still calling NotifyCanCreate.
        foreach (var runner in Runners)
            runner.PropertyChanged -= OnRunnerChanged;
        Runners.Clear();
        AiAgentRunners.Clear();
        SystemRunners.Clear();
        CustomRunners.Clear();
        foreach (var runner in runners)
        {
            var item = new RunnerSelectionItemViewModel(runner);
            item.PropertyChanged += OnRunnerChanged;
            Runners.Add(item);
            (runner.Type switch
            {
                RunnerType.System => SystemRunners,
                RunnerType.Custom => CustomRunners,
                _ => AiAgentRunners
            }).Add(item);
        }
        // HasCustomRunners is computed from CustomRunners and needs its own notice after the
        // rebuild.
        OnPropertyChanged(nameof(HasCustomRunners));

        if (_editing != null)
        {
            Name = _editing.Name;
            RootPath = _editing.RootPath;
            SelectedColor = _editing.Color;
            Columns = _editing.Columns;
            // Turns the saved panels into counts per runner: panels a, a, b become a with 2 and b
            // with 1. This has to run after Runners is filled, since SetRunnerCounts only sets
            // items already in it.
            SetRunnerCounts(_editing.Panels.GroupBy(p => p.RunnerId).Select(g => new RequestedRunnerCount(g.Key, g.Count())));
            SetEnvironmentVariables(_editing.EnvironmentVariables);
        }

        // Presets are reloaded after the runners are in place, so RunnerName can find catalog
        // names rather than falling back to ids.
        await ReloadRecentPathsAsync();
        await ReloadPresetsAsync();
        // Covers the case where nothing above changed a watched property, so the capacity text and
        // Create state still match the loaded form.
        NotifyCanCreate();
    }

    private void OnRunnerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsSelected and Header notices, raised with every Count change, are passed over, so each
        // count change refreshes once.
        if (e.PropertyName == nameof(RunnerSelectionItemViewModel.Count))
            NotifyCanCreate();
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // Keys are trimmed but values are kept as typed: rows (" A ", "1"), ("A", "2") and ("",
        // "x") give {A: "2"}.
        var environment = new Dictionary<string, string>();
        // Rows left without a key are dropped; a repeated key keeps its last value.
        foreach (var variable in EnvironmentVariables.Where(v => !string.IsNullOrWhiteSpace(v.Key)))
            environment[variable.Key.Trim()] = variable.Value;

        // Name and folder are trimmed, and runners left at zero are not part of the request.
        var request = new CreateWorkspaceRequest(
            Name.Trim(),
            RootPath.Trim(),
            Runners.Where(r => r.Count > 0).Select(r => new RequestedRunnerCount(r.RunnerId, r.Count)).ToList(),
            environment,
            SelectedColor,
            Columns);

        // A refused request (say, no such folder) is neither remembered nor kept as a preset.
        if (!await _submit(request))
            return;
        // The trimmed folder is stored, so the recent list matches what was submitted.
        await _recentPaths.AddAsync(request.RootPath);
        // Editing a workspace saves no preset; only a newly created one is kept as a preset.
        if (!IsEditMode)
            await _presets.SaveFromRequestAsync(request);
    }

    [RelayCommand]
    private void Cancel() => _cancel();

    /// <summary>Picking the colour that is already selected clears it.</summary>
    [RelayCommand]
    private void SelectColor(string color) => SelectedColor = SelectedColor == color ? null : color;

    [RelayCommand]
    private void AddEnvVar() => EnvironmentVariables.Add(new EnvironmentVariableItemViewModel());

    [RelayCommand]
    private void RemoveEnvVar(EnvironmentVariableItemViewModel item) => EnvironmentVariables.Remove(item);

    /// <summary>Adds one panel of the runner while the workspace has room for it.</summary>
    [RelayCommand]
    private void AddRunner(RunnerSelectionItemViewModel item)
    {
        // Checked before raising the count, so this command never takes the total past the limit;
        // the change reaches NotifyCanCreate through OnRunnerChanged.
        if (TotalSelectedRunners < WorkspaceLimits.MaxPanels)
            item.Count++;
    }

    /// <summary>
    /// Setting RootPath runs OnRootPathChanged, which updates CanCreate.
    /// </summary>
    [RelayCommand]
    public void SelectRecentPath(string path) => RootPath = path;

    /// <summary>
    /// Rebuilds the recent list from the service after the pin changes, so the shown pins and order
    /// are what the service now holds.
    /// </summary>
    public async Task TogglePinAsync(string path)
    {
        await _recentPaths.TogglePinAsync(path);
        await ReloadRecentPathsAsync();
    }

    [RelayCommand]
    private async Task ClearUnpinnedAsync()
    {
        await _recentPaths.ClearUnpinnedAsync();
        await ReloadRecentPathsAsync();
    }

    /// <summary>Fills the form from a preset: name, folder, colour, runner counts and variables.</summary>
    [RelayCommand]
    private void OpenPreset(WorkspacePresetItemViewModel item)
    {
        var preset = item.Preset;
        Name = preset.Name;
        RootPath = preset.RootPath;
        SelectedColor = preset.Color;
        SetRunnerCounts(preset.Runners);
        SetEnvironmentVariables(preset.EnvironmentVariables);
    }

    [RelayCommand]
    private async Task TogglePresetPinAsync(WorkspacePresetItemViewModel item)
    {
        await _presets.TogglePinAsync(item.Preset.Id);
        await ReloadPresetsAsync();
    }

    [RelayCommand]
    private async Task DeletePresetAsync(WorkspacePresetItemViewModel item)
    {
        await _presets.DeleteAsync(item.Preset.Id);
        await ReloadPresetsAsync();
    }

    /// <summary>Runners not named keep no panels; ids the catalog does not know are skipped.</summary>
    private void SetRunnerCounts(IEnumerable<RequestedRunnerCount> counts)
    {
        // Duplicate ids are summed first: (a, 1) and (a, 2) give a panel count of 3.
        // GetValueOrDefault puts 0 on every runner not listed.
        var byId = counts.GroupBy(c => c.RunnerId).ToDictionary(g => g.Key, g => g.Sum(c => c.Count));
        foreach (var runner in Runners)
            runner.Count = byId.GetValueOrDefault(runner.RunnerId);
    }

    private void SetEnvironmentVariables(IReadOnlyDictionary<string, string> variables)
    {
        // Replaces every existing row, so variables typed before picking a preset or loading an
        // edit are discarded.
        EnvironmentVariables.Clear();
        foreach (var (key, value) in variables)
            EnvironmentVariables.Add(new EnvironmentVariableItemViewModel { Key = key, Value = value });
    }

    private async Task ReloadRecentPathsAsync()
    {
        var paths = await _recentPaths.GetAsync();
        RecentPaths.Clear();
        foreach (var path in paths)
            RecentPaths.Add(new RecentPathItemViewModel(path));
    }

    private async Task ReloadPresetsAsync()
    {
        var presets = await _presets.GetAllAsync();
        Presets.Clear();
        foreach (var preset in presets)
            Presets.Add(new WorkspacePresetItemViewModel(preset, RunnerName));
    }

    /// <summary>
    /// Falls back to the id itself when the catalog has no runner with that id.
    /// </summary>
    private string RunnerName(string runnerId) =>
        Runners.FirstOrDefault(r => r.RunnerId == runnerId)?.Name ?? runnerId;
}
