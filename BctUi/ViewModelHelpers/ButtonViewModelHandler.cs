/*
 * Routes a WPF Button click to a view model. An attached bool property whose metadata uses
 * Callback subscribes OnClick when it turns true and unsubscribes it when it turns false. On a
 * click, OnClick reads the button's Tag as a ButtonTag, which passes its PropertyName to
 * IButtonViewModel.ButtonClick. One shared handler therefore serves many buttons, and each Tag
 * picks the target and the action.
 */
using System.Windows;
using System.Windows.Controls;

namespace BctUi.ViewModelHelpers
{
    public static class ButtonViewModelHandler
    {
        public static PropertyChangedCallback Callback
        {
            get { return new PropertyChangedCallback( Handler ); }
        }

        public static void Handler( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            var button = d as Button;
            if( button != null )
            {
                // WPF only runs this callback when the value really changes, so setting true a
                // second time does not subscribe twice.
                if( (bool)e.NewValue )
                {
                    button.Click += OnClick;
                }
                else
                {
                    button.Click -= OnClick;
                }
            }
        }

        static void OnClick( object sender, RoutedEventArgs e )
        {
            var button = sender as Button;
            if( button != null )
            {
                var tag = button.Tag as ButtonTag;
                if( tag != null )
                {
                    tag.Click();
                }
            }
        }

        public class ButtonTag
        {
            public IButtonViewModel ViewModel { get; set; }
            public string PropertyName { get; set; }

            public void Click()
            {
                if( ViewModel != null )
                {
                    ViewModel.ButtonClick( PropertyName );
                }
            }
        }
    }
}
