using HikariDenwa.Core.Theme;

namespace HikariDenwaProbe.Wizard.Steps;

/// <summary>アダプタ一覧の1行</summary>
public sealed record AdapterListItem(StatusState State, string Headline, string Note);
