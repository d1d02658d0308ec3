/*
 * Starts the WPF application on an STA thread, running MainWindow until it closes.
 */
using System;
using System.Windows;

namespace veldevel;

internal static class Entry
{
    [STAThread]
    public static void Main() => new Application().Run(new MainWindow());
}
