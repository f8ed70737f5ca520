/*
 * Two records carrying an Id, an executable and a pending list.
 */
using System.Collections.Generic;

namespace Jaldemex;

/// <summary>
/// Record equality compares Pending by list reference, not by its contents.
/// </summary>
internal sealed record LauncherPlan(
    string Id,
    string Root,
    string Executable,
    int ParentPid,
    long ParentTicks,
    List<LauncherPending> Pending);

internal sealed record LauncherJournal(
    string Id,
    string Executable,
    string State,
    List<LauncherPending> Pending);
