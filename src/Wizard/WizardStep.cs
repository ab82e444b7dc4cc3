/*
 * Base class for one wizard screen. The host reads its properties for the title, subtitle, primary
 * button and retry button, and calls OnEnter, OnLeave, Advance, Retry and Abort. The screen
 * reports back through the Completed, Aborted and SideActionsChanged events. By default a step
 * cannot advance, retry or be started by hand, and shows no primary button.
 */
using System.Windows.Controls;

namespace HikariDenwaProbe.Wizard;

/// <summary>
/// ウィザードの1画面。自分で「次へ行ける」「やり直せる」状態を持つ。
/// </summary>
public abstract class WizardStep : UserControl
{
    /// <summary>画面の大見出し。作業員が今どこにいるかを常に見せる。</summary>
    public abstract string Title { get; }

    /// <summary>見出しの下に出す、1行だけの補足。</summary>
    public abstract string Subtitle { get; }

    /// <summary>
    /// この画面にいる間、作業中の案内を出すか。
    /// </summary>
    public virtual bool ShowsWorkingNotice => false;

    /// <summary>この画面の作業が終わった。</summary>
    public event Action? Completed;

    /// <summary>作業員が「中断して元に戻す」を決めた（ここではまだ何もしていない）。</summary>
    public event Action? Aborted;

    /// <summary>
    /// 手順を諦めて抜けるときの、その手順に合った言い方。
    /// </summary>
    public virtual string AbortLabel => "中断して元に戻す";

    /// <summary>
    /// 抜ける前の確認。既定では確認せずに抜けてよいとする。
    /// </summary>
    public virtual bool ConfirmAbort() => true;

    /// <summary>この画面で出す「確認」を進めるボタンの文言。null にするとボタンを出さない。</summary>
    public virtual string? PrimaryActionLabel => null;

    /// <summary>本来進める条件を満たしているか。</summary>
    public virtual bool CanAdvance => false;

    /// <summary>
    /// 進む。既定では完了を知らせるだけ。
    /// </summary>
    public virtual void Advance() => RaiseCompleted();

    /// <summary>
    /// 操作者が自分の手でこの手順を始められるか。
    /// </summary>
    public virtual bool CanStartManually => false;

    /// <summary>
    /// Off by default; a screen must override this, as CallTestStep does, before its Retry is
    /// offered.
    /// </summary>
    public virtual bool CanRetry => false;
    public virtual string RetryLabel => "やり直す";
    /// <summary>
    /// Empty defaults, so a screen overrides only the actions it supports.
    /// </summary>
    public virtual void StartManually() { }
    public virtual void Retry() { }

    /// <summary>中止操作を押した。</summary>
    public virtual void Abort() { }

    /// <summary>左列に出す操作が変わったことを知らせる。</summary>
    public event Action? SideActionsChanged;
    /// <summary>
    /// Does nothing when no one has subscribed.
    /// </summary>
    protected void RaiseSideActionsChanged() => SideActionsChanged?.Invoke();

    /// <summary>この手順に入ったとき・出たときに呼ばれる。</summary>
    public virtual void OnEnter() { }
    public virtual void OnLeave() { }

    /// <summary>
    /// Advance relies on this by default, so a screen that overrides Advance must raise it itself
    /// to finish.
    /// </summary>
    protected void RaiseCompleted() => Completed?.Invoke();
    protected void RaiseAborted() => Aborted?.Invoke();
}
