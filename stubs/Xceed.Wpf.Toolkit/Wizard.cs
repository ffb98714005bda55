// Stand-in for the Extended WPF Toolkit's Wizard and WizardPage (Xceed.Wpf.Toolkit), which no
// NuGet source here serves: the wizard's items are its pages; it shows CurrentPage under Back,
// Next, Finish and Cancel buttons (Themes/Generic.xaml) and walks the pages in order. Changing page
// raises Leave on the old page, Enter on the new one, then PageChanged; Finish and Cancel raise
// their events and leave closing the window to their handlers. As in the toolkit, a page's
// CanSelectNextPage (default true) allows Next and its CanFinish (default false) allows Finish.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Xceed.Wpf.Toolkit.Core;

namespace Xceed.Wpf.Toolkit
{
    [TemplatePart(Name = "PART_Back", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Next", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Finish", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Cancel", Type = typeof(ButtonBase))]
    public class Wizard : ItemsControl
    {
        public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register(
            nameof(CurrentPage), typeof(WizardPage), typeof(Wizard),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((Wizard)d).OnCurrentPageChanged((WizardPage)e.OldValue, (WizardPage)e.NewValue)));

        public static readonly DependencyProperty BackButtonVisibilityProperty = DependencyProperty.Register(
            nameof(BackButtonVisibility), typeof(Visibility), typeof(Wizard), new FrameworkPropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty NextButtonVisibilityProperty = DependencyProperty.Register(
            nameof(NextButtonVisibility), typeof(Visibility), typeof(Wizard), new FrameworkPropertyMetadata(Visibility.Visible));

        public static readonly RoutedEvent PageChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(PageChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent FinishEvent = EventManager.RegisterRoutedEvent(
            nameof(Finish), RoutingStrategy.Bubble, typeof(CancelRoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent(
            nameof(Cancel), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        private ButtonBase _back;
        private ButtonBase _next;
        private ButtonBase _finish;

        static Wizard()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Wizard), new FrameworkPropertyMetadata(typeof(Wizard)));
        }

        public event RoutedEventHandler PageChanged
        {
            add => AddHandler(PageChangedEvent, value);
            remove => RemoveHandler(PageChangedEvent, value);
        }

        public event CancelRoutedEventHandler Finish
        {
            add => AddHandler(FinishEvent, value);
            remove => RemoveHandler(FinishEvent, value);
        }

        public event RoutedEventHandler Cancel
        {
            add => AddHandler(CancelEvent, value);
            remove => RemoveHandler(CancelEvent, value);
        }

        public WizardPage CurrentPage
        {
            get => (WizardPage)GetValue(CurrentPageProperty);
            set => SetValue(CurrentPageProperty, value);
        }

        public Visibility BackButtonVisibility
        {
            get => (Visibility)GetValue(BackButtonVisibilityProperty);
            set => SetValue(BackButtonVisibilityProperty, value);
        }

        public Visibility NextButtonVisibility
        {
            get => (Visibility)GetValue(NextButtonVisibilityProperty);
            set => SetValue(NextButtonVisibilityProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _back = GetTemplateChild("PART_Back") as ButtonBase;
            _next = GetTemplateChild("PART_Next") as ButtonBase;
            _finish = GetTemplateChild("PART_Finish") as ButtonBase;
            if (_back != null)
            {
                _back.Click += (s, e) => Go(-1);
            }
            if (_next != null)
            {
                _next.Click += (s, e) => Go(1);
            }
            if (_finish != null)
            {
                // A handler that sets Cancel on the Finish args changes nothing here, since the
                // args are not read after they are raised; the toolkit's FinishButtonClosesWindow
                // and CancelButtonClosesWindow, which let the wizard close its window itself, are
                // absent.
                _finish.Click += (s, e) => RaiseEvent(new CancelRoutedEventArgs(FinishEvent, this));
            }
            if (GetTemplateChild("PART_Cancel") is ButtonBase cancel)
            {
                cancel.Click += (s, e) => RaiseEvent(new RoutedEventArgs(CancelEvent, this));
            }
            UpdateButtons();
        }

        /// <summary>
        /// The wizard opens on its first page.
        /// </summary>
        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            if (CurrentPage == null && Items.Count > 0)
            {
                CurrentPage = Items[0] as WizardPage;
            }
        }

        /// <summary>
        /// The toolkit raises cancellable Next and Previous events before moving and follows a
        /// page's NextPage or PreviousPage when set; here Back and Next always move one item in
        /// Items order, with nothing to cancel.
        /// </summary>
        private void Go(int step)
        {
            int index = Items.IndexOf(CurrentPage) + step;
            if (index >= 0 && index < Items.Count)
            {
                CurrentPage = Items[index] as WizardPage;
            }
        }

        private void OnCurrentPageChanged(WizardPage oldPage, WizardPage newPage)
        {
            oldPage?.RaiseEvent(new RoutedEventArgs(WizardPage.LeaveEvent, oldPage));
            // A Leave handler may have sent the wizard to another page; that change has raised its
            // own events.
            if (CurrentPage != newPage)
            {
                return;
            }
            newPage?.RaiseEvent(new RoutedEventArgs(WizardPage.EnterEvent, newPage));
            RaiseEvent(new RoutedEventArgs(PageChangedEvent, this));
            UpdateButtons();
        }

        /// <summary>
        /// Back and Next are enabled where there is a page to go to, Next and Finish as the page allows.
        /// </summary>
        private void UpdateButtons()
        {
            int index = Items.IndexOf(CurrentPage);
            if (_back != null)
            {
                // The toolkit also asks the page's CanSelectPreviousPage; here Back depends only
                // on there being an earlier item.
                _back.IsEnabled = index > 0;
            }
            if (_next != null)
            {
                _next.IsEnabled = index >= 0 && index < Items.Count - 1 && CurrentPage.CanSelectNextPage;
            }
            if (_finish != null)
            {
                _finish.IsEnabled = index >= 0 && CurrentPage.CanFinish;
            }
        }

        /// <summary>
        /// A page's CanSelectNextPage or CanFinish changed: the buttons follow when it is the current page.
        /// </summary>
        internal void OnPageStateChanged(WizardPage page)
        {
            if (page == CurrentPage)
            {
                UpdateButtons();
            }
        }
    }

    public class WizardPage : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(WizardPage), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description), typeof(string), typeof(WizardPage), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty CanSelectNextPageProperty = DependencyProperty.Register(
            nameof(CanSelectNextPage), typeof(bool), typeof(WizardPage), new FrameworkPropertyMetadata(true, OnStateChanged));

        public static readonly DependencyProperty CanFinishProperty = DependencyProperty.Register(
            nameof(CanFinish), typeof(bool), typeof(WizardPage), new FrameworkPropertyMetadata(false, OnStateChanged));

        public static readonly RoutedEvent EnterEvent = EventManager.RegisterRoutedEvent(
            nameof(Enter), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));

        public static readonly RoutedEvent LeaveEvent = EventManager.RegisterRoutedEvent(
            nameof(Leave), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));

