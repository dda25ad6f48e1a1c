using VelleTix.utils;

namespace VelleTix.Windows.Settings;

/// <summary>Opens the existing account panel as a small utility window.</summary>
internal sealed class AccountWindow : FeatureWindow {
 internal AccountPanel Panel { get; }
 internal AccountWindow(CloudSync sync) : base("账号", 301, 401, 8, 31) {
  // The window cannot be made shorter than its initial height.
  MinHeight = Height;
  Panel = new(sync, this, false);
  Body.Content = Panel;
 }
}
