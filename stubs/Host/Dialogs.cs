// Stand-in for the host application's dialog service (Maps.Plugins.Interfaces.Services.DialogService and .DialogFactoryService.Dialogs).
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        MessageDialog.Result ShowMessage(string title, string message);

        MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttonPreset, MessageDialog.DialogIcon icon);

        void ShowUnexpectedError(string message, Exception exception);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public class MessageDialog
    {
        public enum Result
        {
            OK,
            Cancel
        }

        public enum ButtonPreset
        {
            OKCancel
        }

        public enum DialogIcon
        {
            Warning
        }
    }
}
