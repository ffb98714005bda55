/*
 * Decides which open window supplies the AI assistant's context. Windows register either a fixed
 * context or a provider. Provider contexts are re-read through Refresh whenever a window is
 * activated or resolved. ActivationOrder keeps windows oldest to newest, and the resolve methods
 * walk it backward, skipping hidden or minimized windows. When no window qualifies, Resolve and
 * ResolveForMenu fall back to the main window's selected query tab. One lock guards all shared
 * state, and contexts taken from the stored collections are handed out as copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SQLServer2MongoDb.Base;

namespace ObdeNix.CrossSync.AI.Context
{
    public static class AssistantContextRegistry
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<Window, AssistantContextInfo> Contexts = new Dictionary<Window, AssistantContextInfo>();
        private static readonly Dictionary<Window, IAssistantContextProvider> Providers = new Dictionary<Window, IAssistantContextProvider>();
        private static readonly List<Window> ActivationOrder = new List<Window>();
        /// <summary>
        /// The window last chosen by registration, activation or the menu. It may be the main
        /// window, which never appears in Contexts.
        /// </summary>
        private static Window _lastActivatedContextWindow;

        public static void Register(Window window, AssistantContextInfo context)
        {
            if (window == null || context == null) return;
            lock (SyncRoot)
            {
                // If a provider was registered earlier for this window, it stays, and the next
                // Refresh overwrites this fixed context.
                Contexts[window] = context;
                Touch(window);
                _lastActivatedContextWindow = window;
            }
        }

        public static void Register(Window window, IAssistantContextProvider provider)
        {
            if (window == null || provider == null) return;
            lock (SyncRoot)
            {
                Providers[window] = provider;
                // A snapshot is taken at once, so Contexts holds an entry for the window before
                // any refresh happens.
                Contexts[window] = provider.GetAssistantContext();
                Touch(window);
                _lastActivatedContextWindow = window;
            }
        }

        /// <summary>
        /// How an editor registers its window: for as long as the window is open, activating it
        /// makes it the newest context, and closing it unregisters it. A second call for the same
        /// window only replaces the provider.
        /// </summary>
        public static void RegisterWhileOpen(Window window, IAssistantContextProvider provider)
        {
            if (window == null || provider == null) return;
            bool known;
            // Checked before Register, because Register adds the provider and would make this test
            // always true. This keeps the event handlers attached once per window.
            lock (SyncRoot) known = Providers.ContainsKey(window);
            Register(window, provider);
            if (known) return;
            window.Activated += (s, e) => Activate(window);
            window.Closed += (s, e) => Unregister(window);
        }

        public static void Activate(Window window)
        {
            lock (SyncRoot)
            {
                // The main window is only recorded, never added to ActivationOrder; its context
                // always comes from the selected query tab.
                if (window == Global.MainWindow)
                {
                    _lastActivatedContextWindow = window;
                    return;
                }
                // Activating a window that was never registered changes nothing.
                if (window != null && Contexts.ContainsKey(window))
                {
                    Refresh(window);
                    Touch(window);
                    _lastActivatedContextWindow = window;
                }
            }
        }

        public static void Unregister(Window window)
        {
            lock (SyncRoot)
            {
                // The window is removed from every collection, including the last-activated
                // marker, so no resolve path can return it afterwards.
                Contexts.Remove(window);
                Providers.Remove(window);
                ActivationOrder.Remove(window);
                if (_lastActivatedContextWindow == window) _lastActivatedContextWindow = null;
            }
        }

        public static AssistantContextInfo Resolve(Window source)
        {
            lock (SyncRoot)
            {
                // When the source is the main window, the selected query is returned even if the
                // main window was registered.
                if (source != null && source == Global.MainWindow) return FromSelectedQuery();
                if (source != null && Contexts.ContainsKey(source))
                {
                    Refresh(source);
                    AssistantContextInfo sourceContext;
                    if (Contexts.TryGetValue(source, out sourceContext)) return Clone(sourceContext);
                }

                // Walks newest to oldest. Refresh runs before the visibility test, so every window
                // inspected gets a fresh snapshot, even the ones skipped.
                for (int i = ActivationOrder.Count - 1; i >= 0; i--)
                {
                    var window = ActivationOrder[i];
                    Refresh(window);
                    AssistantContextInfo context;
                    if (window.IsVisible && window.WindowState != WindowState.Minimized && Contexts.TryGetValue(window, out context))
                        return Clone(context);
                }
            }
            // Reached when no registered window is visible and not minimized. It runs outside the
            // lock.
            return FromSelectedQuery();
        }

        public static AssistantContextInfo ResolveByModule(string module)
        {
            if (string.IsNullOrWhiteSpace(module)) return null;
            lock (SyncRoot)
            {
                for (int i = ActivationOrder.Count - 1; i >= 0; i--)
                {
                    var window = ActivationOrder[i];
                    Refresh(window);
                    AssistantContextInfo context;
                    // Module is matched as a case-insensitive substring: "query" matches a context
                    // module "Selected query editor".
                    if (window.IsVisible && window.WindowState != WindowState.Minimized &&
                        Contexts.TryGetValue(window, out context) && !string.IsNullOrWhiteSpace(context.Module) &&
                        context.Module.IndexOf(module, StringComparison.OrdinalIgnoreCase) >= 0) return Clone(context);
                }
            }
            // Unlike Resolve, there is no selected-query fallback here; the caller gets null.
            return null;
        }

        public static AssistantContextInfo ResolveSelectedQuery()
        {
            return FromSelectedQuery();
        }

        public static AssistantContextInfo ResolveForMenu()
        {
            lock (SyncRoot)
            {
                for (int i = ActivationOrder.Count - 1; i >= 0; i--)
                {
                    var window = ActivationOrder[i];
                    Refresh(window);
                    AssistantContextInfo context;
                    if (window.IsVisible && window.WindowState != WindowState.Minimized && Contexts.TryGetValue(window, out context))
                    {
                        // Records the chosen window so that a later ResolveLastActivated returns
                        // the same context.
                        _lastActivatedContextWindow = window;
                        return Clone(context);
                    }
                }

                // With no qualifying window, the main window is marked, so ResolveLastActivated
                // answers from the selected query.
                _lastActivatedContextWindow = Global.MainWindow;
            }
            return FromSelectedQuery();
        }

        public static AssistantContextInfo ResolveLastActivated()
        {
            lock (SyncRoot)
            {
                if (_lastActivatedContextWindow == Global.MainWindow) return FromSelectedQuery();
                AssistantContextInfo context;
                if (_lastActivatedContextWindow != null && _lastActivatedContextWindow.IsVisible &&
                    _lastActivatedContextWindow.WindowState != WindowState.Minimized &&
                    Contexts.TryGetValue(_lastActivatedContextWindow, out context))
                {
                    // The refresh happens only after the checks pass. The lookup is repeated
                    // because Refresh may have replaced the entry the TryGetValue returned.
                    Refresh(_lastActivatedContextWindow);
                    return Clone(Contexts[_lastActivatedContextWindow]);
                }
            }
            // Passing null skips the source checks and goes straight to the activation-order scan.
            return Resolve(null);
        }

        public static AssistantContextInfo ResolveOpenQuerySetting(Guid queryId, bool includeCodeEditor)
        {
            lock (SyncRoot)
            {
                for (int i = ActivationOrder.Count - 1; i >= 0; i--)
                {
                    var window = ActivationOrder[i];
                    Refresh(window);
                    AssistantContextInfo context;
                    // Matches only a query in update mode with this id. When includeCodeEditor is
                    // false, contexts with a CodeEditorTarget are passed over.
                    if (window.IsVisible && window.WindowState != WindowState.Minimized &&
                        Contexts.TryGetValue(window, out context) && context.Query != null && context.Query.Query != null && context.Query.IsUpdateMode &&
                        (includeCodeEditor || context.CodeEditorTarget == null) && context.Query.Query.Id == queryId)
                    {
                        return Clone(context);
                    }
                }
            }
            return null;
        }

        private static void Touch(Window window)
        {
            // Remove then Add moves the window to the end, so each window appears at most once and
            // the newest is last.
            ActivationOrder.Remove(window);
            ActivationOrder.Add(window);
        }

        private static void Refresh(Window window)
        {
            IAssistantContextProvider provider;

            // Windows with a fixed context and no provider keep their stored context unchanged.
            if (window != null && Providers.TryGetValue(window, out provider)) Contexts[window] = provider.GetAssistantContext();
        }

        private static AssistantContextInfo FromSelectedQuery()
        {
            // Returns a context with module "Application" when there is no layout view model or
            // the selected index is out of range, for example -1 when no tab is selected.
            if (Global.LayoutViewModel == null) return new AssistantContextInfo { Module = "Application" };
            int index = Global.LayoutViewModel.SelectedQueryTabIndex;
            if (index < 0 || index >= Global.LayoutViewModel.DisplayQueryTabs.Count) return new AssistantContextInfo { Module = "Application" };
            return new AssistantContextInfo
            {
                Query = Global.LayoutViewModel.DisplayQueryTabs[index],
                Module = "Selected query"
            };
        }

        private static AssistantContextInfo Clone(AssistantContextInfo value)
        {
            // This is a shallow copy: Query and the target objects are shared with the stored
            // context; only the wrapper is new.
            return new AssistantContextInfo
            {
                Query = value.Query,
                Module = value.Module,
                Target = value.Target,
                EditorContext = value.EditorContext,
                TriggerType = value.TriggerType,
                TriggerTime = value.TriggerTime,
                DestinationDataType = value.DestinationDataType,
                IsCustomColumn = value.IsCustomColumn,
                CodeEditorTarget = value.CodeEditorTarget,
                TriggerCollectionTarget = value.TriggerCollectionTarget,
                TriggerEditorTarget = value.TriggerEditorTarget,
                TriggerScriptEditorTarget = value.TriggerScriptEditorTarget,
                GlobalFunctionCollectionTarget = value.GlobalFunctionCollectionTarget,
                GlobalFunctionEditorTarget = value.GlobalFunctionEditorTarget
            };
        }

    }
}
