/*
 * Stores the command-line arguments in the application-wide Properties under "Arguments" before
 * normal startup, and stores nothing when there are none.
 */
using System;
using System.Linq;
using System.Windows;

namespace AudiobookPlayer {
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
      if (e.Args != null && e.Args.Count() > 0) {
        this.Properties["Arguments"] = e.Args;
      }
      base.OnStartup(e);
    }
  }
}
