/*
 * Runs the view model's map check and shows the findings in a list, with a severity summary above
 * them. The constructor runs the check once, and "Run again" repeats it, replacing the list source
 * and summary text. Selecting a finding asks the view model to focus that tile area, and closing
 * clears the highlight. Without a view model, nothing runs and the window stays empty.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SelmeRex.Editing;
using SelmeRex.ViewModels;

namespace SelmeRex.Views;

public partial class MapCheckWindow : Window
{
    private readonly MainViewModel? _vm;

    // Parameterless for the designer; the real instance gets the loaded map.
    public MapCheckWindow() : this(null) { }

    public MapCheckWindow(MainViewModel? vm)
    {
        _vm = vm;
        InitializeComponent();
        Services.ThemeService.Instance.StyleWindow(this);
        // Run writes to Findings and Summary, so it must come after InitializeComponent.
        Run();
    }

    private void Run()
    {
        if (_vm is null) return;
        var issues = _vm.RunMapCheck();
        Findings.ItemsSource = issues;
        int errors = issues.Count(i => i.Severity == IssueSeverity.Error);
        int warnings = issues.Count(i => i.Severity == IssueSeverity.Warning);
        int notes = issues.Count(i => i.Severity == IssueSeverity.Info);
        // Each count gets an "s" unless it is exactly 1, so 2 errors, 1 warning and 0 notes read
        // "2 errors, 1 warning, 0 notes".
        Summary.Text = issues.Count == 0
            ? "No findings — the map passes every check."
            : $"{errors} error{(errors == 1 ? "" : "s")}, {warnings} warning{(warnings == 1 ? "" : "s")}, "
            + $"{notes} note{(notes == 1 ? "" : "s")} on {_vm.Document.Map.Name}.";
    }

    private void OnRerun(object? sender, RoutedEventArgs e) => Run();

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnSelected(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves SelectedItem null, which the type pattern skips.
        if (_vm is null || Findings.SelectedItem is not MapIssue issue) return;
        _vm.FocusTile(issue.X, issue.Y, issue.Width, issue.Height);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        _vm?.ClearHighlight();
    }
}
