/*
 * Relays ComboBox selection changes to a view model. When an attached bool property using Callback
 * becomes true, SelectionChanged is subscribed, and false unsubscribes it. Each change reads the
 * ComboBox's Tag as a ComboBoxChangedTag, whose PropertyName tells the IComboBoxViewModelHandler
 * which combo changed, along with the selected value, item and index.
 */
using System.Windows;
using System.Windows.Controls;

namespace BctUi.ViewModelHelpers
{
    public static class ComboBoxViewModelHandler
    {
        public class ComboBoxChangedTag
        {
            public IComboBoxViewModelHandler ViewModel { get; set; }
            public string PropertyName { get; set; }

            public void UpdateValue( string selectedValue, object selectedTag, int selectedIndex )
            {
                if( ViewModel != null )
                {
                    ViewModel.UpdateValue( PropertyName, selectedValue, selectedTag, selectedIndex );
                }
            }
        }

        public static PropertyChangedCallback Callback
        {
            get { return new PropertyChangedCallback( Handler ); }
        }

        public static void Handler( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            var comboBox = d as ComboBox;
            if( comboBox != null )
            {
                if( (bool)e.NewValue )
                {
                    comboBox.SelectionChanged += SelectionChanged;
                }
                else
                {
                    comboBox.SelectionChanged -= SelectionChanged;
                }
            }
        }

        static void SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            var comboBox = sender as ComboBox;
            if( comboBox != null )
            {
                var tag = comboBox.Tag as ComboBoxChangedTag;
                if( tag != null )
                {
                    // SelectedValue arrives as null when it is not a string, and the index is -1
                    // when nothing is selected.
                    tag.UpdateValue( comboBox.SelectedValue as string, comboBox.SelectedItem, comboBox.SelectedIndex );
                    // Marking the routed event handled, only when a tag took it, keeps handlers
                    // further up the element tree that were registered normally from also reacting
                    // to it.
                    e.Handled = true;
                }
            }
        }
    }
}
