/*
 * Forwards mouse-up events on any FrameworkElement to a view model, the same way as the button and
 * combo box helpers. An attached bool property wired to Callback adds the MouseUp handler when it
 * becomes true and removes it when it becomes false. The handler reads the element's Tag as a
 * MouseUpTag, which calls IMouseUpViewModelHandler.MouseUp with its PropertyName when a view model
 * is set.
 */
using System.Windows;
using System.Windows.Input;

namespace BctUi.ViewModelHelpers
{
    public static class MouseUpViewModelHandler
    {
        public class MouseUpTag
        {
            public IMouseUpViewModelHandler ViewModel { get; set; }
            public string PropertyName { get; set; }

            public void MouseUp()
            {
                if( this.ViewModel != null )
                {
                    this.ViewModel.MouseUp( this.PropertyName );
                }
            }
        }

        public static PropertyChangedCallback Callback
        {
            get { return new PropertyChangedCallback( Handler ); }
        }

        public static void Handler( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            var element = d as FrameworkElement;
            if( element != null )
            {
                if( (bool)e.NewValue == true )
                {
                    element.MouseUp += new MouseButtonEventHandler( MouseUp );
                }
                else
                {
                    // Removal works with a fresh delegate because delegates to the same static
                    // method compare equal.
                    element.MouseUp -= new MouseButtonEventHandler( MouseUp );
                }
            }
        }

        private static void MouseUp( object sender, MouseButtonEventArgs e )
        {
            var element = sender as FrameworkElement;
            if( element != null )
            {
                var tag = element.Tag as MouseUpTag;
                if( tag != null )
                {
                    tag.MouseUp();
                }
            }
        }
    }
}
