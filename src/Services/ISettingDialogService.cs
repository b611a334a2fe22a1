/*
 * Contract for opening the application settings dialog.
 */
namespace ObdeNix.AIBridge.Services
{
    public interface ISettingDialogService
    {
        void ShowSettingDialog();
    }
}
