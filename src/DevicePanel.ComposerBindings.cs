/*
 * Wires the prepared-group confirmation button to the panel's group-creation confirmation and
 * awaits it.
 */
using System.Windows;

namespace OaPlatform.Desktop
{
    public partial class MainWindow : Window
    {
        #region Child classes / types

        private sealed partial class DevicePanel
        {
            internal sealed partial class ComposerBindings
            {
                internal async void BtnHazirlikOnayla_Click(
                    object sender,
                    RoutedEventArgs e
                )
                {
                    // The handler passes null and forwards neither sender nor event arguments;
                    // being async void, it returns to the caller at this await.
                    await Panel.ConfirmGroupCreationAsync(null);
                }
            }
        }

        #endregion
    }
}
