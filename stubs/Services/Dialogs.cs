// Stand-in for the host application's dialog and message services (IDialogService, IMessageService): answer with a set default.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace HostStandIns
{
    // Each message is written to the console and kept in Shown; the user's answer is Answer.
    public abstract class MessageShower
    {
        private readonly List<string> shown = new List<string>();

        public IList<string> Shown
        {
            get { lock (shown) return shown.ToList(); }
        }

        protected void Show(string text)
        {
            lock (shown) shown.Add(text);
            Console.WriteLine(text);
        }
    }

    public class DialogService : MessageShower, IDialogService
    {
        public MessageDialog.Result Answer { get; set; } = MessageDialog.Result.OK;

        public MessageDialog.Result ShowMessage(string title, string message)
        {
            Show($"[{title}] {message} -> {Answer}");
            return Answer;
        }

        public MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttonPreset, MessageDialog.DialogIcon icon)
        {
            return ShowMessage(title, message);
        }

        public void ShowUnexpectedError(string message, Exception exception)
        {
            Show($"[Unexpected error] {message}: {exception.Message}");
        }
    }

    public class MessageService : MessageShower, IMessageService
    {
        public ShowMessageResult Answer { get; set; } = ShowMessageResult.Yes;

        public ShowMessageResult ShowMessage(string message, string caption)
        {
            Show($"[{caption}] {message} -> {Answer}");
            return Answer;
        }

        public ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image)
        {
            return ShowMessage(message, caption);
        }
    }
}
