/*
 * Defines an attached State property that holds a StatusState and defaults to Idle. Its static
 * getter and setter let any element carry a status.
 */
using System.Windows;

namespace HikariDenwa.Core.Theme;

public static class StatusProps
{
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(StatusState),
            typeof(StatusProps),
            new FrameworkPropertyMetadata(StatusState.Idle));

    public static void SetState(DependencyObject element, StatusState value)
    {
        element.SetValue(StateProperty, value);
    }

    public static StatusState GetState(DependencyObject element)
    {
        return (StatusState)element.GetValue(StateProperty);
    }
}
