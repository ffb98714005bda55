/*
 * Opens the chatbot dialog, or reuses the one that is already visible by refreshing its profiles
 * and context instead of building a new window. The window and its view model live in static
 * fields that are set together on creation and cleared together in the Closed handler, so a null
 * _window means no chatbot is open. While the window exists, application-level Activated and
 * Deactivated handlers toggle its Topmost flag, so it floats above the app only while the app has
 * focus. The dialog is sized to at most 560 by 900 device-independent units and docked to the
 * right edge of the work area on the source window's screen.
 */
using System;
using System.Windows;
using ObdeNix.CrossSync.Views.AI;
using SQLServer2MongoDb.Windows;

namespace ObdeNix.CrossSync.AI
{
    public static class ChatbotWindowManager
    {
        private const int DefaultWindowWidth = 560;
        private const int DefaultWindowHeight = 900;
        private static DialogWindow _window;
        private static ObdeNix.CrossSync.ViewModels.ChatbotViewModel _viewModel;
        /// <summary>
        /// Guards against subscribing the application handlers twice, which would otherwise need
        /// two matching detaches.
        /// </summary>
        private static bool _applicationEventsAttached;

        public static void Show(Window source)
        {
            // Both public entry points do nothing when the assistant is disabled in the general
            // settings.
            if (!SQLServer2MongoDb.Settings.GeneralSetting.Instance
                    .SettingData.EnableAiAssistant)
                return;
            // The source window is activated in the context registry before its context is
            // resolved; ShowFromMenu skips activation and asks the registry for its menu context
            // instead.
            ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.Activate(source);
            var context = ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.Resolve(source);
            Show(source, context);
        }

        public static void ShowFromMenu(Window source)
        {
            if (!SQLServer2MongoDb.Settings.GeneralSetting.Instance
                    .SettingData.EnableAiAssistant)
                return;
            var context = ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveForMenu();
            Show(source, context);
        }

        private static void Show(
            Window source,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo context)
        {
            // A visible window is reused, but its context is replaced only when the view model is
            // not busy, so a running request is not given a new context midway.
            if (_window != null && _window.IsVisible)
            {
                _viewModel.RefreshProfiles();
                if (!_viewModel.IsBusy)
                    _viewModel.SetContext(context);
                if (_window.WindowState == WindowState.Minimized)
                    _window.WindowState = WindowState.Normal;
                SetAppScopedTopmost(true);
                return;
            }

            _viewModel = new ObdeNix.CrossSync.ViewModels.ChatbotViewModel();
            _viewModel.SetContext(context);
            _window = new DialogWindow(
                new ChatbotUserControl { DataContext = _viewModel },
                "ObdeNix CrossSync AI Chatbot");
            _window.ResizeMode = ResizeMode.CanResizeWithGrip;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Opens without taking focus away from the source window.
            _window.ShowActivated = false;
            // Each time the user focuses the chatbot, the context follows the registry's last
            // activated window, unless a request is running.
            _window.Activated += (s, eventArgs) =>
            {
                if (_viewModel != null && !_viewModel.IsBusy)
                    _viewModel.SetContext(
                        ObdeNix.CrossSync.AI.Context.AssistantContextRegistry
                            .ResolveLastActivated());
            };
            // Teardown detaches the application handlers, then stops in-flight work through the
            // view model's Close, then clears both statics so the next Show builds fresh ones.
            _window.Closed += (s, eventArgs) =>
            {
                DetachApplicationEvents();
                if (_viewModel != null)
                    _viewModel.Close();
                _window = null;
                _viewModel = null;
            };
            AttachApplicationEvents();
            // Starts topmost only if the source window has focus right now; after that, the
            // application handlers keep the flag in step.
            SetAppScopedTopmost(source != null && source.IsActive);
            var workArea = GetWorkArea(source);
            // Size is clamped to the work area. For example, a 1366 by 728 work area gives 560 by
            // 728; the window is placed flush right, and the centering offset (728 - 728) / 2 is
            // zero, so it starts at the top.
            var localWidth = Math.Min(DefaultWindowWidth, (int)workArea.Width);
            var localHeight = Math.Min(DefaultWindowHeight, (int)workArea.Height);
            _window.Left = workArea.Right - localWidth;
            _window.Top = workArea.Top
                + ((workArea.Height - localHeight) / 2);
            _window.ShowCustom(localWidth, localHeight);
        }

        private static Rect GetWorkArea(Window source)
        {
            if (source == null)
                return SystemParameters.WorkArea;

            // Falls back to the primary work area when the source has no native handle yet or is
            // not attached to a composition target.
            var handle = new System.Windows.Interop.WindowInteropHelper(source).Handle;
            var presentationSource = PresentationSource.FromVisual(source);
            if (handle == IntPtr.Zero || presentationSource == null
                    || presentationSource.CompositionTarget == null)
                return SystemParameters.WorkArea;

            // Screen.WorkingArea is in device pixels; TransformFromDevice turns its corners into
            // WPF device-independent units so the rect matches Left, Top and Width. At 150%
            // scaling, a 1920-pixel-wide area becomes 1280 units.
            var workingArea = System.Windows.Forms.Screen
                .FromHandle(handle).WorkingArea;
            var deviceToDip = presentationSource.CompositionTarget.TransformFromDevice;
            var topLeft = deviceToDip.Transform(
                new Point(workingArea.Left, workingArea.Top));
            var bottomRight = deviceToDip.Transform(
                new Point(workingArea.Right, workingArea.Bottom));
            return new Rect(topLeft, bottomRight);
        }

        private static void AttachApplicationEvents()
        {
            if (_applicationEventsAttached || Application.Current == null)
                return;
            Application.Current.Activated += Application_Activated;
            Application.Current.Deactivated += Application_Deactivated;
            _applicationEventsAttached = true;
        }

        private static void DetachApplicationEvents()
        {
            if (!_applicationEventsAttached || Application.Current == null)
                return;
            Application.Current.Activated -= Application_Activated;
            Application.Current.Deactivated -= Application_Deactivated;
            _applicationEventsAttached = false;
        }

        private static void Application_Activated(object sender, EventArgs e)
        {
            SetAppScopedTopmost(true);
        }

        private static void Application_Deactivated(object sender, EventArgs e)
        {
            SetAppScopedTopmost(false);
        }

        private static void SetAppScopedTopmost(bool value)
        {
            // Skips the assignment when the flag already matches, and does nothing once the window
            // is gone.
            if (_window == null || _window.Topmost == value)
                return;
            _window.Topmost = value;
        }

        public static void Close()
        {
            var window = _window;
            if (window == null)
                return;
            // Close can be called from any thread; off the UI thread it re-enters itself
            // synchronously through the window's dispatcher.
            if (!window.Dispatcher.CheckAccess())
            {
                window.Dispatcher.Invoke((new Action(Close)));
                return;
            }
            // The field is read again because the Closed handler may have nulled it after the
            // first read.
            if (_window != null)
                _window.Close();
        }
    }
}
