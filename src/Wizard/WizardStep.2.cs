using HikariDenwa.Core.Network;
using System.Windows.Controls;

namespace HikariDenwaProbe.Wizard;

/// <summary>ウィザードの1ページ</summary>
public abstract class WizardStep : UserControl
{
    /// <summary>見出し</summary>
    public abstract string Title { get; }

    /// <summary>見出しの下に出す1行説明</summary>
    public abstract string Subtitle { get; }

    /// <summary>利用者が手動で始められるか</summary>
    public virtual bool CanStartManually => false;

    /// <summary>「やり直す」を出すか</summary>
    public virtual bool CanRetry => false;

    /// <summary>次へ進んでよいか</summary>
    public virtual bool CanAdvance => true;

    /// <summary>主操作（「次へ」等）のラベル</summary>
    public virtual string? PrimaryActionLabel => null;

    /// <summary>中止操作（「終わる」等）のラベル。nullなら中止ボタンを出さない。</summary>
    public virtual string? AbortLabel => null;

    /// <summary>このページに入った</summary>
    public virtual void OnEnter() { }

    /// <summary>このページを離れる</summary>
    public virtual void OnLeave() { }

    /// <summary>利用者が手動で始めた</summary>
    public virtual void StartManually() { }

    /// <summary>主操作を押した。</summary>
    public virtual void Advance() => RaiseCompleted();

    /// <summary>中止操作を押した。</summary>
    public virtual void Abort() { }

    /// <summary>「やり直す」でこのページを初期化し直す。</summary>
    public virtual void Retry() { }

    /// <summary>「始める」「やり直す」などの操作の状態が変わった</summary>
    public event EventHandler? SideActionsChanged;

    /// <summary>
    /// Raise this after changing anything behind CanStartManually, CanRetry, CanAdvance or
    /// PrimaryActionLabel, as LineCheckStep does at the start and end of each run.
    /// </summary>
    protected void RaiseSideActionsChanged() => SideActionsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>このページの終了をウィザードへ知らせる</summary>
    public event EventHandler? Completed;

    /// <summary>
    /// The default Advance calls this. An override must call it itself, as OrderStep.Advance does,
    /// or Completed is never raised.
    /// </summary>
    protected void RaiseCompleted() => Completed?.Invoke(this, EventArgs.Empty);
}
