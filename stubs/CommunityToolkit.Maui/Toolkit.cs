// Stand-in for the CommunityToolkit.Maui package, which no registry here serves: the popup,
// ShowPopupAsync and the toast that the app calls. A toast prints its text as one line.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public class Toast : IToast
    {
        string m_szText = "";

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) => new Toast { m_szText = message };

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine("Toast: " + m_szText);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    // Shown over a page until Close is called
    public class Popup : ContentView
    {
        internal readonly TaskCompletionSource<object?> m_closed = new();

        public void Close(object? result = null) => m_closed.TrySetResult(result);
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class PopupExtensions
    {
        public static Task<object?> ShowPopupAsync(this Page page, Views.Popup popup) => popup.m_closed.Task;
    }
}
