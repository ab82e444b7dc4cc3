/*
 * Status states covering call phases such as ringing and talking, severities, and an accent.
 */
using System.Windows;

namespace HikariDenwa.Core.Theme;

public enum StatusState { Idle, Ringing, Talking, Ok, Warn, Error, Info, Unknown, Accent }
