/*
 * Plan-tree data for display: each node holds estimated costs and rows, optional measured values,
 * and its child nodes. A result groups the root nodes with the raw JSON and the overall timings.
 */
using System.Collections.ObjectModel;

namespace PostgreSqlStudio.Models;

public sealed class QueryPlanNode
{
    public string NodeType { get; init; } = string.Empty;
    public string Relation { get; init; } = string.Empty;
    public string Filter { get; init; } = string.Empty;
    public decimal StartupCost { get; init; }
    public decimal TotalCost { get; init; }
    public long PlanRows { get; init; }
    public decimal? ActualTotalTime { get; init; }
    public long? ActualRows { get; init; }
    public int? Loops { get; init; }
    public ObservableCollection<QueryPlanNode> Children { get; } = [];

    /// <summary>
    /// A blank or whitespace relation shows the node type alone. Otherwise the two are joined with
    /// " · ", so "Seq Scan" and "users" give "Seq Scan · users".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Relation)
        ? NodeType
        : $"{NodeType} · {Relation}";

    /// <summary>
    /// A null ActualTotalTime selects the estimate-only text with the cost range and the planned
    /// rows. Otherwise the measured time (three decimals) and rows come first, followed by the
    /// planned total cost and rows.
    /// </summary>
    public string Metrics => ActualTotalTime is null
        ? $"Kosten: {StartupCost:N2}–{TotalCost:N2} · {PlanRows:N0} Zeilen"
        : $"Ist: {ActualTotalTime:N3} ms / {ActualRows:N0} Zeilen · Plan: {TotalCost:N2} / {PlanRows:N0} Zeilen";
}

public sealed class QueryPlanResult
{
    public string RawJson { get; init; } = string.Empty;
    public decimal? PlanningTime { get; init; }
    public decimal? ExecutionTime { get; init; }
    public ObservableCollection<QueryPlanNode> Roots { get; } = [];
}
