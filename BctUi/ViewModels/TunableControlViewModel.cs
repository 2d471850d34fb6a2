/*
 * Holds the state of one tunable control for the view and turns control events into changes of
 * that state. It registers three attached bool properties. Setting one to true on a Button,
 * ComboBox or FrameworkElement hooks the matching helper handler, which finds one of this model's
 * tags in the element's Tag and calls back ButtonClick, UpdateValue or MouseUp with the tag's
 * name. The realtime value applied now, the active value and the proposed choice are all tracked
 * against SupportedValues. The owner learns of applies, proposals, selection and info requests
 * through the four events.
 */
using BctUi.ViewModelHelpers;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using BravaRex.Common;

namespace BctUi.ViewModels
{
    /// <summary>
    /// One selectable entry: a display label and the decimal value that every comparison in this
    /// class uses.
    /// </summary>
    public struct PossibleValue
    {
        public string Display { get; set; }

        public decimal Value { get; set; }
    }

    public class TunableControlViewModel :
        ViewModelBase<TunableControlViewModel>,
        IButtonViewModel,
        IComboBoxViewModelHandler,
        IMouseUpViewModelHandler
    {
        public event OnDisplayControlInfo OnDisplayControl;
        public event ControlSelected OnControlSelected;
        /// <summary>
        /// The handler's bool result decides whether an apply took effect; with several subscribers
        /// only the last one's result counts.
        /// </summary>
        public event ControlValueChanged OnRealtimeValueApply;
        /// <summary>
        /// Raised after each valid proposed selection with the control Id and the chosen value; its
        /// result is ignored.
        /// </summary>
        public event ControlValueChanged OnProposalChanged;

        /// <summary>
        /// The default is false, so setting true on an element is a change and triggers the helper
        /// callback that subscribes its handler.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
            DependencyProperty.RegisterAttached(
            "ButtonHandler",
            typeof( bool ),
            typeof( TunableControlViewModel ),
            new UIPropertyMetadata( false, ButtonViewModelHandler.Callback ) );

        public static readonly DependencyProperty ComboBoxHandlerProperty =
            DependencyProperty.RegisterAttached(
            "ComboBoxHandler",
            typeof( bool ),
            typeof( TunableControlViewModel ),
            new UIPropertyMetadata( false, ComboBoxViewModelHandler.Callback ) );

        public static readonly DependencyProperty MouseUpHandlerProperty =
            DependencyProperty.RegisterAttached(
            "MouseUpHandler",
            typeof( bool ),
            typeof( TunableControlViewModel ),
            new UIPropertyMetadata( false, MouseUpViewModelHandler.Callback ) );

        bool controlSelected = false;

        string activeDisplayValue;

        /// <summary>
        /// Each tag carries a fixed name that ButtonClick or UpdateValue compares against, so these
        /// strings and those checks must match; every tag points back at this model.
        /// </summary>
        public TunableControlViewModel()
        {
            this.ValidationResults = new List<ControlValidationResult>();
            this.ApplyTag = new ButtonViewModelHandler.ButtonTag()
            {
                PropertyName = "Apply",
                ViewModel = this
            };
            this.ActiveComboTag = new ComboBoxViewModelHandler.ComboBoxChangedTag()
            {
                PropertyName = "ActiveChanged",
                ViewModel = this
            };
            this.ProposedComboTag = new ComboBoxViewModelHandler.ComboBoxChangedTag()
            {
                PropertyName = "ProposeChanged",
                ViewModel = this
            };
            this.MouseUpTag = new MouseUpViewModelHandler.MouseUpTag()
            {
                PropertyName = "ItemClick",
                ViewModel = this
            };
            this.MoreInfoTag = new ButtonViewModelHandler.ButtonTag()
            {
                PropertyName = "DisplayInfo",
                ViewModel = this
            };
            this.DiscardTag = new ButtonViewModelHandler.ButtonTag()
            {
                PropertyName = "Discard",
                ViewModel = this
            };
        }

        public ButtonViewModelHandler.ButtonTag MoreInfoTag { get; set; }
        public ButtonViewModelHandler.ButtonTag ApplyTag { get; set; }
        public ButtonViewModelHandler.ButtonTag DiscardTag { get; set; }
        public ComboBoxViewModelHandler.ComboBoxChangedTag ActiveComboTag { get; set; }
        public ComboBoxViewModelHandler.ComboBoxChangedTag ProposedComboTag { get; set; }
        public MouseUpViewModelHandler.MouseUpTag MouseUpTag { get; set; }

        /// <summary>
        /// Index into SupportedValues chosen in the combo tagged ActiveChanged; Apply sends the
        /// value at this index.
        /// </summary>
        public int RealtimeIndex { get; set; }
        public uint Id { get; set; }
        public string Name { get; set; }
        public string ValueType { get; set; }
        public string IconPath { get; set; }
        public List<PossibleValue> SupportedValues { get; set; }

        /// <summary>
        /// Computed from ValidationResults on every read; no change notification is raised for it.
        /// </summary>
        public bool ValidationErrorsExist { get { return this.ValidationResults.Count > 0; } }
        public List<ControlValidationResult> ValidationResults { get; set; }

        public uint Precision { get; set; }

        public uint DefaultBiosValue { get; set; }
        public uint ActiveBiosValue { get; set; }

        public decimal DefaultValue { get; set; }
        public decimal ActiveValue { get; set; }

        /// <summary>
        /// Unlike most properties here, ActiveDisplay and IsSelected notify the view on every set.
        /// </summary>
        public string ActiveDisplay
        {
            get
            {
                return this.activeDisplayValue;
            }
            set
            {
                this.activeDisplayValue = value;
                NotifyPropertyChanged( p => p.ActiveDisplay );
            }
        }

        public uint MinBiosValue { get; set; }
        public uint MaxBiosValue { get; set; }
        public int MinDisplayValue { get; set; }
        public int MaxDisplayValue { get; set; }

        public uint ValueCount { get; set; }
        /// <summary>
        /// Index into SupportedValues of the proposed choice, set from the combo tagged
        /// ProposeChanged.
        /// </summary>
        public int ActiveIndex { get; set; }

        public Visibility ValuesVisible { get; set; }
        public string DefaultDisplay { get; set; }
        public string FriendlyName { get; set; }
        public string FlagsDisplay { get; set; }
        public string Description { get; set; }

        public decimal RealtimeValue { get; set; }
        public string RealtimeDisplay { get; set; }
        public string ProposedDisplay { get; set; }
        public Visibility IsApplyVisible { get; set; }

        public bool IsModified { get; set; }
        public string IdDisplay { get; set; }

        public bool IsSelected
        {
            get
            {
                return this.controlSelected;
            }
            set
            {
                this.controlSelected = value;
                NotifyPropertyChanged( p => p.IsSelected );
            }
        }

        public bool ApplyEnabled { get; set; }

        /// <summary>
        /// These static Get/Set pairs follow the WPF naming an attached property needs to be used
        /// from XAML; a null element reads as false and is ignored on set.
        /// </summary>
        public static bool GetComboBoxHandler( DependencyObject obj )
        {
            if( obj != null )
            {
                return (bool)obj.GetValue( TunableControlViewModel.ComboBoxHandlerProperty );
            }
            else
            {
                return false;
            }
        }

        public static void SetComboBoxHandler( DependencyObject obj, bool value )
        {
            if( obj != null )
            {
                obj.SetValue( TunableControlViewModel.ComboBoxHandlerProperty, value );
            }
        }

        public static bool GetButtonHandler( DependencyObject obj )
        {
            if( obj != null )
            {
                return (bool)obj.GetValue( TunableControlViewModel.ButtonHandlerProperty );
            }
            else
            {
                return false;
            }
        }

        public static void SetButtonHandler( DependencyObject obj, bool value )
        {
            if( obj != null )
            {
                obj.SetValue( TunableControlViewModel.ButtonHandlerProperty, value );
            }
        }

        public static bool GetMouseUpHandler( DependencyObject obj )
        {
            if( obj != null )
            {
                return (bool)obj.GetValue( TunableControlViewModel.MouseUpHandlerProperty );
            }
            else
            {
                return false;
            }
        }

        public static void SetMouseUpHandler( DependencyObject obj, bool value )
        {
            if( obj != null )
            {
                obj.SetValue( TunableControlViewModel.MouseUpHandlerProperty, value );
            }
        }

        /// <summary>
        /// Makes the proposal the active value; ActiveIndex must lie inside SupportedValues or the
        /// list indexer throws, and nothing is notified here.
        /// </summary>
        public void SetProposedAsActive()
        {
            if( this.SupportedValues != null )
            {
                var proposedValue = this.SupportedValues[this.ActiveIndex];
                this.ActiveValue = proposedValue.Value;
            }
        }

        /// <summary>
        /// Finds the first supported value equal to ActiveValue and replays it as a proposed
        /// selection, which clears IsModified and raises OnProposalChanged; for example, values 10,
        /// 20, 30 with ActiveValue 20 call UpdateValue with index 1, and if no entry matches
        /// nothing changes.
        /// </summary>
        public void DiscardChanges()
        {
            if( this.SupportedValues == null )
            {
                return;
            }

            for( int i = 0; i < this.SupportedValues.Count; i++ )
            {
                if( this.SupportedValues[i].Value.Equals( this.ActiveValue ) )
                {
                    this.UpdateValue(
                       "ProposeChanged",
                        string.Empty,
                       null,
                       i );

                    break;
                }
            }
        }

        /// <summary>
        /// The name comes from the clicked button's tag, and the three checks are separate, so an
        /// unknown name does nothing.
        /// </summary>
        public void ButtonClick( string propertyName )
        {
            if( propertyName == "Discard" )
            {
                this.DiscardChanges();
            }

            if( propertyName == "Apply" )
            {
                if( this.SupportedValues == null )
                {
                    Log.LogError( "Attempt to apply realtime with null supported values" );
                    return;
                }

                // Uses the realtime selection, not the proposal; RealtimeIndex must lie inside
                // SupportedValues.
                var activeValue = this.SupportedValues[this.RealtimeIndex];

                if( this.OnRealtimeValueApply != null )
                {
                    if( this.OnRealtimeValueApply( this.Id, activeValue.Value ) )
                    {
                        this.RealtimeValue = activeValue.Value;
                        // Apply stays disabled until UpdateValue sees a realtime selection that
                        // differs from the new RealtimeValue.
                        this.ApplyEnabled = false;
                        this.NotifyPropertyChanged( p => p.ApplyEnabled );
                    }
                }
            }

            if( propertyName == "DisplayInfo" )
            {
                if( this.OnDisplayControl != null )
                {
                    this.OnDisplayControl( this );
                }
            }
        }

        /// <summary>
        /// Handles both combos: ActiveChanged moves RealtimeIndex and enables Apply only when its
        /// value differs from RealtimeValue, while ProposeChanged moves ActiveIndex and marks the
        /// control modified when its value differs from ActiveValue.
        /// </summary>
        public void UpdateValue( string propertyName, string selectedValue, object selectedTag, int selectedIndex )
        {
            // Index -1 means nothing is selected, so the stored indexes are left untouched.
            if( selectedIndex == -1 )
            {
                return;
            }

            if( this.SupportedValues == null )
            {
                return;
            }

            if( propertyName == "ActiveChanged" )
            {
                this.RealtimeIndex = selectedIndex;

                // RealtimeIndex has already been overwritten before this range check, and on a bad
                // index the Apply state is left as it was.
                if( this.RealtimeIndex < 0 || this.RealtimeIndex >= this.SupportedValues.Count )
                {
                    Log.LogError( "Invalid realtime index lookup for id: " + this.Id + " Index: " + this.RealtimeIndex );
                    return;
                }

                // Example: with values 0, 1, 2 and RealtimeValue 1, picking index 2 gives 2, which
                // differs, so Apply is enabled, while picking index 1 disables it.
                if( this.SupportedValues[this.RealtimeIndex].Value.Equals( this.RealtimeValue ) )
                {
                    this.ApplyEnabled = false;
                }
                else
                {
                    this.ApplyEnabled = true;
                }
                this.NotifyPropertyChanged( p => p.ApplyEnabled );
            }

            if( propertyName == "ProposeChanged" )
            {
                this.ActiveIndex = selectedIndex;

                if( this.ActiveIndex <= -1 || this.ActiveIndex >= this.SupportedValues.Count )
                {
                    Log.LogError( "Invalid active index lookup for id: " + this.Id + " Index: " + this.ActiveIndex );
                }
                else
                {
                    var activeValue = this.SupportedValues[this.ActiveIndex];
                    // Example: with ActiveValue 20 and values 10, 20, 30, index 2 gives 30, so
                    // IsModified is true and ProposedDisplay shows "Yes"; index 1 clears both.
                    if( !activeValue.Value.Equals( this.ActiveValue ) )
                    {
                        this.IsModified = true;
                        this.ProposedDisplay = "Yes";
                    }
                    else
                    {
                        this.IsModified = false;
                        this.ProposedDisplay = string.Empty;
                    }
                    this.NotifyPropertyChanged( p => p.IsModified );
                    this.NotifyPropertyChanged( p => p.ProposedDisplay );
                    this.NotifyPropertyChanged( p => p.ActiveIndex );

                    // The owner is told even when the proposal equals the active value, as after
                    // DiscardChanges.
                    if( this.OnProposalChanged != null )
                    {
                        this.OnProposalChanged( this.Id, activeValue.Value );
                    }
                }
            }
        }

        /// <summary>
        /// The tag name is ignored; any mouse-up on a wired element reports this control's Id as
        /// selected.
        /// </summary>
        public void MouseUp( string propertyName )
        {
            if( this.OnControlSelected != null )
            {
                this.OnControlSelected( this.Id );
            }
        }
    }
}