        static WizardPage()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WizardPage), new FrameworkPropertyMetadata(typeof(WizardPage)));
        }

        public event RoutedEventHandler Enter
        {
            add => AddHandler(EnterEvent, value);
            remove => RemoveHandler(EnterEvent, value);
        }

        public event RoutedEventHandler Leave
        {
            add => AddHandler(LeaveEvent, value);
            remove => RemoveHandler(LeaveEvent, value);
        }

        public bool CanSelectNextPage
        {
            get => (bool)GetValue(CanSelectNextPageProperty);
            set => SetValue(CanSelectNextPageProperty, value);
        }

        public bool CanFinish
        {
            get => (bool)GetValue(CanFinishProperty);
            set => SetValue(CanFinishProperty, value);
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (LogicalTreeHelper.GetParent(d) as Wizard)?.OnPageStateChanged((WizardPage)d);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }
    }
}

namespace Xceed.Wpf.Toolkit.Core
{
    public delegate void CancelRoutedEventHandler(object sender, CancelRoutedEventArgs e);

    /// <summary>
    /// Routed event data a handler can set Cancel on.
    /// </summary>
    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public CancelRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }

        public bool Cancel { get; set; }

        protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
        {
            ((CancelRoutedEventHandler)genericHandler)(genericTarget, this);
        }
    }
}
