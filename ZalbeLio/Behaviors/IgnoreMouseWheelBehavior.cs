using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace ZalbeLio.Behaviors
{
    /// <summary>
    /// Behavior that makes MouseWheel events be ignored by the associated
    /// element.
    /// </summary>
    public sealed class IgnoreMouseWheelBehavior 
        : Behavior<UIElement> 
    {
        #region overrides

        
        /// <summary>
        /// Registers for the <see cref="UIElement.PreviewMouseWheelEvent"/>.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            // Tunnelling preview handler, so it runs before the element's own MouseWheel handling
            // and can stop it.
            AssociatedObject.PreviewMouseWheel += AssociatedObject_PreviewMouseWheel;
        }


        /// <summary>
        /// Deregisters from the <see cref="UIElement.PreviewMouseWheelEvent"/>.
        /// </summary>
        protected override void OnDetaching()
        {
            // Unsubscribe before base.OnDetaching while AssociatedObject is still set.
            AssociatedObject.PreviewMouseWheel -= AssociatedObject_PreviewMouseWheel;
            base.OnDetaching();
        }


        #endregion

        #region eventhandling


        /// <summary>
        /// Captures the <see cref="UIElement.PreviewMouseWheelEvent"/> and raises
        /// MouseWheel to its parent.
        /// </summary>
        private void AssociatedObject_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Preview and bubble share one Handled flag, so this stops the element itself from
            // scrolling.
            e.Handled = true;
            // Fresh, unhandled args let the bubbling MouseWheel reach ancestors; raising
            // MouseWheel does not raise PreviewMouseWheel again, so this handler does not recurse.
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
            AssociatedObject.RaiseEvent(eventArg);
        }
        #endregion
    }
}
