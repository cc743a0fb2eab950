using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorviLin.UI.Models;

namespace NorviLin.UI.Windows;

// Registro de auditoria de planos (solo lectura) y alias de los equipos que lo escribieron.
public sealed partial class PlanAuditWindow : Window
{
    private readonly List<PlanAuditEntry> _items;
    private readonly Dictionary<string, string> _teamAliases;

    public PlanAuditWindow(IEnumerable<PlanAuditEntry> entries, IReadOnlyDictionary<string, string> teamAliases)
    {
        InitializeComponent();
        _items = entries.OrderByDescending(item => item.TimestampUtc).ToList();
        _teamAliases = new Dictionary<string, string>(teamAliases, StringComparer.OrdinalIgnoreCase);
        ApplyTeamAliases();
        AuditGrid.ItemsSource = _items;
    }

    public IReadOnlyList<PlanAuditEntry> AuditItems => _items;

    public IReadOnlyDictionary<string, string> TeamAliases => _teamAliases;

    // El registro no se edita aqui: los registros vuelven tal como llegaron.
    public bool HasChanges => false;

    public bool HasAliasChanges { get; private set; }

    private void OnTeamsClick(object sender, RoutedEventArgs e)
    {
        var codes = _items.Select(item => item.MachineName ?? string.Empty).ToList();
        var teamDialog = new AdvanceAuditTeamsWindow(codes, _teamAliases) { Owner = this };
        if (teamDialog.ShowDialog() != true)
            return;

        _teamAliases.Clear();
        foreach (var pair in teamDialog.Aliases)
            _teamAliases[pair.Key] = pair.Value;

        HasAliasChanges = true;
        ApplyTeamAliases();
        AuditGrid.Items.Refresh();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void ApplyTeamAliases()
    {
        foreach (var item in _items)
        {
            item.MachineDisplay = !string.IsNullOrWhiteSpace(item.MachineName) &&
                                  _teamAliases.TryGetValue(item.MachineName, out var alias) &&
                                  !string.IsNullOrWhiteSpace(alias)
                ? alias.Trim()
                : item.MachineName ?? string.Empty;
        }

        AuditStatusTextBlock.Text = $"{_items.Count} registro(s) | Alias: {_teamAliases.Count}";
    }
}
