using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace ZalbeLio.Components.CustomEvent
{
    /// <summary>
    /// A selector's change plus whether user input caused it.
    /// </summary>
    public class UserSelectionChangedEventArgs : RoutedEventArgs
    {
        public UserSelectionChangedEventArgs(RoutedEvent id, SelectionChangedEventArgs args, bool changedByUser)
            : base(id)
        {
            this.SelectionChangedByUser = changedByUser;
            this.RemovedItems = args.RemovedItems;
            this.AddedItems = args.AddedItems;
        }

        public bool SelectionChangedByUser { get; set; }
        public System.Collections.IList RemovedItems { get; set; }
        public System.Collections.IList AddedItems { get; set; }
    }

    /// <summary>
    /// Raises UserSelectionChanged on the attached selector for every selection change. A change
    /// counts as user-made when it falls between a key or left mouse press and its release.
    /// </summary>
    public class UserSelectionChangedBehavior : Behavior<Selector>
    {
        public static readonly RoutedEvent UserSelectionChangedEvent =
            EventManager.RegisterRoutedEvent("UserSelectionChanged", RoutingStrategy.Bubble,
                                             typeof(UserSelectionChangedEventHandler), typeof(Selector));

        /// <summary>
        /// Set on key or left mouse press and cleared on release. A change outside that window
        /// counts as made by code.
        /// </summary>
        private bool m_expectingSelectionChanged;

        #region // wrapping attached event
        /// <summary>
        /// This Add/Remove pair lets XAML attach handlers to the event; d must be a Selector or the
        /// cast throws.
        /// </summary>
        public static void AddUserSelectionChangedHandler(DependencyObject d, UserSelectionChangedEventHandler handler)
        {
            ((Selector)d).AddHandler(UserSelectionChangedEvent, handler);
        }

        public static void RemoveUserSelectionChangedHandler(DependencyObject d, UserSelectionChangedEventHandler handler)
        {
            ((Selector)d).RemoveHandler(UserSelectionChangedEvent, handler);
        }
        #endregion

        void RaiseUserSelectionChangedEvent(UserSelectionChangedEventArgs args)
        {
            AssociatedObject.RaiseEvent(args);
        }

        #region // Watch user input
        protected override void OnAttached()
        {
            // Preview events tunnel before the selector handles the input, so the flag is already
            // set when its selection changes.
            AssociatedObject.PreviewKeyDown += OnKeyDown;
            AssociatedObject.PreviewKeyUp += OnKeyUp;
            AssociatedObject.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;

            AssociatedObject.SelectionChanged += OnSelectionChanged;

            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewKeyDown -= OnKeyDown;
            AssociatedObject.PreviewKeyUp -= OnKeyUp;
            AssociatedObject.PreviewMouseLeftButtonDown -= OnMouseLeftButtonDown;
            AssociatedObject.PreviewMouseLeftButtonUp -= OnMouseLeftButtonUp;

            AssociatedObject.SelectionChanged -= OnSelectionChanged;

            base.OnDetaching();
        }

        void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_expectingSelectionChanged = false;
        }

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            m_expectingSelectionChanged = true;
        }

        void OnKeyUp(object sender, KeyEventArgs e)
        {
            m_expectingSelectionChanged = false;
        }

        void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_expectingSelectionChanged = true;
        }

        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RaiseUserSelectionChangedEvent(new UserSelectionChangedEventArgs(UserSelectionChangedEvent, e, m_expectingSelectionChanged));
        }
        #endregion
    }
}
